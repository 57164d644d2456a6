using CY.Veri;

namespace PortfoyPusula.Tests;

/// <summary>The engine rules the program relies on: validation, the change log the price history reads, numbers written and read back.</summary>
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
    public void PrograminYazdigiSayiAyniSayiOlarakOkunur()
    {
        var app = Ortam.Demo();
        var islem = app.Varlik("islem");
        // The closing page posts each value as Cevir.Metin and reads it back through GirdidenAl.
        var oran = Alan.GirdidenAl(islem.Alanlar["alici_hizmet_orani"], "1,875");
        Assert.Equal(1.875m, oran);
        Assert.Equal(1.875m, Alan.GirdidenAl(islem.Alanlar["alici_hizmet_orani"], Cevir.Metin(oran)));
        Assert.Equal(4500000m, Alan.GirdidenAl(islem.Alanlar["islem_bedeli"], "4.500.000"));
        // The settings page stores a number the same way.
        app.AyarYaz("sektor_tufe_12_ay_ort", Cevir.Metin(Tr.SayiCoz("34,500")));
        Assert.Equal(34.5m, app.SektorAyarOndalik("tufe_12_ay_ort"));
    }
}
