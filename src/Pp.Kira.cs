using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>Kira dönemi, tahakkuk, tahsilat durumu, TBK 344 kira artışı ve danışman devri.</summary>
public static partial class Pp
{
    /* ==================== dönem ve vade ==================== */

    /// <summary>True for a yyyy-MM period with a real month.</summary>
    public static bool DonemGecerli(object? donem)
    {
        var d = Metin(donem);
        if (d.Length != 7 || d[4] != '-') return false;
        return DateTime.TryParseExact(d + "-01", "yyyy-MM-dd", Kultur, DateTimeStyles.None, out _);
    }

    /// <summary>Readable period name, e.g. "Mart 2025"; the raw text when it is not a period.</summary>
    public static string DonemAdi(object? donem)
    {
        var d = Metin(donem);
        if (d.Length >= 7 && DonemGecerli(d[..7]))
            return AyAdlari[int.Parse(d.Substring(5, 2), Kultur) - 1] + " " + d[..4];
        return d;
    }

    /// <summary>Due date of a period for a payment day, the day limited to the month's length.</summary>
    public static string Vade(string donem, long odemeGunu)
    {
        if (!DonemGecerli(donem)) throw new Hata("Dönem YYYY-AA biçiminde olmalı: " + donem);
        var ilk = DateTime.ParseExact(donem + "-01", "yyyy-MM-dd", Kultur);
        var gun = (int)Math.Clamp(odemeGunu <= 0 ? 5 : odemeGunu, 1, DateTime.DaysInMonth(ilk.Year, ilk.Month));
        return TarihYaz(new DateTime(ilk.Year, ilk.Month, gun));
    }

    /// <summary>Lease end: start + N months − 1 day (a 12-month lease from 1 January ends on 31 December); null when an input is missing.</summary>
    public static string? KiraBitis(object? baslangic, object? sureAy)
    {
        var bas = TarihCozumle(Metin(baslangic));
        var ay = Dolu(sureAy) ? Cevir.Tam(sureAy) : 0;
        if (bas is null || ay <= 0) return null;
        return TarihYaz(bas.Value.AddMonths((int)Math.Min(ay, 1200)).AddDays(-1));
    }

    /// <summary>Next yearly increase: 12 months after the last increase, or after the start.</summary>
    public static string? SonrakiArtis(Kayit sozlesme)
    {
        var temel = Gun(sozlesme["son_artis_tarihi"]);
        if (temel.Length == 0) temel = Gun(sozlesme["baslangic"]);
        return temel.Length == 0 ? null : AyEkle(temel, 12);
    }

    /* ==================== tahakkuk ==================== */

    /// <summary>
    /// Creates the period's rent accruals, one per active contract (aktif or tahliye_bildirildi,
    /// started by the period's last day, not ended before its first day); existing ones are
    /// skipped. Returns how many were created.
    /// </summary>
    public static int KiraTahakkukOlustur(Uygulama app, string donem, IEnumerable<long>? sozlesmeIdleri = null)
    {
        if (!DonemGecerli(donem)) throw new Hata("Dönem YYYY-AA biçiminde olmalı: " + donem);
        var ilk = donem + "-01";
        var ilkGun = DateTime.ParseExact(ilk, "yyyy-MM-dd", Kultur);
        var son = TarihYaz(new DateTime(ilkGun.Year, ilkGun.Month, DateTime.DaysInMonth(ilkGun.Year, ilkGun.Month)));
        var secili = sozlesmeIdleri?.ToHashSet();
        var adet = 0;
        foreach (var s in app.Db.Satirlar(
            "SELECT `id` FROM `kira_sozlesmesi` WHERE `durum` IN ('aktif', 'tahliye_bildirildi') " +
            "AND (`baslangic` IS NULL OR `baslangic` = '' OR `baslangic` <= ?) AND (`bitis` IS NULL OR `bitis` = '' OR `bitis` >= ?) ORDER BY `id`",
            son, ilk))
        {
            if (secili is not null && !secili.Contains(s.Id)) continue;
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `kira_tahakkuk` WHERE `kira_sozlesmesi_id` = ? AND `donem` = ?", s.Id, donem) > 0) continue;
            // TahakkukOnce fills due date, tenant, amounts, management fee and status.
            Sistemde(() => app.Kaydet("kira_tahakkuk", new Kayit { ["kira_sozlesmesi_id"] = s.Id, ["donem"] = donem }, null, null, SessizKayit));
            adet++;
        }
        return adet;
    }

    /// <summary>Status from the amounts: odendi (nothing left), gecikti (past due), kismi (partly paid), bekliyor.</summary>
    public static string TahakkukDurumu(Kayit tahakkuk)
    {
        var toplam = tahakkuk.Var("toplam") && tahakkuk["toplam"] is not null
            ? tahakkuk.Ondalik("toplam")
            : tahakkuk.Ondalik("kira_tutari") + tahakkuk.Ondalik("aidat_tutari");
        var odenen = tahakkuk.Ondalik("odenen");
        if (toplam - odenen <= 0.009m) return "odendi";
        var vade = Gun(tahakkuk["vade_tarihi"]);
        if (vade.Length > 0 && string.CompareOrdinal(vade, Tr.Bugun()) < 0) return "gecikti";
        return odenen > 0.009m ? "kismi" : "bekliyor";
    }

    /// <summary>Recomputes an accrual from its kira and aidat payments: odenen, kalan and durum (SQL write).</summary>
    public static void TahakkukYenile(Uygulama app, long tahakkukId)
    {
        var tk = app.Db.Satir("SELECT * FROM `kira_tahakkuk` WHERE `id` = ?", tahakkukId);
        if (tk is null) return;
        var odenen = Yuvarla(app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `kira_tahakkuk_id` = ? AND `tur` IN ('kira', 'aidat')", tahakkukId), 2);
        var toplam = tk["toplam"] is not null ? tk.Ondalik("toplam") : tk.Ondalik("kira_tutari") + tk.Ondalik("aidat_tutari");
        tk["toplam"] = toplam;
        tk["odenen"] = odenen;
        tk["kalan"] = Yuvarla(toplam - odenen, 2);
        var durum = TahakkukDurumu(tk);
        app.Db.Sorgu("UPDATE `kira_tahakkuk` SET `odenen` = ?, `kalan` = ?, `durum` = ? WHERE `id` = ?",
            Sayi(odenen), Sayi(Yuvarla(toplam - odenen, 2)), durum, tahakkukId);
    }

    /* ==================== kira artışı (TBK 344) ==================== */

    /// <summary>
    /// The yearly increase of a lease: a fixed rate is capped by the CPI 12-month average
    /// (tufe_12_ay_ort) with a warning when capped; the CPI method applies the average. Tarih is
    /// the next anniversary.
    /// </summary>
    public static KiraArtisi KiraArtis(Uygulama app, Kayit sozlesme)
    {
        var eski = sozlesme.Ondalik("aylik_kira");
        var tufe = app.SektorAyarOndalik("tufe_12_ay_ort", 0m);
        var tufeDonem = app.SektorAyarMetin("tufe_donem") ?? string.Empty;
        decimal oran, uygulanan;
        string? uyari = null;
        if (sozlesme.Metin("artis_yontemi") == "sabit_oran")
        {
            oran = sozlesme.Ondalik("sabit_artis_orani");
            if (tufe > 0 && oran > tufe)
            {
                uygulanan = tufe;
                uyari = "Sözleşmedeki %" + Tr.SayiKisa(oran, 2) + " artış, TBK 344 gereği TÜFE 12 aylık ortalaması olan %"
                    + Tr.SayiKisa(tufe, 2) + " ile sınırlandı.";
            }
            else
            {
                uygulanan = oran;
                if (tufe <= 0 && oran > 0)
                    uyari = "TÜFE 12 aylık ortalaması girilmemiş; TBK 344 tavanı denetlenemedi.";
            }
        }
        else
        {
            oran = tufe;
            uygulanan = tufe > 0 ? tufe : 0m;
            if (tufe <= 0) uyari = "TÜFE 12 aylık ortalaması girilmemiş; artış hesaplanamadı.";
        }
        if (uygulanan < 0) uygulanan = 0;
        var yeni = Yuvarla(eski * (1m + uygulanan / 100m), 2);
        var tarih = Gun(sozlesme["sonraki_artis"]) is { Length: > 0 } sa ? sa : SonrakiArtis(sozlesme);
        return new KiraArtisi(eski, oran, uygulanan, yeni, uyari, tarih, tufe, tufeDonem);
    }

    /// <summary>
    /// Applies the increase: writes the new rent and the increase date (the anniversary, so the
    /// next one moves a year on) through a logged save that keeps the old value in the change log.
    /// </summary>
    public static KiraArtisi KiraArtisUygula(Uygulama app, long sozlesmeId)
    {
        var sozlesme = app.Db.Satir("SELECT * FROM `kira_sozlesmesi` WHERE `id` = ?", sozlesmeId)
            ?? throw new Hata("Kira sözleşmesi bulunamadı.");
        var artis = KiraArtis(app, sozlesme);
        if (artis.Uygulanan <= 0 || artis.Yeni <= artis.Eski)
            throw new Hata("Uygulanacak bir kira artışı yok" + (artis.Uyari is not null ? ": " + artis.Uyari : "."));
        app.Kaydet("kira_sozlesmesi", new Kayit
        {
            ["aylik_kira"] = artis.Yeni,
            ["son_artis_tarihi"] = artis.Tarih ?? Tr.Bugun(),
        }, sozlesmeId, null, SessizKayit);
        return artis;
    }

    /* ==================== danışman devri ==================== */

    /// <summary>
    /// Moves a departing consultant's contacts, open listings, open requests, planned activities
    /// and pending matches to the successor (SQL, no ownership hooks). Closed listings, finished
    /// activities and commission shares stay with the leaver.
    /// </summary>
    public static DevirSonucu DanismanDevret(Uygulama app, Kayit ayrilan, long devralanId)
    {
        var kimden = ayrilan.Id;
        if (kimden <= 0 || devralanId <= 0 || kimden == devralanId)
            return new DevirSonucu([], false, "devredilecek kayıt yok");
        var sayilar = new List<(string Etiket, int Adet)>
        {
            ("kişi", app.Db.Sorgu("UPDATE `musteri` SET `sorumlu_danisman_id` = ? WHERE `sorumlu_danisman_id` = ?", devralanId, kimden)),
            ("portföy", app.Db.Sorgu("UPDATE `portfoy` SET `sorumlu_danisman_id` = ? WHERE `sorumlu_danisman_id` = ? AND COALESCE(`durum`, '') NOT IN ('satildi', 'kiralandi')", devralanId, kimden)),
            ("talep", app.Db.Sorgu("UPDATE `talep` SET `sorumlu_danisman_id` = ? WHERE `sorumlu_danisman_id` = ? AND COALESCE(`durum`, 'aktif') IN ('aktif', 'beklemede')", devralanId, kimden)),
            ("planlı aktivite", app.Db.Sorgu("UPDATE `aktivite` SET `danisman_id` = ? WHERE `danisman_id` = ? AND COALESCE(`durum`, 'planlandi') IN ('planlandi', 'ertelendi')", devralanId, kimden)),
            ("bekleyen eşleşme", app.Db.Sorgu("UPDATE `eslesme` SET `danisman_id` = ? WHERE `danisman_id` = ? AND `durum` = 'yeni'", devralanId, kimden)),
        };
        OnbellekSifirla();
        var dolu = sayilar.Where(x => x.Adet > 0).ToList();
        var ad = DanismanAdi(app, devralanId);
        var ozet = dolu.Count == 0
            ? "devredilecek açık kayıt yoktu"
            : string.Join(", ", dolu.Select(x => x.Adet + " " + x.Etiket)) + " " + ad + " adlı danışmana devredildi";
        return new DevirSonucu(sayilar, false, ozet);
    }
}
