using CY.Belge;
using CY.Veri;
using UglyToad.PdfPig;

// Pp keeps its system context and caches in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortfoyPusula.Tests;

/// <summary>Demo offices for the tests: each is a fresh SQLite file loaded by the program's own demo loader.</summary>
internal static class Ortam
{
    static readonly Lazy<Uygulama> ortak = new(Demo);

    public static Uygulama Demo() => Calistirici.DemoUygulama(new PortfoyPusulaSektoru());

    /// <summary>One demo office shared by the tests that only read.</summary>
    public static Uygulama Ortak => ortak.Value;

    /// <summary>Signs in as one of the demo's users (every demo user has the password Demo1234).</summary>
    public static Uygulama Kullanici(this Uygulama app, string eposta)
    {
        Assert.True(app.Giris(eposta, "Demo1234"), eposta + " ile giriş yapılamadı");
        return app;
    }

    public static long Id(this Uygulama app, string sql, params object?[] p) => app.Db.DegerTam(sql, p);

    /// <summary>A new contact, saved as the current user.</summary>
    public static long Kisi(this Uygulama app, string ad, string tel, Kayit? ek = null)
    {
        var k = new Kayit { ["ad_soyad"] = ad, ["telefon"] = tel, ["durum"] = "aktif" };
        foreach (var (a, d) in ek ?? new Kayit()) k[a] = d;
        return app.Kaydet("musteri", k);
    }

    /// <summary>An active sale listing in Nilüfer/Beşevler with a 3+1 flat; ek overrides the defaults.</summary>
    public static long Portfoy(this Uygulama app, long malSahibi, Kayit? ek = null)
    {
        var k = new Kayit
        {
            ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["durum"] = "aktif", ["fiyat"] = 3900000,
            ["il"] = "Bursa", ["ilce"] = "Nilüfer", ["mahalle"] = "Beşevler", ["oda_sayisi"] = "o31",
            ["net_m2"] = 125, ["brut_m2"] = 145, ["bina_yasi"] = 6, ["bulundugu_kat"] = 3, ["mal_sahibi_id"] = malSahibi,
            ["adres"] = "Akasya Sok. No:7 D:3",
        };
        foreach (var (a, d) in ek ?? new Kayit()) k[a] = d;
        return app.Kaydet("portfoy", k);
    }

    /// <summary>A signed sole-agency contract covering today, with EİDS authority.</summary>
    public static long Yetki(this Uygulama app, long portfoy) => app.Kaydet("yetki_sozlesmesi", new Kayit
    {
        ["portfoy_id"] = portfoy, ["sozlesme_turu"] = "satis", ["yetki_tipi"] = "tek_yetkili", ["durum"] = "imzali",
        ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), -30), ["bitis"] = Tr.TarihEkle(Tr.Bugun(), 60),
        ["eids_yetkisi_verildi"] = 1, ["eids_yetki_bitis"] = Tr.TarihEkle(Tr.Bugun(), 60),
    });

    /// <summary>The text of a document as PdfPig reads it back from the PDF, words joined by spaces.</summary>
    public static string PdfMetni(BelgeYazici belge)
    {
        using var pdf = PdfDocument.Open(belge.PdfOlustur());
        return string.Join(" ", pdf.GetPages().SelectMany(s => s.GetWords()).Select(w => w.Text));
    }
}
