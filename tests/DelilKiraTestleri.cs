/*
 * Tests the evidence verdict and the rent increase on fresh demo offices. The first test builds an
 * owner, a buyer, a listing with a signed contract and a request. It checks the verdict rises from
 * "zayif" to "orta" after a recorded send and to "guclu" after an approved showing, with events in
 * date order. It then checks a same-day offer against a later showing, and that clearing a
 * showing's date updates the owner's last contact. The second test switches a contract to the CPI
 * method and checks the applied rate and the stored rent. It also checks that a zero CPI setting
 * raises Hata.
 */
using CY.Veri;

namespace PortfoyPusula.Tests;

public class DelilKiraTestleri
{
    [Fact]
    public void DelilKarariBelgeyeGoreGuclenir()
    {
        var app = Ortam.Demo();
        var sahip = app.Kisi("Sınama Delil Sahibi", "05429990301");
        var alici = app.Kisi("Sınama Delil Alıcı", "05429990302");
        var portfoy = app.Portfoy(sahip);
        app.Yetki(portfoy);
        var talep = app.Kaydet("talep", new Kayit { ["musteri_id"] = alici, ["aranan_islem"] = "satilik", ["il"] = "Bursa", ["durum"] = "aktif" });

        // At this point no send or showing links the buyer to the listing.
        Assert.Equal("zayif", Pp.DelilOlaylari(app, portfoy, alici).Karar);

        Pp.GonderimKaydet(app, talep, new[] { portfoy }, "whatsapp");
        var orta = Pp.DelilOlaylari(app, portfoy, alici);
        Assert.Equal("orta", orta.Karar);
        Assert.Contains("gösterme belgesi", orta.Ozet);

        app.Kaydet("yer_gosterme", new Kayit { ["tarih"] = Tr.Simdi(), ["musteri_id"] = alici, ["talep_id"] = talep, ["musteri_beyani_onay"] = 1 },
            null, new List<Kayit> { new() { ["portfoy_id"] = portfoy, ["gosterim_saati"] = "14:00" } });
        var guclu = Pp.DelilOlaylari(app, portfoy, alici);
        Assert.Equal("guclu", guclu.Karar);
        // The events must already be ordered by their Tarih strings under ordinal comparison.
        Assert.True(guclu.Olaylar.Select(o => o.Tarih).SequenceEqual(guclu.Olaylar.Select(o => o.Tarih).Order(StringComparer.Ordinal)));
        Assert.Contains(guclu.Olaylar, o => o.Tur == "yetki");

        // Offers have no time of day: an approved showing in the afternoon of the offer's day still comes first.
        var ikinci = app.Kisi("Sınama Delil İkinci", "05429990303");
        app.Kaydet("teklif", new Kayit { ["portfoy_id"] = portfoy, ["alici_id"] = ikinci, ["teklif_tarihi"] = Tr.Bugun(), ["teklif_tutari"] = 3800000 });
        app.Kaydet("yer_gosterme", new Kayit { ["tarih"] = Tr.Bugun() + " 15:00:00", ["musteri_id"] = ikinci, ["musteri_beyani_onay"] = 1 },
            null, new List<Kayit> { new() { ["portfoy_id"] = portfoy, ["gosterim_saati"] = "15:00" } });
        Assert.Equal("guclu", Pp.DelilOlaylari(app, portfoy, ikinci).Karar);

        // A showing whose date is cleared on edit is contact now.
        var dun = Tr.TarihEkle(Tr.Bugun(), -1) + " 10:00:00";
        var yg = app.Kaydet("yer_gosterme", new Kayit { ["tarih"] = dun, ["musteri_id"] = sahip }, null, new List<Kayit> { new() { ["portfoy_id"] = portfoy } });
        // Passing the id as the third argument edits the existing showing, sending only a null
        // tarih.
        app.Kaydet("yer_gosterme", new Kayit { ["tarih"] = null }, yg);
        // The owner's son_temas must now be later than yesterday's 10:00 stamp used for the
        // showing.
        Assert.True(string.CompareOrdinal(app.Bul("musteri", sahip)!.Metin("son_temas"), dun) > 0);
    }

    [Fact]
    public void TufeYontemliKiraArtisiUygulanir()
    {
        var app = Ortam.Demo();
        var sozlesme = app.Listele("kira_sozlesmesi", new Kosul { ["durum"] = "aktif" }, "id ASC", 1)[0];
        app.Kaydet("kira_sozlesmesi", new Kayit { ["artis_yontemi"] = "tufe_12_ay_ort" }, sozlesme.Id);
        var eski = sozlesme.Ondalik("aylik_kira");

        var artis = Pp.KiraArtisUygula(app, sozlesme.Id);
        // With a 34.5 rate the new rent is old × 1.345 rounded to two places, e.g. 10,000 becomes
        // 13,450.00.
        Assert.Equal(34.5m, artis.Uygulanan);
        Assert.Equal(Pp.Yuvarla(eski * 1.345m, 2), artis.Yeni);
        Assert.Equal(artis.Yeni, app.Bul("kira_sozlesmesi", sozlesme.Id)!.Ondalik("aylik_kira"));

        // Without a CPI figure there is nothing to apply.
        app.AyarYaz("sektor_tufe_12_ay_ort", "0");
        // Once the CPI setting is 0, applying the increase must throw Hata.
        Assert.Throws<Hata>(() => Pp.KiraArtisUygula(app, sozlesme.Id));
    }
}
