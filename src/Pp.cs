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
/// src/PpDemo.cs bu sınıfı statik olarak içe aktarır; bu yüzden hiçbir üye (public ya da private)
/// bir çerçeve türü (Kayit, Kosul, Tr, Cevir, Demo, Saat, Hata, Db, Alan, ...) ya da demonun
/// kendi nitelenmemiş yardımcıları gibi adlandırılamaz.
/// </remarks>
public static partial class Pp
{
    private static readonly CultureInfo Kultur = CultureInfo.InvariantCulture;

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

    /// <summary>EİDS yetki doğrulaması olmadan ilan yayımlamayan portallar.</summary>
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

    /// <summary>Bursa ilçeleri (varsayılan il); serbest metinli ilçe kutusu için öneriler.</summary>
    public static readonly string[] Ilceler =
    [
        "Büyükorhan", "Gemlik", "Gürsu", "Harmancık", "İnegöl", "İznik", "Karacabey", "Keles", "Kestel",
        "Mudanya", "Mustafakemalpaşa", "Nilüfer", "Orhaneli", "Orhangazi", "Osmangazi", "Yenişehir", "Yıldırım",
    ];

    private static readonly Dictionary<string, string> IslemTuruAdlari = new()
    {
        ["satilik"] = "Satılık",
        ["kiralik"] = "Kiralık",
        ["devren_satilik"] = "Devren satılık",
        ["devren_kiralik"] = "Devren kiralık",
    };

    /* ==================== değer ve metin yardımcıları ==================== */

    /// <summary>Değer bir şey taşıyorsa true: null değil, boş metin değil, sıfır değil, false değil.</summary>
    public static bool Dolu(object? deger) => !Cevir.Bos(deger);

    /// <summary>Değer varsa true, sıfır dahil (null ve boş metin yok sayılır).</summary>
    public static bool Var(object? deger) => !Cevir.NullVeyaBos(deger);

    /// <summary>Bir değerin (sayfa parametresi) kırpılmış metni; null için "".</summary>
    public static string Metin(object? deger) => Cevir.Metin(deger).Trim();

    /// <summary>Sayfa parametresindeki pozitif tam sayı; yoksa ya da geçersizse 0.</summary>
    public static long SayiParametre(object? deger) =>
        long.TryParse(Metin(deger), NumberStyles.Integer, Kultur, out var sayi) && sayi > 0 ? sayi : 0;

    /// <summary>Ticari yuvarlama (yarım değer sıfırdan uzağa); varsayılan 2 basamak.</summary>
    public static decimal Yuvarla(decimal deger, int basamak = 2) => Math.Round(deger, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Bir double değeri (ör. ay sayısı) tam sayıya yuvarlar.</summary>
    public static decimal Yuvarla(double deger) => Yuvarla((decimal)deger, 0);

    /// <summary>Tarih ya da tarih-saat değerinin yyyy-MM-dd kısmı; boşsa ya da okunamıyorsa "".</summary>
    public static string Gun(object? tarih) => Tr.TarihAl(tarih)?.ToString("yyyy-MM-dd", Kultur) ?? string.Empty;

    /// <summary>Tarihe takvim ayı eklenmiş hali (negatif olabilir), yyyy-MM-dd olarak.</summary>
    public static string AyEkle(string tarih, int ay) => Tr.TarihEkle(tarih, ay, "month");

    /// <summary>Virgülle ayrılmış çok değerli alanın öğeleri; kırpılmış, boşlar atılmış.</summary>
    public static List<string> ListeAyir(object? deger) =>
        Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Hitap için adın ilk sözcüğü.</summary>
    public static string IlkAd(object? adSoyad) => Metin(adSoyad).Split(' ', '\t')[0];

    /// <summary>İlk harfi Türkçe kurallarla büyütülmüş metin (i → İ, ı → I); gerisi değişmez.</summary>
    public static string IlkBuyuk(string metin) => metin.Length == 0 ? metin : Tr.TrBuyuk(metin[..1]) + metin[1..];

    /// <summary>Dörderli gruplanmış IBAN ("TR12 3456 ...").</summary>
    public static string IbanGrupla(string iban) =>
        string.Join(" ", iban.Where(c => !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant).Chunk(4).Select(g => new string(g)));

    /* ==================== telefon ve WhatsApp ==================== */

    /// <summary>Telefon numarasının karşılaştırma anahtarı: son on hanesi; daha az hanesi varsa null.</summary>
    public static string? TelAnahtar(object? telefon)
    {
        var rakam = Rakamlar(Metin(telefon));
        return rakam.Length < 10 ? null : rakam[^10..];
    }

    /// <summary>Maskelenmiş telefon numarası: yalnızca operatör ön eki ve son iki hane görünür.</summary>
    public static string TelMaske(object? telefon)
    {
        var rakam = Rakamlar(Metin(telefon));
        if (rakam.Length == 0) return string.Empty;
        if (rakam.Length < 10) return "*** ** " + rakam[^Math.Min(2, rakam.Length)..];
        return "0" + rakam[^10] + "** *** ** " + rakam[^2..];
    }

    /// <summary>Bu numarayla (ana ya da ikinci telefon) kayıtlı kişi kartı; <paramref name="haricId"/> hariç.</summary>
    public static Kayit? TelefonSahibi(Uygulama app, object? telefon, long? haricId = null)
    {
        var anahtar = TelAnahtar(telefon);
        if (anahtar is null) return null;
        return app.Db.Satir(
            "SELECT * FROM `musteri` WHERE (`telefon_anahtar` = ? OR `telefon2_anahtar` = ?) AND `id` <> ? ORDER BY `id` LIMIT 1",
            anahtar, anahtar, haricId ?? 0L);
    }

    /// <summary>
    /// Aranan numarayla kayıtlı kişiler. On ya da daha fazla hane anahtarla birebir eşleşir;
    /// 4–9 hane iki anahtardan birinin bir kısmıyla eşleşir (baştaki 0 yok sayılır).
    /// </summary>
    public static List<Kayit> TelefonlaAra(Uygulama app, string telefon, int limit)
    {
        var rakam = Rakamlar(telefon);
        if (rakam.Length >= 10)
        {
            var anahtar = rakam[^10..];
            return app.Db.Satirlar(
                "SELECT * FROM `musteri` WHERE `telefon_anahtar` = ? OR `telefon2_anahtar` = ? ORDER BY `id` LIMIT ?",
                anahtar, anahtar, (long)limit);
        }
        // A key starts with the area code, so a typed leading 0 is dropped.
        var parca = rakam.TrimStart('0');
        if (parca.Length < 3) return [];
        var desen = "%" + parca + "%";
        return app.Db.Satirlar(
            "SELECT * FROM `musteri` WHERE `telefon_anahtar` LIKE ? OR `telefon2_anahtar` LIKE ? ORDER BY `ad_soyad` LIMIT ?",
            desen, desen, (long)limit);
    }

    /// <summary>URL kodlanmış mesajlı wa.me bağlantısı; numara yoksa metin serbestçe paylaşılır.</summary>
    public static string WaUrl(object? telefon, string mesaj) =>
        "https://wa.me/" + (TelAnahtar(telefon) is { } anahtar ? "90" + anahtar : string.Empty) + "?text=" + Uri.EscapeDataString(mesaj);

    /// <summary>
    /// Bir talep için seçilen portföyleri sunan kişisel WhatsApp metni. Portföy numarası, mahalle
    /// düzeyinde konum, tür, oda, alan ve fiyat içerir — adres, ada/parsel ya da mal sahibi
    /// asla yer almaz.
    /// </summary>
    public static string WaMesaj(Uygulama app, Kayit talep, IReadOnlyList<Kayit> portfoyler)
    {
        var ad = IlkAd(app.Db.DegerMetin("SELECT `ad_soyad` FROM `musteri` WHERE `id` = ?", talep.Tam("musteri_id")));
        var sb = new StringBuilder();
        sb.Append("Merhaba").Append(ad.Length > 0 ? " " + ad : string.Empty).Append(", aradığınız kriterlere uygun ")
          .Append(portfoyler.Count == 1 ? "bir" : portfoyler.Count.ToString(Kultur)).Append(" portföyümüzü paylaşmak isterim:\n");
        for (var n = 0; n < portfoyler.Count; n++)
            sb.Append('\n').Append(n + 1).Append(") ").Append(PortfoyKisaTanim(portfoyler[n]));
        sb.Append("\n\nDetaylı bilgi ve yer gösterme randevusu için bana bu numaradan ulaşabilirsiniz.");
        var imza = FirmaImzasi(app);
        var danismanAdi = DanismanAdi(app, BenimDanisman(app) ?? talep.TamVeyaNull("sorumlu_danisman_id"));
        if (danismanAdi != "—") imza.Insert(0, danismanAdi);
        if (imza.Count > 0) sb.Append('\n').Append(string.Join(" · ", imza));
        return sb.ToString();
    }

    /// <summary>Mesaj ya da ilan metninin altı için ofis adı ve yetki belge numarası.</summary>
    private static List<string> FirmaImzasi(Uygulama app)
    {
        var imza = new List<string>();
        var firma = (app.Ayar("firma_adi") ?? string.Empty).Trim();
        if (firma.Length > 0) imza.Add(firma);
        var yetkiNo = YetkiBelgeNo(app);
        if (yetkiNo.Length > 0) imza.Add("Yetki belge no: " + yetkiNo);
        return imza;
    }

    /// <summary>Adres ve mal sahibi içermeyen tek satırlık portföy tanımı: "PP-12 · Nilüfer / Beşevler · Satılık 3+1 daire · 125 m² · 3.900.000 ₺".</summary>
    private static string PortfoyKisaTanim(Kayit p)
    {
        var parcalar = new List<string> { p.Metin("portfoy_no"), KonumOzet(p), Nitelik(p) };
        if (M2(p) > 0) parcalar.Add(Tr.SayiKisa(M2(p)) + " m²");
        if (p.Ondalik("fiyat") > 0) parcalar.Add(Tr.ParaBicim(p.Ondalik("fiyat")));
        return string.Join(" · ", parcalar.Where(x => x.Length > 0));
    }

    /* ==================== kullanıcı, erişim, sistem bağlamı ==================== */

    private static int _sistemDerinligi;

    /// <summary>Bir <see cref="Sistemde"/> işlemi çalışırken true.</summary>
    private static bool SistemBaglami => _sistemDerinligi > 0;

    /// <summary>
    /// İşlemi sistem bağlamında çalıştırır: Rol "yonetici" okunur, her …Acik denetimi true olur,
    /// SahiplikDenetle geçer ve Pp.Bildir bildirimleri susturulur. İç içe çağrılabilir; önceki
    /// durum sonrasında geri yüklenir.
    /// </summary>
    public static void Sistemde(Action islem)
    {
        _sistemDerinligi++;
        try { islem(); }
        finally { _sistemDerinligi--; }
    }

    /// <summary>Oturum açmış kullanıcının rol kodu (Sistemde içinde "yonetici", oturum yoksa "").</summary>
    public static string Rol(Uygulama app) => SistemBaglami ? "yonetici" : app.Kimlik.Rol;

    /// <summary>Oturum açmış kullanıcıya bağlı danışman kartı (danisman.kullanici_id); yoksa null.</summary>
    public static long? BenimDanisman(Uygulama app)
    {
        var kullanici = app.Kimlik.KullaniciId;
        if (kullanici is not > 0) return null;
        var ob = Onbellegi(app);
        if (!ob.BenimDanisman.TryGetValue(kullanici.Value, out var id))
            // An active card wins over a departed one when a user somehow has both.
            ob.BenimDanisman[kullanici.Value] = id = app.Db.Satir(
                "SELECT `id` FROM `danisman` WHERE `kullanici_id` = ? ORDER BY CASE WHEN `durum` = 'ayrildi' THEN 1 ELSE 0 END, `id` LIMIT 1",
                kullanici.Value)?.Id;
        return id;
    }

    /// <summary>Danışman kartının adı (ayrılanlar dahil); boş ya da bilinmeyen id için "—".</summary>
    public static string DanismanAdi(Uygulama app, object? danismanId)
    {
        var id = Cevir.Tam(danismanId);
        if (id <= 0) return "—";
        var ob = Onbellegi(app);
        if (!ob.DanismanAdlari.TryGetValue(id, out var ad))
            ob.DanismanAdlari[id] = ad = Metin(app.Db.DegerMetin("SELECT `ad_soyad` FROM `danisman` WHERE `id` = ?", id)) is { Length: > 0 } m ? m : "—";
        return ad;
    }

    /// <summary>
    /// …Acik denetimlerinin ortak erişim kuralı: yalnızca danisman rolü kısıtlanır, o da yalnızca
    /// sorumlu danışmanı başka bir kart olan kayıtlar için.
    /// </summary>
    private static bool SorumluAcik(Uygulama app, object? sorumlu) =>
        Rol(app) != "danisman" || !Dolu(sorumlu) || BenimDanisman(app) == Cevir.Tam(sorumlu);

    public static bool MusteriAcik(Uygulama app, Kayit musteri) => SorumluAcik(app, musteri["sorumlu_danisman_id"]);

    public static bool PortfoyAcik(Uygulama app, Kayit portfoy) => SorumluAcik(app, portfoy["sorumlu_danisman_id"]);

    public static bool TalepAcik(Uygulama app, Kayit talep) => SorumluAcik(app, talep["sorumlu_danisman_id"]);

    /// <summary>Gösterme belgesi, danışmanı kullanıcının kartıysa ya da kişisi açıksa açıktır.</summary>
    public static bool GostermeAcik(Uygulama app, Kayit yerGosterme)
    {
        if (SorumluAcik(app, yerGosterme["danisman_id"])) return true;
        if (!Dolu(yerGosterme["musteri_id"])) return false;
        var musteri = app.Db.Satir("SELECT `id`, `sorumlu_danisman_id` FROM `musteri` WHERE `id` = ?", yerGosterme.Tam("musteri_id"));
        return musteri is not null && MusteriAcik(app, musteri);
    }

    /// <summary>Kayıt kullanıcıya açık değilse <paramref name="mesaj"/> ile reddeder.</summary>
    public static void SahiplikDenetle(Uygulama app, bool acik, string mesaj)
    {
        if (!acik) throw new Hata(mesaj);
    }

    /// <summary>
    /// Liste/dışa aktarım kısıtı. Diğer rollerde, verilen rollerde ve Sistemde içinde yoktur;
    /// danisman için kendi kartına bağlı kayıtlar.
    /// </summary>
    public static Kosul? DisaKosul(Uygulama app, string varlik, params string[] roller)
    {
        var rol = Rol(app);
        if (rol != "danisman" || roller.Contains(rol)) return null;
        var benim = BenimDanisman(app) ?? 0;
        const string islemlerim = "SELECT `islem_id` FROM `komisyon_paylasim` WHERE `danisman_id` = ?";
        // A consultant user without a card (benim 0) owns nothing.
        return varlik switch
        {
            "musteri" or "talep" => new Kosul { ["sorumlu_danisman_id"] = benim },
            "portfoy" => IdKosulu(app.Db.KolonTam("SELECT `id` FROM `portfoy` WHERE `sorumlu_danisman_id` = ? OR `portfoyu_getiren_id` = ?", benim, benim)),
            "islem" => IdKosulu(app.Db.KolonTam(islemlerim, benim)),
            "tahsilat" => IdKosulu(app.Db.KolonTam("SELECT `id` FROM `tahsilat` WHERE `islem_id` IN (" + islemlerim + ")", benim)),
            _ => null,
        };
    }

    /// <summary>"id IN (...)"; boş liste, hiç var olmayan id 0'ı verir.</summary>
    private static Kosul IdKosulu(List<long> idler) =>
        new() { ["id"] = idler.Count > 0 ? idler.Distinct().ToArray() : new long[] { 0 } };

    /// <summary>Çerçeve üzerinden bildirim gösterir; Sistemde içinde (toplu ve demo işleri) susturulur.</summary>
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
        public List<Kayit>? AktifTalepler;
        public List<Kayit>? AktifPortfoyler;
    }

    private static readonly ConditionalWeakTable<Uygulama, Onbellek> Onbellekler = new();

    private static Onbellek Onbellegi(Uygulama app) => Onbellekler.GetValue(app, _ => new Onbellek());

    /// <summary>Ortak önbelleği temizler (danışman aramaları, aktif talep/portföy kümeleri).</summary>
    public static void OnbellekSifirla() => Onbellekler.Clear();

    private static readonly Dictionary<string, object?> GeciciDepo = new(StringComparer.Ordinal);

    /// <summary>Önce kancasından gelen bir değeri karşılık gelen sonra kancası için saklar.</summary>
    public static void GeciciYaz(string anahtar, object? deger) => GeciciDepo[anahtar] = deger;

    /// <summary>Saklanan değeri okur ve siler (yoksa null).</summary>
    public static object? GeciciAl(string anahtar) =>
        GeciciDepo.Remove(anahtar, out var deger) ? deger : null;

    /* ==================== günlük bakım ==================== */

    private const string BakimAyari = "pp_gunluk_bakim";

    /// <summary>
    /// Tarihe bağlı durum değişiklikleri, günde en çok bir kez (zorlanmadıkça): süresi dolan imzalı
    /// yetki sözleşmeleri (başlangıcı gelenler de portföye işlenir), teklifler, yayındaki ilanlar ve
    /// ödenmemiş kira tahakkukları.
    /// </summary>
    public static void GunlukBakim(Uygulama app, bool zorla = false)
    {
        var bugun = Tr.Bugun();
        if (!zorla && app.Ayar(BakimAyari) == bugun) return;

        // 1) Signed contracts past their end date expire; their listings are refreshed, together
        //    with listings whose authority or EİDS end date has passed and unauthorised listings
        //    whose signed contract has started.
        const string bitenYetki = "`durum` = 'imzali' AND `bitis` <> '' AND `bitis` < ?";
        var portfoyler = app.Db.KolonTam(
            "SELECT `id` FROM `portfoy` WHERE `id` IN (SELECT `portfoy_id` FROM `yetki_sozlesmesi` WHERE " + bitenYetki + ") " +
            "OR (`yetki_durumu` <> 'yetkisiz' AND `yetki_bitis` <> '' AND `yetki_bitis` < ?) " +
            "OR (`eids_dogrulandi` = 1 AND `eids_yetki_bitis` <> '' AND `eids_yetki_bitis` < ?) " +
            "OR (COALESCE(`yetki_durumu`, 'yetkisiz') = 'yetkisiz' AND `id` IN (SELECT `portfoy_id` FROM `yetki_sozlesmesi` WHERE `durum` = 'imzali' AND " + Kapsar + "))",
            bugun, bugun, bugun, bugun, bugun);
        app.Db.Sorgu("UPDATE `yetki_sozlesmesi` SET `durum` = 'suresi_doldu' WHERE " + bitenYetki, bugun);
        foreach (var pid in portfoyler)
            PortfoyYetkiYenile(app, pid);

        // 2) Open offers past their validity expire (the save-time rule of TeklifOnce).
        app.Db.Sorgu("UPDATE `teklif` SET `durum` = 'suresi_doldu' WHERE `durum` IN ('verildi', 'mal_sahibine_iletildi') AND `gecerlilik` <> '' AND `gecerlilik` < ?", bugun);

        // 3) Published ads past their end date expire.
        app.Db.Sorgu("UPDATE `ilan_yayini` SET `durum` = 'suresi_doldu' WHERE `durum` = 'yayinda' AND `bitis_tarihi` <> '' AND `bitis_tarihi` < ?", bugun);

        // 4) Unpaid accruals past their due date become gecikti (TahakkukDurumu).
        foreach (var tk in app.Db.Satirlar(
            "SELECT * FROM `kira_tahakkuk` WHERE COALESCE(`durum`, '') NOT IN ('odendi', 'gecikti') AND `vade_tarihi` <> '' AND `vade_tarihi` < ?", bugun))
        {
            app.Db.Sorgu("UPDATE `kira_tahakkuk` SET `durum` = ? WHERE `id` = ?", TahakkukDurumu(tk), tk.Id);
        }

        app.AyarYaz(BakimAyari, bugun);
    }

    /* ==================== iç yardımcılar ==================== */

    private static string Rakamlar(string metin) => new(metin.Where(char.IsAsciiDigit).ToArray());

    /// <summary>Adların karşılaştırma biçimi: kırpılmış, Türkçe küçük harf.</summary>
    private static string Normal(object? metin) => Tr.TrKucuk(Metin(metin));

    /// <summary>Seçim listelerinden birindeki kodun etiketi; bilinmiyorsa kodun kendisi.</summary>
    private static string Etiket(Dictionary<string, string> secenekler, string kod) =>
        secenekler.TryGetValue(kod, out var etiket) ? etiket : kod;
}
