using CY.Veri;

namespace PortfoyPusula.Tests;

/// <summary>The engine rules the jobs rest on: validation, the change log the price history reads, SQL parameters and savepoints.</summary>
public class MotorTestleri
{
    [Fact]
    public void ZorunluAlanEksikseKayitReddedilir()
    {
        var app = Ortam.Demo();
        var once = app.Say("talep", new Kosul());
        var hata = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("talep", new Kayit { ["aranan_islem"] = "satilik" }));
        Assert.True(hata.Hatalar.ContainsKey("musteri_id"));
        Assert.Equal(once, app.Say("talep", new Kosul()));
    }

    [Fact]
    public void FiyatDegisikligiGecmisOzetineYazilir()
    {
        var app = Ortam.Demo();
        var portfoy = app.Portfoy(app.Kisi("Sınama Fiyat Sahibi", "05429990401"));
        app.Kaydet("portfoy", new Kayit { ["fiyat"] = 3750000 }, portfoy);
        var ozet = app.Db.DegerMetin("SELECT `ozet` FROM `sistem_kayit` WHERE `varlik` = 'portfoy' AND `kayit_id` = ? AND `islem` = 'guncelle' ORDER BY `id` DESC LIMIT 1", portfoy)!;
        // The listing detail reads its price history with this pattern (src/PpArayuz.cs).
        var m = System.Text.RegularExpressions.Regex.Match(ozet, @"Fiyat: ([^;]+?) → ([^;]+)");
        Assert.True(m.Success, ozet);
        Assert.Equal("3.900.000 ₺", m.Groups[1].Value.Trim());
        Assert.Equal("3.750.000 ₺", m.Groups[2].Value.Trim());
    }

    [Fact]
    public void SoruIsaretiParametreOlurKayitNoktasiGeriAlir()
    {
        var app = Ortam.Demo();
        Assert.Equal("a?b", app.Db.DegerMetin("SELECT 'a?b' || ? || `ad` FROM `kullanici` WHERE `eposta` = ?", "", "yonetici@demo.local")![..3]);
        Assert.Equal(3, app.Db.DegerTam("SELECT ? + ?", new List<object> { 1, 2 }));
        Assert.Equal(app.Say("portfoy", new Kosul { ["durum"] = "satildi" }) + app.Say("portfoy", new Kosul { ["durum"] = "kiralandi" }),
            app.Say("portfoy", new Kosul { ["durum"] = new[] { "satildi", "kiralandi" } }));

        var once = app.Say("musteri", new Kosul());
        app.Db.Islem(() =>
        {
            app.Kisi("Sınama Kalan", "05429990501");
            Assert.Throws<Hata>(() => app.Db.KayitNoktasi(() =>
            {
                app.Kisi("Sınama Geri Alınan", "05429990502");
                throw new Hata("red");
            }));
        });
        Assert.Equal(once + 1, app.Say("musteri", new Kosul()));
        Assert.Equal(0, app.Say("musteri", new Kosul { ["ad_soyad"] = "Sınama Geri Alınan" }));
    }

    [Fact]
    public void TurkceSayiVeTarihCozulur()
    {
        Assert.Equal(4500000m, Tr.SayiCoz("4.500.000"));
        Assert.Equal(12.5m, Tr.SayiCoz("12,5"));
        Assert.Null(Tr.SayiCoz("abc"));
        Assert.Equal("2026-03-05", Alan.TarihCoz("05.03.2026"));
        Assert.Null(Alan.TarihCoz("yarın"));
        Assert.Equal(-3, Tr.GunFarki("2026-01-04", "2026-01-01"));
        Assert.Equal("2026-02-28", Tr.TarihEkle("2026-01-31", 1, "month"));
    }
}
