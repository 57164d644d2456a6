/*
 * Renders documents to PDF and reads their text back through Ortam.PdfMetni to check what they
 * print. The first test walks each entity's registered documents, picks a record the document
 * accepts, and checks the firm name and the record's key field appear. It then checks that the set
 * of printed codes equals the set of registered printers. The other tests check that a consultant
 * sees another consultant's owner ID starred, that the selection hides the address, and that the
 * evidence file names the customer.
 */
using CY.Arayuz;
using CY.Veri;

namespace PortfoyPusula.Tests;

public class BelgeTestleri
{
    /// <summary>Every document the sector registers prints from demo data, as Gezgin.Yazdir builds it.</summary>
    [Fact]
    public void KayitliBelgelerPdfOlarakCikar()
    {
        var app = Ortam.Ortak;
        var kodlar = new List<string>();
        foreach (var v in app.Sema.Varliklar)
            foreach (var belge in v.Belgeler)
            {
                // Ordering by "id DESC" means the newest record for which BelgeAcik returns true
                // is used; when none qualifies, the next assert fails with the document code
                // instead of a null dereference.
                var kayit = app.Listele(v.Ad, new Kosul(), "id DESC")
                    .FirstOrDefault(k => app.Davranis.BelgeAcik(belge.Kod, k, app));
                Assert.True(kayit is not null, belge.Kod + " için uygun kayıt yok");
                var metin = Ortam.PdfMetni(BelgeServisi.Olustur(app, v.Ad, kayit!.Id, belge.Kod)!);
                // The failure message carries at most the first 300 characters of the extracted
                // text; Math.Min keeps the range slice from throwing on shorter text.
                Assert.True(metin.Contains("Nilüfer Pusula Gayrimenkul"), belge.Kod + ": " + metin[..Math.Min(300, metin.Length)]);
                // Customers are identified by name, every other entity by its numbering field,
                // which is asserted non-null here.
                var anahtar = kayit.Metin(v.Ad == "musteri" ? "ad_soyad" : v.NumaraAlani!);
                Assert.True(metin.Contains(anahtar), belge.Kod + " yazmadı: " + anahtar);
                kodlar.Add(belge.Kod);
            }
        // Sorted sequences are compared, so each registered printer must be reached exactly once
        // through some entity's document list; a duplicate or unlisted code makes them differ.
        Assert.Equal(app.Davranis.BelgeYazicilari.Keys.Order(), kodlar.Order());
    }

    [Fact]
    public void DanismanBaskasininMalSahibiniYildizliBasar()
    {
        var app = Ortam.Demo().Kullanici("danisman@demo.local");
        var benim = Pp.BenimDanisman(app);
        // The join picks a contract whose owner is assigned to a consultant other than the
        // signed-in one.
        var yetki = app.Id("SELECT y.`id` FROM `yetki_sozlesmesi` y JOIN `musteri` m ON m.`id` = y.`mal_sahibi_id` WHERE m.`sorumlu_danisman_id` <> ? LIMIT 1", benim);
        var metin = Ortam.PdfMetni(BelgeServisi.Olustur(app, "yetki_sozlesmesi", yetki, "yetki-sozlesmesi")!);
        Assert.Contains("TCKN/VKN: ***", metin);
    }

    [Fact]
    public void SeckiVeDelilDosyasiAdresiGizler()
    {
        var app = Ortam.Ortak;
        // Takes the active request with the lowest id; indexing [0] throws if none exists.
        var talep = app.Listele("talep", new Kosul { ["durum"] = "aktif" }, "id ASC", 1)[0];
        var portfoyler = Pp.TalepIcinPortfoyler(app, talep).Select(x => x.Portfoy).ToList();
        Assert.NotEmpty(portfoyler);
        var secki = Ortam.PdfMetni(EslestirmeSayfasi.Secki(app, talep, app.Bul("musteri", talep.Tam("musteri_id")), portfoyler));
        Assert.Contains(portfoyler[0].Metin("portfoy_no"), secki);
        Assert.Contains(Tr.ParaBicim(portfoyler[0]["fiyat"]), secki);
        // The listing number and formatted price must appear while its address must not.
        Assert.DoesNotContain(portfoyler[0].Metin("adres"), secki);

        // Any showing line joined to its header gives a customer and a listing shown together, the
        // pair the evidence document is built for.
        var ikili = app.Db.Satir("SELECT y.`musteri_id`, k.`portfoy_id` FROM `yer_gosterme` y JOIN `yer_gosterme_kalem` k ON k.`yer_gosterme_id` = y.`id` LIMIT 1")!;
        var portfoy = app.Bul("portfoy", ikili.Tam("portfoy_id"))!;
        var musteri = app.Bul("musteri", ikili.Tam("musteri_id"))!;
        var delil = Ortam.PdfMetni(DelilSayfasi.Belge(app, portfoy, musteri));
        Assert.Contains("Komisyon delil dosyası", delil);
        Assert.Contains(musteri.Metin("ad_soyad"), delil);
        Assert.Contains("Değerlendirme", delil);
    }
}
