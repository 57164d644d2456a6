using CY.Veri;

namespace PortfoyPusula.Tests;

public class RaporTestleri
{
    [Fact]
    public void DanismanIstatistigiPaylasimlariToplar()
    {
        var app = Ortam.Ortak;
        var bas = Saat.Bugun.Year + "-01-01";
        var liste = PpRaporlar.DanismanIstatistik(app, bas, Tr.Bugun());
        Assert.Equal(5, liste.Count);
        Assert.Contains(liste, d => d.Kapanis > 0 && d.Prim > 0);
        var paylar = app.Db.DegerOndalik("SELECT COALESCE(SUM(k.`tutar`),0) FROM `komisyon_paylasim` k JOIN `islem` i ON i.`id` = k.`islem_id` " +
            "WHERE k.`danisman_id` IS NOT NULL AND i.`durum` <> 'iptal' AND i.`islem_tarihi` BETWEEN ? AND ?", bas, Tr.Bugun());
        Assert.Equal(paylas(paylar), paylas(liste.Sum(d => d.Prim)));
        static decimal paylas(decimal x) => Math.Round(x, 2);
    }

    [Fact]
    public void PortalAktarimiAdresVermezYetkisiziAtlar()
    {
        var app = Ortam.Demo();
        var sahip = app.Kisi("Sınama Portal Sahibi", "05429990201");
        var yetkili = app.Portfoy(sahip, new Kayit { ["baslik"] = "Bahçe & Havuz <3+1>" });
        app.Yetki(yetkili);
        var yetkisiz = app.Portfoy(sahip, new Kayit { ["mahalle"] = "Görükle" });
        Kayit P(long id) => app.Bul("portfoy", id)!;

        var xml = PortalAktarimSayfasi.XmlMetni(app, "sahibinden", new[] { P(yetkili) });
        Assert.Contains("<baslik>Bahçe &amp; Havuz &lt;3+1&gt;</baslik>", xml);
        Assert.Contains("<fiyat para_birimi=\"TRY\">3900000.00</fiyat>", xml);
        Assert.DoesNotContain("Akasya", xml);
        System.Xml.Linq.XDocument.Parse(xml);

        Assert.Equal((1, 0, 1), PortalAktarimSayfasi.IlanlariAc(app, "sahibinden", new[] { P(yetkili), P(yetkisiz) }));
        app.Kaydet("portfoy", new Kayit { ["fiyat"] = 3800000 }, yetkili);
        Assert.Equal((0, 1, 0), PortalAktarimSayfasi.IlanlariAc(app, "sahibinden", new[] { P(yetkili) }));
        var ilan = app.Listele("ilan_yayini", new Kosul { ["portfoy_id"] = yetkili })[0];
        Assert.Equal(3800000m, ilan.Ondalik("yayindaki_fiyat"));
        Assert.Equal("dogrulandi", ilan.Metin("eids_dogrulama"));
    }
}
