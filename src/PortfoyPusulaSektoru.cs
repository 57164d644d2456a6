/*
 * Plugs the real-estate office sector into the shared UI framework. The overridden properties
 * supply login-screen text and branding. Davranislar attaches per-table hooks, defaults, computed
 * fields, list filters, row colors, reports, documents, pages and demo data to the Davranis
 * builder. EkranSenaryolari yields screen scenarios picked from whatever the database currently
 * holds. Most hooks are thin lambdas that pass the record, its previous state and the application
 * on to Pp, PpKancalar and PpArayuz helpers, so this class mainly decides which helper runs for
 * which table and event. KalanGun is shared by the authority contract's computed field and its
 * row-color rule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>
/// Portföy Pusula — emlak ofislerinin portföy–talep eşleştirme, yetki
/// sözleşmesi, hizmet bedeli ve kira takibi uygulaması.
/// </summary>
public sealed class PortfoyPusulaSektoru : ArayuzSektoru
{
    public override string GirisBasligi => "Portföy, talep, eşleştirme, yetki ve komisyon tek ekranda.";

    public override string FirmaEtiketi => "Ofis";

    public override string FirmaOrnegi => "Örn. Nilüfer Pusula Gayrimenkul";

    public override string DemoFirmaAdi => "Nilüfer Pusula Gayrimenkul";

    /// <summary>
    /// Each GirisMaddeleri entry holds a key before the pipe and a caption after it.
    /// </summary>
    public override Marka Marka { get; } = new Marka
    {
        Ad = "PortföyPusula",
        AsciiAd = "PortfoyPusula",
        UrunKodu = "PP",
        Sektor = "Emlak Ofisleri",
        Slogan = "Portföy, talep, eşleştirme, yetki ve komisyon tek yerde",
        Renk = "#1d4e89",
        Ikon = "anahtar",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "hedef|Puanlı talep–portföy eşleştirme ve kişiye özel WhatsApp paylaşımı",
            "sertifika|Yazılı yetki sözleşmesi, EİDS takibi ve taşınmaz gösterme belgesi",
            "kalkan|Komisyon delil dosyası: gönderim, gösterim, teklif zaman çizelgesi",
            "hesap|Yasal tavan kontrollü hizmet bedeli ve danışman prim paylaşımı",
            "anahtar|Kira/aidat tahakkuku, gecikme hatırlatma ve TÜFE (TBK 344) artışı",
        },
    };

    // --- Davranışlar ---------------------------------------------------

    public override void Davranislar(Davranis d)
    {
        // Sanal alanlar.
        d.Sanal("danisman", "aktif_portfoy", (k, app) =>
            app.Db.DegerTam("SELECT COUNT(*) FROM `portfoy` WHERE `sorumlu_danisman_id` = ? AND `durum` IN ('aktif','opsiyonlu')", k.Id));
        // Unlike aktif_portfoy, which counts only portfolios in the 'aktif' and 'opsiyonlu'
        // states, this counts every customer assigned to the consultant, whatever the customer's
        // state.
        d.Sanal("danisman", "musteri_sayisi", (k, app) =>
            app.Db.DegerTam("SELECT COUNT(*) FROM `musteri` WHERE `sorumlu_danisman_id` = ?", k.Id));

        // Danışman.
        d.KaydetOnce("danisman", (k, eski, app, kalemler) => PpKancalar.DanismanOnce(k, eski));
        // The before-save hook sees only the new and old record, but the after-save hook also gets
        // the application, so any database work for a consultant save happens after the write.
        d.KaydetSonra("danisman", (k, eski, app, kalemler) => PpKancalar.DanismanSonra(k, eski, app));
        d.DetayEk("danisman", (k, app) => PpArayuz.DanismanDetay(app, k));
        // Returning null leaves the default row color; only consultants marked "ayrildi" are
        // greyed.
        d.SatirRengi("danisman", (k, app) => k.Metin("durum") == "ayrildi" ? "gri" : null);

        // Müşteri.
        d.Sanal("musteri", "telefon_goster", (k, app) => Pp.MusteriAcik(app, k) ? Tr.TelefonBicim(k.Metin("telefon")) : Pp.TelMaske(k["telefon"]));
        d.Sanal("musteri", "iletisim_notu", (k, app) =>
            $"Bu kişi {Pp.DanismanAdi(app, k["sorumlu_danisman_id"])} danışmanının sorumluluğunda; e-posta, kimlik, adres ve IBAN gizlidir.");
        // A new customer is assigned to whatever Pp.BenimDanisman returns. Portfolios, requests,
        // contracts, showings, activities and offers use the same default.
        d.Varsayilan("musteri", "sorumlu_danisman_id", app => Pp.BenimDanisman(app));
        // An empty string marks an accessible record and "maskeli" a restricted one. The portfolio
        // and showing tables use the same convention.
        d.Sanal("musteri", "pp_erisim", (k, app) => Pp.MusteriAcik(app, k) ? "" : "maskeli");
        d.KaydetOnce("musteri", (k, eski, app, kalemler) => PpKancalar.MusteriOnce(k, eski, app));
        // The Pp cache is reset after every customer save. Portfolio and request deletes trigger
        // the same reset.
        d.KaydetSonra("musteri", (k, eski, app, kalemler) => Pp.OnbellekSifirla());
        d.FormOnce("musteri", (k, app, id) => PpKancalar.MusteriFormOnce(k, app, id));
        // The list query gets its extra condition from Pp.DisaKosul, keyed by table name.
        d.ListeKosul("musteri", app => Pp.DisaKosul(app, "musteri"));
        d.DetayEk("musteri", (k, app) => PpArayuz.MusteriDetay(app, k));
        d.SatirRengi("musteri", (k, app) => k.Metin("durum") switch
        {
            "kara_liste" => "kirmizi",
            "pasif" => "gri",
            _ => null,
        });

        // Portföy.
        d.Varsayilan("portfoy", "il", app => app.SektorAyar("varsayilan_il", "Bursa"));
        // The note combines the Pp.KonumOzet summary with the responsible consultant's name from
        // Pp.DanismanAdi.
        d.Sanal("portfoy", "adres_notu", (k, app) =>
            "Mahalle düzeyinde gösteriliyor (" + Pp.KonumOzet(k) + "). Açık adres, ada/parsel ve harita bilgisi portföy sorumlusundadır: " + Pp.DanismanAdi(app, k["sorumlu_danisman_id"]) + ".");
        d.Varsayilan("portfoy", "sorumlu_danisman_id", app => Pp.BenimDanisman(app));
        d.Varsayilan("portfoy", "portfoyu_getiren_id", app => Pp.BenimDanisman(app));
        d.Sanal("portfoy", "konum_ozet", (k, app) => Pp.KonumOzet(k));
        // Only 'aktif', 'opsiyonlu' and 'taslak' portfolios with a registration date get a value,
        // and other states yield null. Example: registered 12 days ago gives 12. A registration
        // date in the future gives a negative difference, which Math.Max raises to 0.
        d.Sanal("portfoy", "portfoyde_gun", (k, app) => { var durum = k.Metin("durum"); return (durum == "aktif" || durum == "opsiyonlu" || durum == "taslak") && Pp.Dolu(k["kayit_tarihi"]) ? Math.Max(0, Tr.GunFarki(k["kayit_tarihi"], Tr.Bugun())) : null; });
        d.Sanal("portfoy", "uygun_talep", (k, app) =>
        {
            var durum = k.Metin("durum");
            // The full list of matching requests is built only to take its count. Closed or draft
            // portfolios return null and skip that work.
            return durum == "aktif" || durum == "opsiyonlu" ? Pp.PortfoyIcinTalepler(app, k).Count : null;
        });
        d.Sanal("portfoy", "pp_erisim", (k, app) => Pp.PortfoyAcik(app, k) ? "" : "maskeli");
        d.KaydetOnce("portfoy", (k, eski, app, kalemler) => PpKancalar.PortfoyOnce(k, eski, app));
        d.KaydetSonra("portfoy", (k, eski, app, kalemler) => PpKancalar.PortfoySonra(k, eski, app));
        d.FormOnce("portfoy", (k, app, id) => PpKancalar.PortfoyFormOnce(k, app, id));
        d.SilOnce("portfoy", (k, app) => PpKancalar.PortfoySilOnce(k, app));
        d.SilSonra("portfoy", (k, app) => Pp.OnbellekSifirla());
        d.ListeKosul("portfoy", app => Pp.DisaKosul(app, "portfoy"));
        d.DetayEk("portfoy", (k, app) => PpArayuz.PortfoyDetay(app, k));
        // Action slots 0 and 1 are both offered only while the portfolio is 'aktif' or
        // 'opsiyonlu'.
        d.IslemKosulu("portfoy", 0, (k, app) => k.Metin("durum") is "aktif" or "opsiyonlu");
        d.IslemKosulu("portfoy", 1, (k, app) => k.Metin("durum") is "aktif" or "opsiyonlu");
        d.SatirRengi("portfoy", (k, app) =>
        {
            var durum = k.Metin("durum");
            // Sold, rented and passive portfolios are greyed before the authority check runs, so
            // they are never highlighted yellow.
            if (durum == "satildi" || durum == "kiralandi" || durum == "pasif")
            {
                return "gri";
            }

            // Only an 'aktif' portfolio with yetki_durumu "yetkisiz" is yellow; an 'opsiyonlu' one
            // without authority keeps the default color.
            return k.Metin("durum") == "aktif" && k.Metin("yetki_durumu") == "yetkisiz" ? "sari" : null;
        });

        // Yetki sözleşmesi.
        d.Varsayilan("yetki_sozlesmesi", "danisman_id", app => Pp.BenimDanisman(app));
        // The value is null unless the contract is 'imzali' and has an end date.
        d.Sanal("yetki_sozlesmesi", "kalan_gun", (k, app) => KalanGun(k));
        d.KaydetOnce("yetki_sozlesmesi", (k, eski, app, kalemler) => PpKancalar.YetkiOnce(k, eski, app));
        d.KaydetSonra("yetki_sozlesmesi", (k, eski, app, kalemler) => PpKancalar.YetkiSonra(k, eski, app));
        // After a contract is deleted, the authority state of its portfolio is recomputed through
        // Pp.PortfoyYetkiYenile using the deleted record's portfoy_id.
        d.SilSonra("yetki_sozlesmesi", (k, app) => Pp.PortfoyYetkiYenile(app, k.Tam("portfoy_id")));
        d.SatirRengi("yetki_sozlesmesi", (k, app) =>
        {
            // The computed kalan_gun is used when the row already carries it, otherwise it is
            // recalculated here with the same rule.
            var kalan = k.Var("kalan_gun") ? k.Tam("kalan_gun") : KalanGun(k);
            // The relational pattern fails on null, so unsigned or undated contracts are never
            // yellow. Negative values also match. Example: 20 days left gives 20 and yellow, and a
            // signed contract already 5 days past its end gives -5 and yellow as well.
            if (k.Metin("durum") == "imzali" && kalan is <= 30)
            {
                return "sari";
            }

            return k.Metin("durum") == "suresi_doldu" ? "kirmizi" : null;
        });

        // İlan yayını.
        d.KaydetOnce("ilan_yayini", (k, eski, app, kalemler) => PpKancalar.IlanOnce(k, eski, app));
        // A published listing still waiting on "bekliyor" verification is red. Every unpublished
        // listing is grey.
        d.SatirRengi("ilan_yayini", (k, app) =>
            k.Metin("durum") == "yayinda" && k.Metin("eids_dogrulama") == "bekliyor" ? "kirmizi" :
            k.Metin("durum") != "yayinda" ? "gri" : null);

        // Talep.
        d.Varsayilan("talep", "il", app => app.SektorAyar("varsayilan_il", "Bursa"));
        d.Varsayilan("talep", "sorumlu_danisman_id", app => Pp.BenimDanisman(app));
        // Only 'aktif' requests compute the count of matching portfolios. Other states show null.
        d.Sanal("talep", "uygun_portfoy", (k, app) => k.Metin("durum") == "aktif" ? Pp.TalepIcinPortfoyler(app, k).Count : null);
        d.KaydetOnce("talep", (k, eski, app, kalemler) => PpKancalar.TalepOnce(k, eski, app));
        d.KaydetSonra("talep", (k, eski, app, kalemler) => PpKancalar.TalepSonra(k, eski, app));
        d.FormOnce("talep", (k, app, id) => PpKancalar.TalepFormOnce(k, app, id));
        d.SilOnce("talep", (k, app) => PpKancalar.TalepSilOnce(k, app));
        d.SilSonra("talep", (k, app) => Pp.OnbellekSifirla());
        d.ListeKosul("talep", app => Pp.DisaKosul(app, "talep"));
        d.DetayEk("talep", (k, app) => PpArayuz.TalepDetay(app, k));
        d.IslemKosulu("talep", 0, (k, app) => k.Metin("durum") == "aktif");
        // Dates are compared as ordinal strings, which orders them correctly only when
        // takip_tarihi uses the same sortable text format as Tr.Bugun(). An active request whose
        // follow-up date has passed turns yellow.
        d.SatirRengi("talep", (k, app) =>
            k.Metin("durum") == "aktif" && Pp.Dolu(k["takip_tarihi"]) && string.CompareOrdinal(k.Metin("takip_tarihi"), Tr.Bugun()) < 0 ? "sari" :
            k.Metin("durum") is "sonuclandi" or "iptal" ? "gri" : null);

        // Eşleşme.
        d.KaydetOnce("eslesme", (k, eski, app, kalemler) => PpKancalar.EslesmeOnce(k, eski, app));
        // New matches are yellow so they stand out until handled, and "ilgilenmedi" or "kapandi"
        // ones are grey.
        d.SatirRengi("eslesme", (k, app) => k.Metin("durum") == "yeni" ? "sari" :
            k.Metin("durum") is "ilgilenmedi" or "kapandi" ? "gri" : null);

        // Yer gösterme belgesi.
        d.Varsayilan("yer_gosterme", "danisman_id", app => Pp.BenimDanisman(app));
        d.Sanal("yer_gosterme", "pp_erisim", (k, app) => Pp.GostermeAcik(app, k) ? "" : "maskeli");
        // This is the only hook here besides IslemOnce that passes the child line items on, so the
        // showing's portfolio lines are available before saving.
        d.KaydetOnce("yer_gosterme", (k, eski, app, kalemler) => PpKancalar.GostermeOnce(k, eski, app, kalemler));
        d.KaydetSonra("yer_gosterme", (k, eski, app, kalemler) => Pp.GostermeSonrasi(app, k, eski));
        d.SilOnce("yer_gosterme", (k, app) => PpKancalar.GostermeSilOnce(k, app));
        d.SilSonra("yer_gosterme", (k, app) => PpKancalar.GostermeSilSonra(k, app));
        d.DetayEk("yer_gosterme", (k, app) => PpArayuz.GostermeDetay(app, k));
        // Yellow means the customer declaration is not approved and no signature is stored. Either
        // one alone clears the highlight.
        d.SatirRengi("yer_gosterme", (k, app) => k.Tam("musteri_beyani_onay") == 0 && Cevir.Bos(k["imza"]) ? "sari" : null);

        // Aktivite.
        d.Varsayilan("aktivite", "danisman_id", app => Pp.BenimDanisman(app));
        d.KaydetOnce("aktivite", (k, eski, app, kalemler) => PpKancalar.AktiviteOnce(k));
        d.KaydetSonra("aktivite", (k, eski, app, kalemler) => PpKancalar.AktiviteSonra(k, eski, app));
        // A planned activity whose start time, compared as text, is earlier than Tr.Simdi() is
        // flagged as overdue.
        d.SatirRengi("aktivite", (k, app) => k.Metin("durum") == "planlandi" && string.CompareOrdinal(k.Metin("baslangic"), Tr.Simdi()) < 0 ? "sari" :
            k.Metin("durum") is "tamamlandi" or "iptal" ? "gri" : null);

        // Teklif.
        d.Varsayilan("teklif", "danisman_id", app => Pp.BenimDanisman(app));
        d.KaydetOnce("teklif", (k, eski, app, kalemler) => PpKancalar.TeklifOnce(k, eski, app));
        d.KaydetSonra("teklif", (k, eski, app, kalemler) => PpKancalar.TeklifSonra(k, eski, app));
        // Action slot 0 is offered for an accepted offer only while no transaction references it.
        // Once a transaction with this teklif_id exists, the action disappears.
        d.IslemKosulu("teklif", 0, (k, app) => k.Metin("durum") == "kabul" && app.Db.DegerTam("SELECT COUNT(*) FROM `islem` WHERE `teklif_id` = ?", k.Id) == 0);
        d.SatirRengi("teklif", (k, app) => k.Metin("durum") == "kabul" ? "yesil" :
            k.Metin("durum") is "red" or "suresi_doldu" ? "gri" : null);

        // İşlem (kapanış).
        d.Varsayilan("islem", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.KaydetOnce("islem", (k, eski, app, kalemler) => PpKancalar.IslemOnce(k, eski, app, kalemler));
        d.KaydetSonra("islem", (k, eski, app, kalemler) => Pp.IslemSonrasi(app, k, eski));
        d.SilOnce("islem", (k, app) => PpKancalar.IslemSilOnce(k));
        // Transactions and payments pass an extra "muhasebe" argument to Pp.DisaKosul, unlike the
        // other filtered tables.
        d.ListeKosul("islem", app => Pp.DisaKosul(app, "islem", "muhasebe"));
        d.DetayEk("islem", (k, app) => PpArayuz.IslemDetay(app, k));
        // Slot 1 appears for a rental transaction until a rental contract exists with the same
        // portfolio and with the transaction's alici_id as kiraci_id.
        d.IslemKosulu("islem", 1, (k, app) => k.Metin("islem_turu") == "kiralama" && app.Db.DegerTam("SELECT COUNT(*) FROM `kira_sozlesmesi` WHERE `portfoy_id` = ? AND `kiraci_id` = ?", k.Tam("portfoy_id"), k.Tam("alici_id")) == 0);
        // The 0.009 threshold ignores sub-cent remainders. Example: a completed deal with 0.005
        // left stays uncolored, while one with 150 left turns yellow.
        d.SatirRengi("islem", (k, app) => k.Metin("durum") == "iptal" ? "gri" :
            k.Ondalik("kalan_alacak") > 0.009m && k.Metin("durum") == "tamamlandi" ? "sari" : null);

        // Tahsilat.
        d.KaydetOnce("tahsilat", (k, eski, app, kalemler) => PpKancalar.TahsilatOnce(k, eski, app));
        // Payment hooks run both after save and after delete, so payment changes in either
        // direction reach PpKancalar.
        d.KaydetSonra("tahsilat", (k, eski, app, kalemler) => PpKancalar.TahsilatSonra(k, eski, app));
        d.SilSonra("tahsilat", (k, app) => PpKancalar.TahsilatSilSonra(k, app));
        d.ListeKosul("tahsilat", app => Pp.DisaKosul(app, "tahsilat", "muhasebe"));

        // Kira sözleşmesi.
        d.Sanal("kira_sozlesmesi", "kalan_borc", (k, app) => Pp.Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(COALESCE(`toplam`,0) - COALESCE(`odenen`,0)),0) FROM `kira_tahakkuk` WHERE `kira_sozlesmesi_id` = ?", k.Id), 2));
        // KiraOnce receives only the record and the application, not the previous state.
        d.KaydetOnce("kira_sozlesmesi", (k, eski, app, kalemler) => PpKancalar.KiraOnce(k, app));
        d.KaydetSonra("kira_sozlesmesi", (k, eski, app, kalemler) => PpKancalar.KiraSonra(k, eski, app));
        d.DetayEk("kira_sozlesmesi", (k, app) => PpArayuz.KiraDetay(app, k));
        // kalan_borc is the rounded sum of toplam minus odenen over the contract's accruals.
        // Example: 15000 accrued and 12000 paid leaves 3000, so an active contract turns yellow.
        d.SatirRengi("kira_sozlesmesi", (k, app) => k.Metin("durum") != "aktif" ? "gri" :
            k.Ondalik("kalan_borc") > 0.009m ? "sari" : null);

        // Kira tahakkuku.
        d.Sanal("kira_tahakkuk", "gecikme_gun", (k, app) => k.Ondalik("kalan") > 0.009m && Pp.Dolu(k["vade_tarihi"]) && string.CompareOrdinal(k.Metin("vade_tarihi"), Tr.Bugun()) < 0 ? Tr.GunFarki(k["vade_tarihi"], Tr.Bugun()) : 0);
        // The amount to transfer is the paid sum minus the management fee, floored at zero and
        // rounded to two places. Example: 10000 paid with a 1000 fee gives 9000, and 500 paid with
        // a 1000 fee gives 0.
        d.Sanal("kira_tahakkuk", "aktarilacak", (k, app) => Pp.Yuvarla(Math.Max(0m, k.Ondalik("odenen") - k.Ondalik("yonetim_bedeli")), 2));
        d.KaydetOnce("kira_tahakkuk", (k, eski, app, kalemler) => PpKancalar.TahakkukOnce(k, eski, app));
        d.SilOnce("kira_tahakkuk", (k, app) => PpKancalar.TahakkukSilOnce(k));
        // The color follows the stored accrual state only; gecikme_gun is not consulted here.
        d.SatirRengi("kira_tahakkuk", (k, app) => k.Metin("durum") switch
        {
            "gecikti" => "kirmizi",
            "odendi" => "gri",
            "kismi" => "sari",
            _ => null,
        });

        // Pano özel parçaları.
        d.PanoOzel(6, PpArayuz.PanoAjanda);
        d.PanoOzel(7, PpArayuz.PanoDikkat);
        d.PanoOzel(9, PpArayuz.PanoLider);

        // Raporlar.
        d.Rapor("danisman-performans", PpRaporlar.Danisman);
        d.Rapor("talep-havuzu", PpRaporlar.TalepHavuzu);
        d.Rapor("kaynak-donusum", PpRaporlar.Kaynak);
        d.Rapor("m2-endeksi", PpRaporlar.M2Endeksi);
        d.Rapor("yetki-takip", PpRaporlar.Yetki);
        d.Rapor("kira-tahsilat", PpRaporlar.KiraTahsilat);

        // Belgeler.
        d.BelgeKosulu("gosterme-belgesi", (k, app) => k.Metin("ad_soyad").Trim().Length > 0 && k.Metin("telefon").Trim().Length > 0 && app.Kalemler("yer_gosterme", k.Id).Count > 0);
        // The deposit document is offered only when kapora_tutari is positive. The showing
        // document above also needs a name, a phone and at least one yer_gosterme line.
        d.BelgeKosulu("kapora-belgesi", (k, app) => k.Ondalik("kapora_tutari") > 0);
        // Writers are registered for eight documents, and only the showing and deposit documents
        // carry availability conditions.
        d.BelgeYaz("yetki-sozlesmesi", PpBelgeler.YetkiSozlesmesi);
        d.BelgeYaz("gosterme-belgesi", PpBelgeler.GostermeBelgesi);
        d.BelgeYaz("kapanis-dokumu", PpBelgeler.KapanisDokumu);
        d.BelgeYaz("kapora-belgesi", PpBelgeler.KaporaBelgesi);
        d.BelgeYaz("tahsilat-makbuzu", PpBelgeler.TahsilatMakbuzu);
        d.BelgeYaz("mal-sahibi-raporu", PpBelgeler.MalSahibiRaporu);
        d.BelgeYaz("kira-artis", PpBelgeler.KiraArtis);
        d.BelgeYaz("kvkk-formu", PpBelgeler.KvkkFormu);

        // Özel sayfalar.
        d.Sayfa("hizli-kayit", HizliKayitSayfasi.Ciz);
        d.Sayfa("eslestirme", EslestirmeSayfasi.Ciz);
        d.Sayfa("kapanis", KapanisSayfasi.Ciz);
        d.Sayfa("delil", DelilSayfasi.Ciz);
        d.Sayfa("kira-donem", KiraDonemSayfasi.Ciz);
        d.Sayfa("portal-aktarim", PortalAktarimSayfasi.Ciz);

        // Demo veri.
        d.Demo(PpDemo.Yukle);
        // The test registrations receive the same builder as the behaviors above.
        PpTestler.Kaydet(d);
    }

    /// <summary>Yetki sözleşmesinin kalan günü — bitiş ile bugün arasındaki fark.</summary>
    private static long? KalanGun(Kayit k) => k.Metin("durum") != "imzali" || !Pp.Dolu(k["bitis"]) ? null : Tr.GunFarki(Tr.Bugun(), k["bitis"]);

    // --- Ekran senaryoları ---------------------------------------------

    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Eşleşmesi en çok olan aktif talep — eşleştirme ekranı bu kişiyle açılır.
        var talepId = app.Db.DegerTam("SELECT `talep_id` FROM `eslesme` WHERE `talep_id` IN (SELECT `id` FROM `talep` WHERE `durum` = 'aktif') GROUP BY `talep_id` ORDER BY COUNT(*) DESC LIMIT 1");
        // A zero id is treated as having no active request with matches, and the scenario is then
        // skipped.
        if (talepId != 0)
        {
            yield return new EkranSenaryosu("sayfa-eslestirme-talep", "s:eslestirme", new { mod = "talep", talep = talepId });
        }

        // Eşleşmesi en çok olan aktif portföy.
        var portfoyId = app.Db.DegerTam("SELECT e.`portfoy_id` FROM `eslesme` e JOIN `portfoy` p ON p.`id` = e.`portfoy_id` WHERE p.`durum` = 'aktif' GROUP BY e.`portfoy_id` ORDER BY COUNT(*) DESC LIMIT 1");
        // The portfolio is loaded only for a non-zero id, and the scenario is skipped if the
        // lookup returns null.
        var portfoy = portfoyId != 0 ? app.Bul("portfoy", portfoyId) : null;
        if (portfoy is not null)
        {
            yield return new EkranSenaryosu("sayfa-eslestirme-portfoy", "s:eslestirme", new { mod = "portfoy", portfoy = portfoy.Id });
        }

        // Gösterilmiş ve işlemi olan bir mülk — delil dosyası dolu açılsın.
        var ikili = app.Db.Satir(
            "SELECT y.`musteri_id`, k.`portfoy_id` FROM `yer_gosterme` y " +
            "JOIN `yer_gosterme_kalem` k ON k.`yer_gosterme_id` = y.`id` " +
            "JOIN `islem` i ON i.`portfoy_id` = k.`portfoy_id` AND i.`alici_id` = y.`musteri_id` ORDER BY y.`id` LIMIT 1");
        // The first pairing by showing id in which the shown customer also appears as buyer in a
        // transaction on the same portfolio, so the evidence page opens with data.
        if (ikili is not null)
        {
            yield return new EkranSenaryosu("sayfa-delil-dosyasi", "s:delil", new { portfoy = ikili.Tam("portfoy_id"), musteri = ikili.Tam("musteri_id") });
        }

        // Aktivitesi olan aktif talebin müşterisi; yoksa telefonu olan ilk müşteri.
        var kisiId = app.Db.DegerTam("SELECT `musteri_id` FROM `talep` WHERE `durum` = 'aktif' AND `musteri_id` IN (SELECT `musteri_id` FROM `aktivite`) ORDER BY `id` LIMIT 1");
        // Falls back to the customer with the lowest id whose telefon is not null.
        var kisi = kisiId != 0 ? app.Bul("musteri", kisiId) : app.Listele("musteri", new Kosul { ["telefon !="] = null }, "id ASC", 1).FirstOrDefault();
        if (kisi is not null)
        {
            // The customer's stored phone is passed as the tel parameter of the quick-entry page.
            yield return new EkranSenaryosu("sayfa-hizli-kayit-kisi", "s:hizli-kayit", new { tel = kisi.Metin("telefon") });
        }

        // Yielded unconditionally, with a fixed phone value instead of one read from the data.
        yield return new EkranSenaryosu("sayfa-hizli-kayit-yeni", "s:hizli-kayit", new { tel = "05449998877" });

        // Takes the most recent accepted offer by descending id.
        var teklif = app.Listele("teklif", new Kosul { ["durum"] = "kabul" }, "id DESC", 1).FirstOrDefault();
        if (teklif is not null)
        {
            yield return new EkranSenaryosu("sayfa-kapanis-teklif", "s:kapanis", new { v = "teklif", id = teklif.Id });
        }

        // The last two scenarios are always yielded with fixed parameters and do not depend on any
        // data.
        yield return new EkranSenaryosu("sayfa-portal-aktarim-sahibinden", "s:portal-aktarim", new { kanal = "sahibinden" });
        yield return new EkranSenaryosu("rapor-m2-endeksi-kiralik", "r:m2-endeksi", new { islem = "kiralik" });
    }
}
