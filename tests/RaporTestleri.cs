/*
 * Tests consultant statistics and portal export. In the first test, a deposit-stage sale of
 * 5,000,000 at 2 % from each side is split 30 % to a new consultant and 70 % to the office. The
 * consultant gets the full fee as turnover and a 60,000 premium, with zero closings and zero
 * unpaid. The second builds portal XML for an authorised listing whose title holds markup
 * characters and checks escaping, price format and that the street address is left out. It then
 * checks the counts IlanlariAc returns, including after a price change, and the stored published
 * price and EİDS verification.
 */
using CY.Veri;

namespace PortfoyPusula.Tests;

public class RaporTestleri
{
    [Fact]
    public void DanismanIstatistigiPaylasimlariToplar()
    {
        var app = Ortam.Demo();
        var danisman = app.Kaydet("danisman", new Kayit { ["ad_soyad"] = "Sınama Danışman", ["durum"] = "aktif" });
        var portfoy = app.Portfoy(app.Kisi("Sınama Rapor Sahibi", "05429990701"));
        // 2 % + 2 % of 5,000,000 = 200,000 fee; the consultant's 30 % share is 60,000.
        app.Kaydet("islem", new Kayit
        {
            ["islem_turu"] = "satis", ["durum"] = "kaporali", ["islem_tarihi"] = Tr.Bugun(), ["portfoy_id"] = portfoy,
            ["alici_id"] = app.Kisi("Sınama Rapor Alıcı", "05429990702"), ["islem_bedeli"] = 5000000,
            ["alici_hizmet_orani"] = 2, ["satici_hizmet_orani"] = 2,
        }, null, new List<Kayit>
        {
            new() { ["danisman_id"] = danisman, ["rol"] = "satisi_yapan", ["oran_yuzde"] = 30 },
            new() { ["danisman_id"] = null, ["rol"] = "ofis", ["oran_yuzde"] = 70 },
        });
        var d = Assert.Single(PpRaporlar.DanismanIstatistik(app, Tr.Bugun(), Tr.Bugun()), x => x.Id == danisman);
        Assert.Equal(200000m, d.Ciro);
        Assert.Equal(60000m, d.Prim);
        // Only completed closings count as closings and unpaid commission.
        Assert.Equal(0, d.Kapanis);
        Assert.Equal(0m, d.Odenmemis);
    }

    [Fact]
    public void PortalAktarimiAdresVermezYetkisiziAtlar()
    {
        var app = Ortam.Demo();
        var sahip = app.Kisi("Sınama Portal Sahibi", "05429990201");
        var yetkili = app.Portfoy(sahip, new Kayit { ["baslik"] = "Bahçe & Havuz <3+1>" });
        app.Yetki(yetkili);
        var yetkisiz = app.Portfoy(sahip, new Kayit { ["mahalle"] = "Görükle" });
        // The helper reloads the listing on each call so the later price change is seen.
        Kayit P(long id) => app.Bul("portfoy", id)!;

        var xml = PortalAktarimSayfasi.XmlMetni(app, "sahibinden", new[] { P(yetkili) });
        Assert.Contains("<baslik>Bahçe &amp; Havuz &lt;3+1&gt;</baslik>", xml);
        Assert.Contains("<fiyat para_birimi=\"TRY\">3900000.00</fiyat>", xml);
        Assert.DoesNotContain("Akasya", xml);
        // Parse throws on malformed XML, so this checks the output is well formed.
        System.Xml.Linq.XDocument.Parse(xml);

        Assert.Equal((1, 0, 1), PortalAktarimSayfasi.IlanlariAc(app, "sahibinden", new[] { P(yetkili), P(yetkisiz) }));
        app.Kaydet("portfoy", new Kayit { ["fiyat"] = 3800000 }, yetkili);
        // Re-exporting after the price change gives (0, 1, 0) where the first run gave (1, 0, 1).
        Assert.Equal((0, 1, 0), PortalAktarimSayfasi.IlanlariAc(app, "sahibinden", new[] { P(yetkili) }));
        var ilan = app.Listele("ilan_yayini", new Kosul { ["portfoy_id"] = yetkili })[0];
        Assert.Equal(3800000m, ilan.Ondalik("yayindaki_fiyat"));
        Assert.Equal("dogrulandi", ilan.Metin("eids_dogrulama"));
    }
}
