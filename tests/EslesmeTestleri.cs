/*
 * Tests matching between a request and listings on a fresh demo. The request is for a 3+1 sale
 * flat in Nilüfer/Beşevler, at most 4,000,000, at least 110 m². Three listings come from
 * Ortam.Portfoy: the defaults, one with other rooms and district, and one priced 4,500,000. The
 * test checks the reported gaps, that the ranked list holds only scores at or above the threshold
 * in descending order, and how the floor argument and threshold setting change it. It also covers
 * the reverse lookup and sends: the first records status, channel, time and one activity, and a
 * second keeps the first channel and time. The second test checks that a listing with a sent match
 * cannot be deleted.
 */
using CY.Veri;

namespace PortfoyPusula.Tests;

public class EslesmeTestleri
{
    [Fact]
    public void TalepVePortfoyIcinPuanliListeVeGonderim()
    {
        var app = Ortam.Demo();
        var alici = app.Kisi("Sınama Alıcı", "05429990101");
        var sahip = app.Kisi("Sınama Mal Sahibi", "05429990102");
        var talep = app.Kaydet("talep", new Kayit
        {
            ["musteri_id"] = alici, ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "daire", ["il"] = "Bursa",
            ["ilceler"] = "Nilüfer", ["mahalleler"] = "Beşevler", ["oda_sayilari"] = "o31", ["max_butce"] = 4000000,
            ["min_m2"] = 110, ["durum"] = "aktif",
        });
        // The default listing meets every criterion: 3,900,000 is under budget and 125 net m²
        // exceeds 110.
        var tam = app.Portfoy(sahip);
        var baskaOda = app.Portfoy(sahip, new Kayit { ["oda_sayisi"] = "o21", ["ilce"] = "Osmangazi", ["mahalle"] = "Çekirge" });
        var pahali = app.Portfoy(sahip, new Kayit { ["fiyat"] = 4500000 });
        var t = app.Bul("talep", talep)!;

        var hesap = Pp.EslesmeHesapla(app, app.Bul("portfoy", baskaOda)!, t);
        Assert.Contains(hesap.Eksikler, e => e.StartsWith("Oda", StringComparison.Ordinal));
        Assert.Contains(hesap.Eksikler, e => e.StartsWith("İlçe", StringComparison.Ordinal));
        // Two missing criteria push this listing's score below the threshold.
        Assert.True(hesap.Skor < Pp.Esik(app));
        Assert.False(Pp.EslesmeHesapla(app, app.Bul("portfoy", pahali)!, t).Uygun);

        var liste = Pp.TalepIcinPortfoyler(app, t);
        Assert.Equal(tam, liste[0].Portfoy.Id);
        Assert.True(liste[0].Sonuc.Skor >= 90 && liste[0].Sonuc.Eksikler.Count == 0);
        Assert.DoesNotContain(liste, x => x.Portfoy.Id == pahali);
        Assert.All(liste, x => Assert.True(x.Sonuc.Skor >= Pp.Esik(app)));
        Assert.True(liste.Select(x => x.Sonuc.Skor).SequenceEqual(liste.Select(x => x.Sonuc.Skor).OrderByDescending(x => x)));
        // Below the threshold the list stays short; a lower floor lets the weaker listing in.
        Assert.DoesNotContain(liste, x => x.Portfoy.Id == baskaOda);
        // Passing 0 as the floor admits the weaker listing.
        Assert.Contains(Pp.TalepIcinPortfoyler(app, t, 0), x => x.Portfoy.Id == baskaOda);
        // A changed threshold setting takes effect at once.
        app.AyarYaz("sektor_eslesme_esigi", Cevir.Metin(hesap.Skor));
        Assert.Contains(Pp.TalepIcinPortfoyler(app, t), x => x.Portfoy.Id == baskaOda);
        // Writing null drops the setting so the threshold goes back to its default.
        app.AyarYaz("sektor_eslesme_esigi", null);
        Assert.Contains(Pp.PortfoyIcinTalepler(app, app.Bul("portfoy", tam)!), x => x.Talep.Id == talep);

        // The return value is asserted as 1 for one listing sent.
        Assert.Equal(1, Pp.GonderimKaydet(app, talep, new[] { tam }, "whatsapp"));
        var es = Pp.EslesmeBul(app, talep, tam)!;
        Assert.Equal("gonderildi", es.Metin("durum"));
        Assert.Equal("whatsapp", es.Metin("gonderim_kanali"));
        Assert.False(string.IsNullOrEmpty(es.Metin("gonderim_tarihi")));
        Assert.Equal(1, app.Say("aktivite", new Kosul { ["talep_id"] = talep, ["tur"] = "whatsapp" }));
        // A second send keeps the first send's channel with its time (commission evidence).
        Pp.GonderimKaydet(app, talep, new[] { tam }, "secki");
        var ikinci = Pp.EslesmeBul(app, talep, tam)!;
        Assert.Equal("whatsapp", ikinci.Metin("gonderim_kanali"));
        Assert.Equal(es.Metin("gonderim_tarihi"), ikinci.Metin("gonderim_tarihi"));
        // A planned call completed with its start cleared is contact now.
        var arama = app.Kaydet("aktivite", new Kayit { ["baslik"] = "Arama", ["tur"] = "arama", ["musteri_id"] = sahip });
        // The id as third argument updates the planned call, clearing its start and marking it
        // completed.
        app.Kaydet("aktivite", new Kayit { ["baslangic"] = null, ["durum"] = "tamamlandi" }, arama);
        Assert.False(string.IsNullOrEmpty(app.Bul("musteri", sahip)!.Metin("son_temas")));
    }

    [Fact]
    public void GonderilmisEslesmesiOlanPortfoySilinemez()
    {
        var app = Ortam.Demo();
        var portfoy = app.Id("SELECT `portfoy_id` FROM `eslesme` WHERE `durum` = 'gonderildi' LIMIT 1");
        // Deletion must throw Hata and leave the listing in place.
        Assert.Throws<Hata>(() => app.Sil("portfoy", portfoy));
        Assert.NotNull(app.Bul("portfoy", portfoy));
    }
}
