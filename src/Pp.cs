using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>
/// PortföyPusula alan mantığı: değer/metin yardımcıları, seçim verileri, telefon ve WhatsApp,
/// kullanıcı ve erişim kuralları, önbellek ve günlük bakım. Eşleştirme, yetki/delil, kapanış ve
/// kira kuralları Pp.*.cs dosyalarındadır.
/// </summary>
/// <remarks>
/// src/PpDemo.cs imports this class statically, so no member (public or private) may be named like
/// a framework type (Kayit, Kosul, Tr, Cevir, Demo, Saat, Hata, Db, Alan, ...) or like the demo's
/// own unqualified helpers.
/// </remarks>
public static partial class Pp
{
    private static readonly CultureInfo Kultur = CultureInfo.InvariantCulture;

    /// <summary>Quiet save without change-log entry, for Pp's own system writes.</summary>
    private static readonly KaydetSecenek SessizDenetimsiz = new() { Sessiz = true, Denetim = false };

    /// <summary>Quiet save that still writes the change log.</summary>
    private static readonly KaydetSecenek SessizKayit = new() { Sessiz = true };

    /* ==================== seçim verileri ==================== */

    public static readonly Dictionary<string, string> EmlakTipleri = new()
    {
        ["daire"] = "Daire",
        ["rezidans"] = "Rezidans",
        ["villa"] = "Villa",
        ["mustakil"] = "Müstakil ev",
        ["arsa"] = "Arsa",
        ["tarla"] = "Tarla",
        ["dukkan"] = "Dükkân",
        ["ofis"] = "Ofis",
    };

    public static readonly Dictionary<string, string> Kaynaklar = new()
    {
        ["tabela"] = "Tabela",
        ["referans"] = "Referans",
        ["web_sitesi"] = "Web sitesi",
        ["yuruyen"] = "Yürüyen müşteri",
        ["sahibinden"] = "sahibinden.com",
        ["instagram"] = "Instagram",
        ["hepsiemlak"] = "Hepsiemlak",
        ["emlakjet"] = "Emlakjet",
        ["diger"] = "Diğer",
    };

    public static readonly Dictionary<string, string> Portallar = new()
    {
        ["sahibinden"] = "sahibinden.com",
        ["hepsiemlak"] = "Hepsiemlak",
        ["emlakjet"] = "Emlakjet",
        ["zingat"] = "Zingat",
        ["instagram"] = "Instagram",
        ["ofis_web_sitesi"] = "Ofis web sitesi",
    };

    /// <summary>Portals that do not publish a listing without an EİDS authorisation check.</summary>
    public static readonly HashSet<string> EidsPortallari = new(StringComparer.Ordinal)
    {
        "sahibinden", "hepsiemlak", "emlakjet", "zingat",
    };

    public static readonly Dictionary<string, string> Oda = new()
    {
        ["o11"] = "1+1",
        ["o21"] = "2+1",
        ["o31"] = "3+1",
        ["o41"] = "4+1",
        ["o51"] = "5+1",
        ["o6"] = "6+1 ve üzeri",
    };

    /// <summary>Bursa districts (the default province), suggestions for the free-text district box.</summary>
    public static readonly string[] Ilceler =
    [
        "Büyükorhan", "Gemlik", "Gürsu", "Harmancık", "İnegöl", "İznik", "Karacabey", "Keles", "Kestel",
        "Mudanya", "Mustafakemalpaşa", "Nilüfer", "Orhaneli", "Orhangazi", "Osmangazi", "Yenişehir", "Yıldırım",
    ];

    private static readonly string[] AyAdlari =
        ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    private static readonly Dictionary<string, string> IslemTuruAdlari = new()
    {
        ["satilik"] = "Satılık",
        ["kiralik"] = "Kiralık",
        ["devren_satilik"] = "Devren satılık",
        ["devren_kiralik"] = "Devren kiralık",
    };

    /* ==================== değer ve metin yardımcıları ==================== */

    /// <summary>True when the value carries something: not null, not blank text, not zero, not false.</summary>
    public static bool Dolu(object? deger) => deger switch
    {
        null or DBNull => false,
        string s => !string.IsNullOrWhiteSpace(s),
        bool b => b,
        decimal m => m != 0m,
        double d => d != 0d && !double.IsNaN(d),
        float f => f != 0f && !float.IsNaN(f),
        long l => l != 0,
        int i => i != 0,
        short h => h != 0,
        byte y => y != 0,
        sbyte sy => sy != 0,
        uint ui => ui != 0,
        ulong ul => ul != 0,
        ushort us => us != 0,
        _ => true,
    };

    /// <summary>True when a value is present, zero included (null and blank text are absent).</summary>
    public static bool Var(object? deger) => deger switch
    {
        null or DBNull => false,
        string s => !string.IsNullOrWhiteSpace(s),
        _ => true,
    };

    /// <summary>Text of a value (page parameter), trimmed; "" for null.</summary>
    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => string.Empty,
        string s => s.Trim(),
        IFormattable f => f.ToString(null, Kultur).Trim(),
        _ => (deger.ToString() ?? string.Empty).Trim(),
    };

    /// <summary>A positive whole number in a page parameter; 0 when missing or invalid.</summary>
    public static long SayiParametre(object? deger)
    {
        switch (deger)
        {
            case long l: return l > 0 ? l : 0;
            case int i: return i > 0 ? i : 0;
        }
        var m = Metin(deger);
        return long.TryParse(m, NumberStyles.Integer, Kultur, out var sayi) && sayi > 0 ? sayi : 0;
    }

    /// <summary>Commercial rounding (midpoint away from zero); 2 digits by default.</summary>
    public static decimal Yuvarla(decimal deger, int basamak = 2) =>
        Math.Round(deger, Math.Clamp(basamak, 0, 28), MidpointRounding.AwayFromZero);

    /// <summary>Rounds a double (e.g. a month count); whole number by default.</summary>
    public static decimal Yuvarla(double deger, int basamak = 0)
    {
        if (double.IsNaN(deger) || double.IsInfinity(deger) || Math.Abs(deger) > 7.9e27) return 0m;
        return Yuvarla((decimal)deger, basamak);
    }

    /// <summary>The yyyy-MM-dd part of a date or date-time value; "" when empty or unreadable.</summary>
    public static string Gun(object? tarih)
    {
        switch (tarih)
        {
            case null or DBNull: return string.Empty;
            case DateTime dt: return dt.ToString("yyyy-MM-dd", Kultur);
            case DateTimeOffset dto: return dto.ToString("yyyy-MM-dd", Kultur);
        }
        var t = TarihCozumle(Metin(tarih));
        return t is { } d ? TarihYaz(d) : string.Empty;
    }

    /// <summary>Date plus calendar months (negative allowed), as yyyy-MM-dd.</summary>
    public static string AyEkle(string tarih, int ay)
    {
        var t = TarihCozumle(tarih) ?? throw new Hata("Geçersiz tarih: " + tarih);
        return TarihYaz(t.AddMonths(ay));
    }

    /// <summary>Items of a comma-separated multi-value field, trimmed, blanks dropped.</summary>
    public static List<string> ListeAyir(object? deger) =>
        Metin(deger).Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x.Length > 0).ToList();

    /// <summary>First word of a name, for greetings.</summary>
    public static string IlkAd(object? adSoyad)
    {
        var m = Metin(adSoyad);
        if (m.Length == 0) return string.Empty;
        var i = m.IndexOfAny([' ', '\t']);
        return i < 0 ? m : m[..i];
    }

    /// <summary>The text with its first letter upper-cased by Turkish rules (i → İ, ı → I); the rest unchanged.</summary>
    public static string IlkBuyuk(string metin)
    {
        if (string.IsNullOrEmpty(metin)) return metin ?? string.Empty;
        var s = metin.TrimStart();
        if (s.Length == 0) return metin;
        return TrBuyukHarf(s[0]) + s[1..];
    }

    /// <summary>IBAN in groups of four ("TR12 3456 ...").</summary>
    public static string IbanGrupla(string iban)
    {
        var temiz = new string((iban ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        var sb = new StringBuilder();
        for (var i = 0; i < temiz.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append(' ');
            sb.Append(temiz[i]);
        }
        return sb.ToString();
    }

    /* ==================== telefon ve WhatsApp ==================== */

    /// <summary>Comparison key of a phone number: its last ten digits; null when it has fewer.</summary>
    public static string? TelAnahtar(object? telefon)
    {
        var rakam = Rakamlar(Metin(telefon));
        return rakam.Length < 10 ? null : rakam[^10..];
    }

    /// <summary>Masked phone number: only the operator prefix and the last two digits stay visible.</summary>
    public static string TelMaske(object? telefon)
    {
        var rakam = Rakamlar(Metin(telefon));
        if (rakam.Length == 0) return string.Empty;
        if (rakam.Length < 10) return "*** ** " + (rakam.Length >= 2 ? rakam[^2..] : rakam);
        var a = rakam[^10..];
        return "0" + a[0] + "** *** ** " + a[8..];
    }

    /// <summary>The contact card registered with this number (main or second phone), other than <paramref name="haricId"/>.</summary>
    public static Kayit? TelefonSahibi(Uygulama app, object? telefon, long? haricId = null)
    {
        var anahtar = TelAnahtar(telefon);
        if (anahtar is null) return null;
        return app.Db.Satir(
            "SELECT * FROM `musteri` WHERE (`telefon_anahtar` = ? OR `telefon2_anahtar` = ?) AND `id` <> ? ORDER BY `id` LIMIT 1",
            anahtar, anahtar, haricId ?? 0L);
    }

    /// <summary>
    /// Contacts registered with the searched number. Ten or more digits match the key exactly;
    /// 4–9 digits match a part of either key (a leading 0 is ignored).
    /// </summary>
    public static List<Kayit> TelefonlaAra(Uygulama app, string telefon, int limit)
    {
        var rakam = Rakamlar(telefon ?? string.Empty);
        if (limit <= 0) limit = 10;
        if (rakam.Length >= 10)
        {
            var anahtar = rakam[^10..];
            return app.Db.Satirlar(
                "SELECT * FROM `musteri` WHERE `telefon_anahtar` = ? OR `telefon2_anahtar` = ? ORDER BY `id` LIMIT ?",
                anahtar, anahtar, (long)limit).ToList();
        }
        // A key starts with the area code (never 0 or 9), so a typed leading 0 or +90 is dropped.
        var parca = rakam.StartsWith("90", StringComparison.Ordinal) ? rakam[2..] : rakam.TrimStart('0');
        if (parca.Length < 3) return [];
        var desen = "%" + parca + "%";
        return app.Db.Satirlar(
            "SELECT * FROM `musteri` WHERE `telefon_anahtar` LIKE ? OR `telefon2_anahtar` LIKE ? ORDER BY `ad_soyad` LIMIT ?",
            desen, desen, (long)limit).ToList();
    }

    /// <summary>wa.me link with the URL-encoded message; without a number the text is shared freely.</summary>
    public static string WaUrl(object? telefon, string mesaj)
    {
        var ham = Metin(telefon);
        var rakam = Rakamlar(ham);
        string? numara = null;
        if (rakam.Length >= 10)
        {
            if (rakam.StartsWith("00", StringComparison.Ordinal) && !rakam.StartsWith("0090", StringComparison.Ordinal))
                numara = rakam[2..];
            else if (ham.StartsWith('+') && !rakam.StartsWith("90", StringComparison.Ordinal))
                numara = rakam;
            else
                numara = "90" + rakam[^10..];
        }
        var metin = Uri.EscapeDataString(mesaj ?? string.Empty);
        return numara is null ? "https://wa.me/?text=" + metin : "https://wa.me/" + numara + "?text=" + metin;
    }

    /// <summary>
    /// Personal WhatsApp text presenting the chosen listings for a request. It carries listing
    /// number, neighbourhood-level location, kind, rooms, area and price — never the address,
    /// block/parcel or the owner.
    /// </summary>
    public static string WaMesaj(Uygulama app, Kayit talep, IReadOnlyList<Kayit> portfoyler)
    {
        var musteri = Dolu(talep["musteri_id"]) ? app.Db.Satir("SELECT `ad_soyad` FROM `musteri` WHERE `id` = ?", talep.Tam("musteri_id")) : null;
        var ad = IlkAd(musteri?["ad_soyad"]);
        var sb = new StringBuilder();
        sb.Append("Merhaba").Append(ad.Length > 0 ? " " + ad : string.Empty).Append(", ");
        sb.Append(portfoyler.Count == 1
            ? "aradığınız kriterlere uygun bir portföyümüzü paylaşmak isterim:"
            : "aradığınız kriterlere uygun " + portfoyler.Count + " portföyümüzü paylaşmak isterim:");
        sb.Append('\n');
        var n = 0;
        foreach (var p in portfoyler)
        {
            n++;
            sb.Append('\n').Append(n).Append(") ").Append(PortfoyKisaTanim(p));
        }
        sb.Append("\n\nDetaylı bilgi ve yer gösterme randevusu için bana bu numaradan ulaşabilirsiniz.");
        var imza = new List<string>();
        var danisman = BenimDanisman(app) ?? (Dolu(talep["sorumlu_danisman_id"]) ? talep.Tam("sorumlu_danisman_id") : null);
        if (danisman is { } did && DanismanAdi(app, did) is { } dad && dad != "—") imza.Add(dad);
        var firma = app.Ayar("firma_adi") ?? string.Empty;
        if (firma.Trim().Length > 0) imza.Add(firma.Trim());
        var yetkiNo = YetkiBelgeNo(app);
        if (yetkiNo.Length > 0) imza.Add("Yetki belge no: " + yetkiNo);
        if (imza.Count > 0) sb.Append('\n').Append(string.Join(" · ", imza));
        return sb.ToString();
    }

    /// <summary>One-line listing description without address or owner: "PP-12 · Nilüfer / Beşevler · Satılık 3+1 daire · 125 m² · 3.900.000 ₺".</summary>
    private static string PortfoyKisaTanim(Kayit p)
    {
        var parcalar = new List<string>();
        if (Dolu(p["portfoy_no"])) parcalar.Add(p.Metin("portfoy_no"));
        var konum = KonumOzet(p);
        if (konum.Length > 0) parcalar.Add(konum);
        var nitelik = string.Join(" ", new[]
        {
            IslemTuruAdlari.TryGetValue(p.Metin("islem_turu"), out var it) ? it : string.Empty,
            OdaEtiket(p["oda_sayisi"]),
            EmlakTipleri.TryGetValue(p.Metin("emlak_tipi"), out var et) ? KucukHarf(et) : string.Empty,
        }.Where(x => x.Length > 0));
        if (nitelik.Length > 0) parcalar.Add(nitelik);
        var m2 = M2(p);
        if (m2 > 0) parcalar.Add(Tr.SayiKisa(m2) + " m²");
        if (p.Ondalik("fiyat") > 0) parcalar.Add(Para(p.Ondalik("fiyat")));
        return string.Join(" · ", parcalar);
    }

    /* ==================== kullanıcı, erişim, sistem bağlamı ==================== */

    private static int _sistemDerinligi;

    /// <summary>True while a <see cref="Sistemde"/> action runs.</summary>
    private static bool SistemBaglami => _sistemDerinligi > 0;

    /// <summary>
    /// Runs the action in the system context: Rol reads "yonetici", every …Acik check is true,
    /// SahiplikDenetle passes and Pp.Bildir notices are muted. Re-entrant; the previous state is
    /// restored afterwards.
    /// </summary>
    public static void Sistemde(Action islem)
    {
        _sistemDerinligi++;
        try { islem(); }
        finally { _sistemDerinligi--; }
    }

    private static T SistemIcinde<T>(Func<T> islem)
    {
        var sonuc = default(T)!;
        Sistemde(() => sonuc = islem());
        return sonuc;
    }

    /// <summary>Role code of the signed-in user ("yonetici" inside Sistemde, "" when signed out).</summary>
    public static string Rol(Uygulama app) => SistemBaglami ? "yonetici" : app.Kimlik.Rol ?? string.Empty;

    /// <summary>The consultant card linked to the signed-in user (danisman.kullanici_id), null when none.</summary>
    public static long? BenimDanisman(Uygulama app)
    {
        var kullanici = app.Kimlik.KullaniciId;
        if (kullanici is not > 0) return null;
        var ob = Onbellegi(app);
        if (ob.BenimDanisman.TryGetValue(kullanici.Value, out var kayitli)) return kayitli;
        // An active card wins over a departed one when a user somehow has both.
        var id = app.Db.DegerTam(
            "SELECT `id` FROM `danisman` WHERE `kullanici_id` = ? ORDER BY CASE WHEN `durum` = 'ayrildi' THEN 1 ELSE 0 END, `id` LIMIT 1",
            kullanici.Value);
        long? sonuc = id > 0 ? id : null;
        ob.BenimDanisman[kullanici.Value] = sonuc;
        return sonuc;
    }

    /// <summary>Name of a consultant card (departed ones included); "—" for an empty or unknown id.</summary>
    public static string DanismanAdi(Uygulama app, object? danismanId)
    {
        var id = Dolu(danismanId) ? Cevir.Tam(danismanId) : 0;
        if (id <= 0) return "—";
        var ob = Onbellegi(app);
        if (ob.DanismanAdlari.TryGetValue(id, out var ad)) return ad;
        var bulunan = app.Db.DegerMetin("SELECT `ad_soyad` FROM `danisman` WHERE `id` = ?", id);
        ad = string.IsNullOrWhiteSpace(bulunan) ? "—" : bulunan.Trim();
        ob.DanismanAdlari[id] = ad;
        return ad;
    }

    /// <summary>
    /// Access rule shared by the …Acik checks: only the danisman role is restricted, and only for
    /// records whose responsible consultant is another card.
    /// </summary>
    private static bool SorumluAcik(Uygulama app, object? sorumlu)
    {
        if (SistemBaglami || Rol(app) != "danisman") return true;
        if (!Dolu(sorumlu)) return true;
        return BenimDanisman(app) is { } benim && Cevir.Tam(sorumlu) == benim;
    }

    public static bool MusteriAcik(Uygulama app, Kayit musteri) => SorumluAcik(app, musteri["sorumlu_danisman_id"]);

    public static bool PortfoyAcik(Uygulama app, Kayit portfoy) => SorumluAcik(app, portfoy["sorumlu_danisman_id"]);

    public static bool TalepAcik(Uygulama app, Kayit talep) => SorumluAcik(app, talep["sorumlu_danisman_id"]);

    /// <summary>A showing certificate is open when its consultant is the user's card or its contact is open.</summary>
    public static bool GostermeAcik(Uygulama app, Kayit yerGosterme)
    {
        if (SorumluAcik(app, yerGosterme["danisman_id"])) return true;
        if (!Dolu(yerGosterme["musteri_id"])) return false;
        var musteri = app.Db.Satir("SELECT `id`, `sorumlu_danisman_id` FROM `musteri` WHERE `id` = ?", yerGosterme.Tam("musteri_id"));
        return musteri is not null && MusteriAcik(app, musteri);
    }

    /// <summary>Refuses with <paramref name="mesaj"/> when the record is not open to the user.</summary>
    public static void SahiplikDenetle(Uygulama app, bool acik, string mesaj)
    {
        if (!acik && !SistemBaglami) throw new Hata(mesaj);
    }

    /// <summary>
    /// List/export restriction. None for other roles, for the roles given and inside Sistemde; for
    /// a danisman the records tied to their own card.
    /// </summary>
    public static Kosul? DisaKosul(Uygulama app, string varlik, params string[] roller)
    {
        if (SistemBaglami) return null;
        var rol = Rol(app);
        if (rol != "danisman" || roller.Contains(rol)) return null;
        var benim = BenimDanisman(app);
        // A consultant user without a card owns nothing: "id = 0" matches no row.
        if (benim is null) return new Kosul { ["id"] = 0L };
        switch (varlik)
        {
            case "musteri":
            case "talep":
                return new Kosul { ["sorumlu_danisman_id"] = benim.Value };
            case "portfoy":
                return IdKosulu(app.Db.KolonTam(
                    "SELECT `id` FROM `portfoy` WHERE `sorumlu_danisman_id` = ? OR `portfoyu_getiren_id` = ?", benim.Value, benim.Value));
            case "islem":
                return IdKosulu(IslemlerimSql(app, benim.Value));
            case "tahsilat":
            {
                var islemler = IslemlerimSql(app, benim.Value);
                if (islemler.Count == 0) return new Kosul { ["id"] = 0L };
                var yer = string.Join(",", islemler.Select(_ => "?"));
                return IdKosulu(app.Db.KolonTam(
                    "SELECT `id` FROM `tahsilat` WHERE `islem_id` IN (" + yer + ")", islemler.Select(x => (object?)x).ToArray()));
            }
            default:
                return null;
        }
    }

    private static List<long> IslemlerimSql(Uygulama app, long danisman) =>
        app.Db.KolonTam("SELECT DISTINCT `islem_id` FROM `komisyon_paylasim` WHERE `danisman_id` = ? AND `islem_id` IS NOT NULL", danisman)
            .Where(x => x > 0).ToList();

    private static Kosul IdKosulu(IEnumerable<long> idler)
    {
        var liste = idler.Where(x => x > 0).Distinct().ToArray();
        // An empty IN list is avoided: id 0 never exists.
        return new Kosul { ["id"] = liste.Length > 0 ? liste : new long[] { 0 } };
    }

    /// <summary>Shows a notice through the framework; muted inside Sistemde (bulk and demo work).</summary>
    public static void Bildir(Uygulama app, string tur, string metin)
    {
        if (SistemBaglami) return;
        app.Bildir(tur, metin);
    }

    /* ==================== önbellek ve geçici depo ==================== */

    private sealed class Onbellek
    {
        public readonly Dictionary<long, long?> BenimDanisman = new();
        public readonly Dictionary<long, string> DanismanAdlari = new();
        public int? Esik;
        public List<Kayit>? AktifTalepler;
        public List<Kayit>? AktifPortfoyler;
    }

    private static readonly ConditionalWeakTable<Uygulama, Onbellek> Onbellekler = new();

    private static Onbellek Onbellegi(Uygulama app) => Onbellekler.GetValue(app, _ => new Onbellek());

    /// <summary>Clears the shared cache (consultant lookups, threshold, active request/listing sets).</summary>
    public static void OnbellekSifirla() => Onbellekler.Clear();

    private static readonly Dictionary<string, object?> GeciciDepo = new(StringComparer.Ordinal);

    /// <summary>Stashes a value from a before-hook for the matching after-hook.</summary>
    public static void GeciciYaz(string anahtar, object? deger) => GeciciDepo[anahtar] = deger;

    /// <summary>Reads and removes a stashed value (null when absent).</summary>
    public static object? GeciciAl(string anahtar) =>
        GeciciDepo.Remove(anahtar, out var deger) ? deger : null;

    /* ==================== günlük bakım ==================== */

    private const string BakimAyari = "pp_gunluk_bakim";

    /// <summary>
    /// Date-driven state changes, done at most once a day (unless forced): expired signed
    /// authority contracts, offers, published ads and unpaid rent accruals.
    /// </summary>
    public static void GunlukBakim(Uygulama app, bool zorla = false)
    {
        var bugun = Tr.Bugun();
        if (!zorla && app.Ayar(BakimAyari) == bugun) return;

        // 1) Signed contracts past their end date expire; their listings are refreshed, together
        //    with listings whose authority or EİDS end date has passed.
        var portfoyler = new HashSet<long>(app.Db.KolonTam(
            "SELECT DISTINCT `portfoy_id` FROM `yetki_sozlesmesi` WHERE `durum` = 'imzali' AND `bitis` IS NOT NULL AND `bitis` <> '' AND `bitis` < ? AND `portfoy_id` IS NOT NULL",
            bugun));
        app.Db.Sorgu("UPDATE `yetki_sozlesmesi` SET `durum` = 'suresi_doldu' WHERE `durum` = 'imzali' AND `bitis` IS NOT NULL AND `bitis` <> '' AND `bitis` < ?", bugun);
        foreach (var pid in app.Db.KolonTam(
            "SELECT `id` FROM `portfoy` WHERE (`yetki_durumu` IS NOT NULL AND `yetki_durumu` <> 'yetkisiz' AND `yetki_bitis` IS NOT NULL AND `yetki_bitis` <> '' AND `yetki_bitis` < ?) " +
            "OR (`eids_dogrulandi` = 1 AND `eids_yetki_bitis` IS NOT NULL AND `eids_yetki_bitis` <> '' AND `eids_yetki_bitis` < ?)", bugun, bugun))
            portfoyler.Add(pid);
        foreach (var pid in portfoyler.Where(x => x > 0))
            PortfoyYetkiYenile(app, pid);

        // 2) Open offers past their validity expire (the save-time rule of TeklifOnce).
        app.Db.Sorgu("UPDATE `teklif` SET `durum` = 'suresi_doldu' WHERE `durum` IN ('verildi', 'mal_sahibine_iletildi') AND `gecerlilik` IS NOT NULL AND `gecerlilik` <> '' AND `gecerlilik` < ?", bugun);

        // 3) Published ads past their end date expire.
        app.Db.Sorgu("UPDATE `ilan_yayini` SET `durum` = 'suresi_doldu' WHERE `durum` = 'yayinda' AND `bitis_tarihi` IS NOT NULL AND `bitis_tarihi` <> '' AND `bitis_tarihi` < ?", bugun);

        // 4) Unpaid accruals past their due date become gecikti (TahakkukDurumu).
        foreach (var tk in app.Db.Satirlar(
            "SELECT * FROM `kira_tahakkuk` WHERE COALESCE(`durum`, '') NOT IN ('odendi', 'gecikti') AND `vade_tarihi` IS NOT NULL AND `vade_tarihi` <> '' AND `vade_tarihi` < ?", bugun))
        {
            var durum = TahakkukDurumu(tk);
            if (durum != tk.Metin("durum"))
                app.Db.Sorgu("UPDATE `kira_tahakkuk` SET `durum` = ? WHERE `id` = ?", durum, tk.Id);
        }

        app.AyarYaz(BakimAyari, bugun);
        OnbellekSifirla();
    }

    /* ==================== iç yardımcılar ==================== */

    private static string Rakamlar(string metin) => new(metin.Where(char.IsAsciiDigit).ToArray());

    private static DateTime? TarihCozumle(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var m = metin.Trim();
        if (m.Length >= 10 && DateTime.TryParseExact(m[..10], "yyyy-MM-dd", Kultur, DateTimeStyles.None, out var t)) return t;
        if (DateTime.TryParseExact(m, ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"], Kultur, DateTimeStyles.None, out t)) return t;
        return null;
    }

    private static string TarihYaz(DateTime t) => t.ToString("yyyy-MM-dd", Kultur);

    private static string GunEkle(string tarih, int gun) =>
        TarihCozumle(tarih) is { } t ? TarihYaz(t.AddDays(gun)) : tarih;

    /// <summary>Current time as yyyy-MM-dd HH:mm:ss (through the framework clock).</summary>
    private static string SuAn() => Tr.Simdi();

    private static char TrBuyukHarf(char c) => c switch
    {
        'i' => 'İ',
        'ı' => 'I',
        _ => char.ToUpperInvariant(c),
    };

    /// <summary>Turkish lower case without depending on the tr-TR culture data.</summary>
    private static string KucukHarf(string metin)
    {
        var sb = new StringBuilder(metin.Length);
        foreach (var c in metin)
            sb.Append(c switch { 'I' => 'ı', 'İ' => 'i', _ => char.ToLowerInvariant(c) });
        return sb.ToString();
    }

    /// <summary>Comparison form of names: trimmed, Turkish lower case.</summary>
    private static string Normal(object? metin) => KucukHarf(Metin(metin));

    private static object? Sayi(decimal deger) => (double)deger;

    /// <summary>Money text for messages: the framework format, without ",00" kuruş for whole amounts.</summary>
    private static string Para(decimal tutar)
    {
        var metin = Tr.ParaBicim(tutar, "₺");
        return tutar == decimal.Truncate(tutar) ? metin.Replace(",00", string.Empty) : metin;
    }

    private static string Kisalt(string metin, int uzunluk) =>
        metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";
}
