using CY.Veri;

namespace PortfoyPusula.Tests;

public class DemoTestleri
{
    [Fact]
    public void DemoOfisiYuklenir()
    {
        var app = Ortam.Ortak;
        Assert.Equal("Nilüfer Pusula Gayrimenkul", app.Ayar("firma_adi"));
        Assert.Equal(5, app.Say("danisman", new Kosul()));
        Assert.Equal(35, app.Say("musteri", new Kosul()));
        Assert.Equal(21, app.Say("portfoy", new Kosul()));
        Assert.Equal(14, app.Say("talep", new Kosul()));
        Assert.True(app.Say("yetki_sozlesmesi", new Kosul { ["durum"] = "imzali" }) > 0);
        Assert.True(app.Say("kira_sozlesmesi", new Kosul { ["durum"] = "aktif" }) > 0);
        Assert.True(app.Say("kira_tahakkuk", new Kosul()) > 0);
        Assert.True(app.Say("eslesme", new Kosul()) > 0);
        // Records get their numbers from the schema's numbering.
        Assert.All(app.Listele("portfoy", new Kosul()), p => Assert.False(string.IsNullOrEmpty(p.Metin("portfoy_no"))));
    }

    [Fact]
    public void GunlukBakimSuresiGecenleriKapatir()
    {
        var app = Ortam.Demo();
        var yetki = app.Listele("yetki_sozlesmesi", new Kosul { ["durum"] = "imzali" }, "id ASC", 1)[0];
        var portfoyId = yetki.Tam("portfoy_id");
        app.Db.Sorgu("UPDATE `yetki_sozlesmesi` SET `bitis` = ? WHERE `id` = ?", Tr.TarihEkle(Tr.Bugun(), -1), yetki.Id);
        app.Db.Sorgu("UPDATE `kira_tahakkuk` SET `vade_tarihi` = ?, `durum` = 'bekliyor' WHERE `kalan` > 0", Tr.TarihEkle(Tr.Bugun(), -3));

        Pp.GunlukBakim(app, true);

        Assert.Equal("suresi_doldu", app.Db.DegerMetin("SELECT `durum` FROM `yetki_sozlesmesi` WHERE `id` = ?", yetki.Id));
        if (Pp.GecerliYetki(app, portfoyId) is null)
            Assert.Equal("yetkisiz", app.Db.DegerMetin("SELECT `yetki_durumu` FROM `portfoy` WHERE `id` = ?", portfoyId));
        Assert.Equal(0, app.Say("kira_tahakkuk", new Kosul { ["kalan >"] = 0.009m, ["durum"] = "bekliyor" }));
    }
}
