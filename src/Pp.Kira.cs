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

    /// <summary>Gerçek bir ay içeren yyyy-MM dönemi için true.</summary>
    public static bool DonemGecerli(object? donem) =>
        Metin(donem) is { Length: 7 } d && DateTime.TryParseExact(d, "yyyy-MM", Kultur, DateTimeStyles.None, out _);

    /// <summary>Dönemin ilk günü; yyyy-MM değilse reddedilir.</summary>
    private static DateTime DonemBasi(string donem) => DonemGecerli(donem)
        ? DateTime.ParseExact(donem, "yyyy-MM", Kultur)
        : throw new Hata("Dönem YYYY-AA biçiminde olmalı: " + donem);

    /// <summary>Okunur dönem adı, ör. "Mart 2025"; dönem değilse ham metin.</summary>
    public static string DonemAdi(object? donem)
    {
        var d = Metin(donem);
        return d.Length >= 7 && DonemGecerli(d[..7]) ? Tr.AyAdi(int.Parse(d[5..7], Kultur)) + " " + d[..4] : d;
    }

    /// <summary>Bir ödeme günü için dönemin vade tarihi; gün, ayın uzunluğuyla sınırlanır.</summary>
    public static string Vade(string donem, long odemeGunu)
    {
        var ilk = DonemBasi(donem);
        return Gun(ilk.AddDays(Math.Clamp(odemeGunu, 1, DateTime.DaysInMonth(ilk.Year, ilk.Month)) - 1));
    }

    /// <summary>Kira bitişi: başlangıç + N ay − 1 gün (1 Ocak'tan 12 aylık kira 31 Aralık'ta biter); bir girdi eksikse null.</summary>
    public static string? KiraBitis(object? baslangic, object? sureAy)
    {
        var bas = Tr.TarihAl(baslangic);
        var ay = Cevir.Tam(sureAy);
        return bas is null || ay <= 0 ? null : Gun(bas.Value.AddMonths((int)ay).AddDays(-1));
    }

    /// <summary>Sonraki yıllık artış: son artıştan, yoksa başlangıçtan 12 ay sonra.</summary>
    public static string? SonrakiArtis(Kayit sozlesme)
    {
        var temel = Gun(sozlesme["son_artis_tarihi"]);
        if (temel.Length == 0) temel = Gun(sozlesme["baslangic"]);
        return temel.Length == 0 ? null : AyEkle(temel, 12);
    }

    /* ==================== tahakkuk ==================== */

    /// <summary>
    /// Dönemin kira tahakkuklarını her aktif sözleşme için bir tane oluşturur (aktif ya da
    /// tahliye_bildirildi, dönemin son gününe kadar başlamış, ilk gününden önce bitmemiş); var
    /// olanlar atlanır. Oluşturulan sayıyı döndürür.
    /// </summary>
    public static int KiraTahakkukOlustur(Uygulama app, string donem, IEnumerable<long>? sozlesmeIdleri = null)
    {
        var ilk = DonemBasi(donem);
        var secili = sozlesmeIdleri?.ToHashSet();
        var adet = 0;
        foreach (var id in app.Db.KolonTam(
            "SELECT `id` FROM `kira_sozlesmesi` WHERE `durum` IN ('aktif', 'tahliye_bildirildi') AND " + Kapsar + " ORDER BY `id`",
            Gun(ilk.AddMonths(1).AddDays(-1)), Gun(ilk)))
        {
            if (secili is not null && !secili.Contains(id)) continue;
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `kira_tahakkuk` WHERE `kira_sozlesmesi_id` = ? AND `donem` = ?", id, donem) > 0) continue;
            // TahakkukOnce fills due date, tenant, amounts, management fee and status.
            app.Kaydet("kira_tahakkuk", new Kayit { ["kira_sozlesmesi_id"] = id, ["donem"] = donem }, null, null, KaydetSecenek.SessizSecenek);
            adet++;
        }
        return adet;
    }

    /// <summary>Tutarlardan durum: odendi (kalan yok), gecikti (vadesi geçmiş), kismi (kısmen ödenmiş), bekliyor.</summary>
    public static string TahakkukDurumu(Kayit tahakkuk)
    {
        var odenen = tahakkuk.Ondalik("odenen");
        if (tahakkuk.Ondalik("toplam") - odenen <= 0.009m) return "odendi";
        var vade = Gun(tahakkuk["vade_tarihi"]);
        if (vade.Length > 0 && string.CompareOrdinal(vade, Tr.Bugun()) < 0) return "gecikti";
        return odenen > 0.009m ? "kismi" : "bekliyor";
    }

    /// <summary>Tahakkuku kira ve aidat tahsilatlarından yeniden hesaplar: odenen, kalan ve durum (SQL ile yazılır).</summary>
    public static void TahakkukYenile(Uygulama app, long tahakkukId)
    {
        var tk = app.Db.Satir("SELECT * FROM `kira_tahakkuk` WHERE `id` = ?", tahakkukId);
        if (tk is null) return;
        var odenen = Yuvarla(app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `kira_tahakkuk_id` = ? AND `tur` IN ('kira', 'aidat')", tahakkukId));
        tk["odenen"] = odenen;
        app.Db.Sorgu("UPDATE `kira_tahakkuk` SET `odenen` = ?, `kalan` = ?, `durum` = ? WHERE `id` = ?",
            odenen, Yuvarla(tk.Ondalik("toplam") - odenen), TahakkukDurumu(tk), tahakkukId);
    }

    /* ==================== kira artışı (TBK 344) ==================== */

    /// <summary>
    /// Kira sözleşmesinin yıllık artışı: sabit oran TÜFE 12 aylık ortalamasıyla (tufe_12_ay_ort)
    /// sınırlanır, sınırlanınca uyarı verilir; TÜFE yöntemi ortalamayı uygular. Tarih sonraki
    /// yıl dönümüdür.
    /// </summary>
    public static KiraArtisi KiraArtis(Uygulama app, Kayit sozlesme)
    {
        var eski = sozlesme.Ondalik("aylik_kira");
        var tufe = app.SektorAyarOndalik("tufe_12_ay_ort", 0m);
        var tufeDonem = app.SektorAyarMetin("tufe_donem");
        var sabit = sozlesme.Metin("artis_yontemi") == "sabit_oran";
        var oran = sabit ? sozlesme.Ondalik("sabit_artis_orani") : tufe;
        var sinirli = tufe > 0 && oran > tufe;
        var uygulanan = Math.Max(0m, sinirli ? tufe : oran);
        string? uyari = null;
        if (sinirli)
            uyari = "Sözleşmedeki %" + Tr.SayiKisa(oran) + " artış, TBK 344 gereği TÜFE 12 aylık ortalaması olan %" + Tr.SayiKisa(tufe) + " ile sınırlandı.";
        else if (tufe <= 0 && !sabit)
            uyari = "TÜFE 12 aylık ortalaması girilmemiş; artış hesaplanamadı.";
        else if (tufe <= 0 && oran > 0)
            uyari = "TÜFE 12 aylık ortalaması girilmemiş; TBK 344 tavanı denetlenemedi.";
        var yeni = Yuvarla(eski * (1m + uygulanan / 100m));
        var tarih = Gun(sozlesme["sonraki_artis"]) is { Length: > 0 } sa ? sa : SonrakiArtis(sozlesme);
        return new KiraArtisi(eski, oran, uygulanan, yeni, uyari, tarih, tufe, tufeDonem);
    }

    /// <summary>
    /// Artışı uygular: yeni kirayı ve artış tarihini (yıl dönümü; böylece sonraki artış bir yıl ileri
    /// kayar) eski değeri değişiklik günlüğünde tutan günlüklü bir kayıtla yazar.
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
        }, sozlesmeId, null, KaydetSecenek.SessizSecenek);
        return artis;
    }

    /* ==================== danışman devri ==================== */

    /// <summary>
    /// Ayrılan danışmanın kişilerini, açık portföylerini, açık taleplerini, planlı aktivitelerini
    /// ve bekleyen eşleşmelerini devralana aktarır (SQL ile, sahiplik kancaları olmadan). Kapanmış
    /// portföyler, biten aktiviteler ve komisyon payları ayrılanda kalır.
    /// </summary>
    public static DevirSonucu DanismanDevret(Uygulama app, Kayit ayrilan, long devralanId)
    {
        var kimden = ayrilan.Id;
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
