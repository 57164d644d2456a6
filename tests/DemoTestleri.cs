/*
 * Checks the shared demo office's settings, record counts and numbering, and the daily maintenance
 * run on a fresh office. The maintenance test prepares its state with direct SQL. A signed
 * contract that is its listing's only one gets yesterday as its end date. Rent accruals with money
 * outstanding get a due date three days ago. A new listing's contract is saved to start tomorrow,
 * then moved to today. After GunlukBakim it checks the contract expired, that listing lost
 * authorisation, no pending accruals remain, and the advance listing became authorised.
 */
using CY.Veri;

namespace PortfoyPusula.Tests;

public class DemoTestleri
{
    [Fact]
    public void DemoOfisiYuklenir()
    {
        var app = Ortam.Ortak;
        Assert.Equal("Nilüfer Pusula Gayrimenkul", app.Ayar("firma_adi"));
        // These are exact counts of the demo data, so changing the demo loader changes them.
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
        // A listing whose only signed contract is the one that expires.
        var yetki = app.Db.Satir("SELECT * FROM `yetki_sozlesmesi` WHERE `durum` = 'imzali' AND `portfoy_id` IN " +
            "(SELECT `portfoy_id` FROM `yetki_sozlesmesi` WHERE `durum` = 'imzali' GROUP BY `portfoy_id` HAVING COUNT(*) = 1) ORDER BY `id` LIMIT 1")!;
        var portfoyId = yetki.Tam("portfoy_id");
        app.Db.Sorgu("UPDATE `yetki_sozlesmesi` SET `bitis` = ? WHERE `id` = ?", Tr.TarihEkle(Tr.Bugun(), -1), yetki.Id);
        // Only rows with kalan > 0 are made overdue and reset to 'bekliyor'.
        app.Db.Sorgu("UPDATE `kira_tahakkuk` SET `vade_tarihi` = ?, `durum` = 'bekliyor' WHERE `kalan` > 0", Tr.TarihEkle(Tr.Bugun(), -3));
        // A contract signed in advance leaves its listing unauthorised until its start date comes.
        var ileri = app.Portfoy(app.Kisi("Sınama İleri Sahibi", "05429990601"));
        var ileriYetki = app.Yetki(ileri);
        app.Kaydet("yetki_sozlesmesi", new Kayit { ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), 1) }, ileriYetki);
        // A contract starting tomorrow leaves the listing 'yetkisiz' right after saving.
        Assert.Equal("yetkisiz", app.Db.DegerMetin("SELECT `yetki_durumu` FROM `portfoy` WHERE `id` = ?", ileri));
        // The start date is moved with raw SQL rather than a save, so the listing's later change
        // to 'tek_yetki' has to come from the maintenance run.
        app.Db.Sorgu("UPDATE `yetki_sozlesmesi` SET `baslangic` = ? WHERE `id` = ?", Tr.Bugun(), ileriYetki);

        Pp.GunlukBakim(app, true);

        Assert.Equal("suresi_doldu", app.Db.DegerMetin("SELECT `durum` FROM `yetki_sozlesmesi` WHERE `id` = ?", yetki.Id));
        Assert.Equal("yetkisiz", app.Db.DegerMetin("SELECT `yetki_durumu` FROM `portfoy` WHERE `id` = ?", portfoyId));
        // The 0.009 floor treats sub-cent remainders as settled when counting pending accruals.
        Assert.Equal(0, app.Say("kira_tahakkuk", new Kosul { ["kalan >"] = 0.009m, ["durum"] = "bekliyor" }));
        Assert.Equal("tek_yetki", app.Db.DegerMetin("SELECT `yetki_durumu` FROM `portfoy` WHERE `id` = ?", ileri));
    }
}
