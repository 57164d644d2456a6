/*
 * Signs a consultant into a fresh demo and checks that another consultant's contact comes back
 * masked, with an asterisk in the shown phone and saving refused. The consultant's own contact
 * stays unmasked. It then applies the registered list condition for musteri and checks that only
 * the consultant's own contacts remain. It also checks that the islem condition is null for the
 * accounting user.
 */
using CY.Veri;

namespace PortfoyPusula.Tests;

public class ErisimTestleri
{
    [Fact]
    public void DanismanBaskasininKisisiniMaskeliGorurDuzenleyemez()
    {
        var app = Ortam.Demo().Kullanici("danisman@demo.local");
        var benim = Pp.BenimDanisman(app);
        Assert.NotNull(benim);
        var baskasi = app.Id("SELECT `id` FROM `musteri` WHERE `sorumlu_danisman_id` <> ? LIMIT 1", benim);
        var kendi = app.Id("SELECT `id` FROM `musteri` WHERE `sorumlu_danisman_id` = ? LIMIT 1", benim);

        var m = app.Bul("musteri", baskasi)!;
        Assert.Equal("maskeli", m.Metin("pp_erisim"));
        Assert.Contains("*", m.Metin("telefon_goster"));
        Assert.Equal("", app.Bul("musteri", kendi)!.Metin("pp_erisim"));
        var hata = Assert.Throws<Hata>(() => app.Kaydet("musteri", new Kayit { ["ad_soyad"] = "Değişti" }, baskasi));
        Assert.Contains("başka bir danışman", hata.Message);

        // The list goes through the condition the sector registered for it.
        var kosul = app.Davranis.ListeKosullari["musteri"](app);
        var liste = app.Listele("musteri", kosul!);
        Assert.NotEmpty(liste);
        Assert.All(liste, k => Assert.Equal(benim, k.Tam("sorumlu_danisman_id")));
        // Strictly fewer than all contacts shows the condition actually filters.
        Assert.True(liste.Count < app.Say("musteri", new Kosul()));
        // Accounting is exempt from the closing restriction the sector registers for it.
        Assert.Null(app.Davranis.ListeKosullari["islem"](app.Kullanici("muhasebe@demo.local")));
    }
}
