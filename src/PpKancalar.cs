/*
 * Hooks that a record-saving engine calls around saves, deletes and form opens for advisors,
 * persons, portfolios, authority contracts, listings, requests, matches, showings, activities,
 * offers, closings, collections, rental contracts and rent accruals. The before-save hooks take
 * the incoming record and the stored version (null on create), throw Hata to stop the save, fill
 * derived fields and hand the record back. The after-save and after-delete hooks take the same
 * pair and refresh related rows, the Pp cache and the person type list, and post notifications.
 * Showing deletion passes portfolio ids from GostermeSilOnce to GostermeSilSonra through the
 * Pp.GeciciYaz store under a key built from the record id, so the before-delete hook must run
 * first. Form-open hooks run the ownership check only for an existing id.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>
/// Kayıt kaydedilmeden önce/sonra, silinirken ve form açılırken çağrılan uygulama kancaları:
/// sahiplik denetimleri, otomatik alanlar, bildirimler ve ilgili kayıtların yenilenmesi.
/// </summary>
public static class PpKancalar
{
    private static readonly KaydetSecenek SessizDenetimsiz = new() { Sessiz = true, Denetim = false };

    /// <summary>
    /// PortfoyOnce copies each of these from the stored record, so values sent by the form are
    /// dropped; on create they all become null before some get defaults, and yetki_bitis,
    /// eids_yetki_bitis and onceki_fiyat stay null.
    /// </summary>
    private static readonly string[] PortfoySistemAlanlari =
        ["yetki_durumu", "yetki_bitis", "eids_dogrulandi", "eids_yetki_bitis", "gosterim_sayisi", "onceki_fiyat", "son_fiyat_guncelleme"];
    /// <summary>
    /// TalepSonra compares each of these as text between the stored and new request, and any
    /// difference triggers re-matching; adding a field here makes edits to it start matching too,
    /// and "durum" is included so re-activating a request also counts.
    /// </summary>
    private static readonly string[] TalepKriterleri =
        ["aranan_islem", "emlak_tipleri", "il", "ilceler", "mahalleler", "min_butce", "max_butce", "min_m2", "max_m2", "oda_sayilari", "max_bina_yasi", "esyali", "site_icinde", "zemin_kat_olmasin", "kredi_kullanacak", "durum"];

    /* ==================== danismanlar ==================== */

    /// <summary>
    /// Ayrılan danışman için kayıtları devralacak danışman seçilmelidir; ayrılış tarihi boşsa bugündür.
    /// </summary>
    public static Kayit DanismanOnce(Kayit d, Kayit? eski)
    {
        // The checks and the date default apply only to the departed status; any other status
        // passes through unchanged.
        if (d.Metin("durum") == "ayrildi")
        {
            if (Cevir.Bos(d["devralan_danisman_id"]))
                throw new Hata("Ayrılan danışmanın kayıtlarını devralacak danışmanı seçin.");
            // The self-handover check needs the stored id, so it is skipped when a record is
            // created already marked as departed.
            if (eski is not null && d.Tam("devralan_danisman_id") == eski.Id)
                throw new Hata("Danışman kayıtlarını kendisine devredemez.");
            // An existing departure date is kept as entered; only a blank one gets today.
            d["ayrilis_tarihi"] = Pp.Dolu(d["ayrilis_tarihi"]) ? d["ayrilis_tarihi"] : Tr.Bugun();
        }
        return d;
    }

    /// <summary>
    /// Runs after an advisor save: it resets the Pp cache on every save, then hands the departing
    /// advisor's records to the chosen successor.
    /// </summary>
    public static void DanismanSonra(Kayit d, Kayit? eski, Uygulama app)
    {
        Pp.OnbellekSifirla();
        // The handover runs only on the change into "ayrildi" for an existing record; re-saving an
        // already departed advisor or creating one as departed does not repeat it.
        if (eski is not null && eski.Metin("durum") != "ayrildi" && d.Metin("durum") == "ayrildi")
        {
            // The successor id has already been required and checked by DanismanOnce; the returned
            // Ozet text goes into the success notification.
            var sonuc = Pp.DanismanDevret(app, d, d.Tam("devralan_danisman_id"));
            Pp.Bildir(app, "basari", "Kayıt devri tamamlandı: " + sonuc.Ozet + ".");
        }
    }

    /* ==================== kisiler ==================== */

    /// <summary>Telefon anahtarları ve mükerrer telefon denetimi; KVKK onay tarihi ve sorumlu danışman otomatik.</summary>
    public static Kayit MusteriOnce(Kayit m, Kayit? eski, Uygulama app)
    {
        // The ownership check uses the stored version, so changing the responsible advisor in the
        // form cannot get around it; new persons skip it.
        if (eski is not null)
            Pp.SahiplikDenetle(app, Pp.MusteriAcik(app, eski), "Bu kişi başka bir danışmanın sorumluluğunda; kartı düzenleyemezsiniz.");

        // Both phone keys are recomputed on every save so they follow edited numbers rather than
        // stale stored keys.
        m["telefon_anahtar"] = Pp.TelAnahtar(m["telefon"]);
        m["telefon2_anahtar"] = Pp.TelAnahtar(m["telefon2"]);
        // When the second phone's key renders as the same text as the first, the second number and
        // its key are cleared, so the same number is neither kept twice nor checked twice below.
        if (m["telefon2_anahtar"] is not null && Cevir.Metin(m["telefon2_anahtar"]) == Cevir.Metin(m["telefon_anahtar"]))
        {
            m["telefon2"] = null;
            m["telefon2_anahtar"] = null;
        }
        // Each number is looked up with the stored id (null on create); the first owner found
        // throws, so the second number is not checked once the first fails.
        foreach (var alan in new[] { "telefon", "telefon2" })
        {
            var sahip = Pp.TelefonSahibi(app, m[alan], eski?.Id);
            if (sahip is not null)
                throw new Hata("Bu telefon numarası zaten kayıtlı: " + sahip.Metin("musteri_no") + " " + sahip.Metin("ad_soyad")
                    + " (sorumlu: " + Pp.DanismanAdi(app, sahip["sorumlu_danisman_id"]) + "). Yeni kart açmak yerine mevcut kişi kartını kullanın.");
        }

        // The consent date is set once; later saves keep it, and unticking consent does not clear
        // it.
        if (Pp.Dolu(m["kvkk_onay"]) && Cevir.Bos(m["kvkk_onay_tarihi"]))
            m["kvkk_onay_tarihi"] = Tr.Bugun();

        // danışman rolündeki kullanıcı kişi açınca sorumlu danışman kendisi olur
        if (Cevir.Bos(m["sorumlu_danisman_id"]) && Pp.Rol(app) == "danisman")
            m["sorumlu_danisman_id"] = Pp.BenimDanisman(app);
        return m;
    }

    /// <summary>
    /// Form-open hook for a person card: blocks editing when the ownership check fails.
    /// </summary>
    public static void MusteriFormOnce(Kayit m, Uygulama app, long? id)
    {
        // A null or non-positive id means a new form, so no ownership check runs.
        if (id is > 0)
            Pp.SahiplikDenetle(app, Pp.MusteriAcik(app, m), "Bu kişi başka bir danışmanın sorumluluğunda; kartı düzenleyemezsiniz. İletişim için sorumlu danışmana not bırakın.");
    }

    /* ==================== portfoyler ==================== */

    /// <summary>
    /// Sistem alanları formdan üzerine yazılamaz (gelseler bile hesaba katılmaz),
    /// fiyat değişince son_fiyat_guncelleme + onceki_fiyat otomatik; olası mükerrer portföy uyarısı.
    /// </summary>
    public static Kayit PortfoyOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        // Same pattern as for persons: ownership is judged on the stored version, and creating a
        // portfolio skips it.
        if (eski is not null)
            Pp.SahiplikDenetle(app, Pp.PortfoyAcik(app, eski), "Bu portföy başka bir danışmanın sorumluluğunda; yalnızca görüntüleyebilirsiniz.");

        foreach (var alan in PortfoySistemAlanlari)
            p[alan] = eski?[alan];

        // A new portfolio always starts unauthorised, unverified, with zero views and today as its
        // price date.
        if (eski is null)
        {
            p["yetki_durumu"] = "yetkisiz";
            p["eids_dogrulandi"] = 0;
            p["gosterim_sayisi"] = 0;
            p["son_fiyat_guncelleme"] = Tr.Bugun();
        }
        else if (Pp.Yuvarla(p.Ondalik("fiyat"), 2) != Pp.Yuvarla(eski.Ondalik("fiyat"), 2))
        {
            // This overwrites the onceki_fiyat just restored from the stored record, so it always
            // holds the price before the latest change.
            p["onceki_fiyat"] = eski["fiyat"];
            p["son_fiyat_guncelleme"] = Tr.Bugun();
        }

        if (Cevir.Bos(p["kayit_tarihi"])) p["kayit_tarihi"] = Tr.Bugun();
        // A title of only spaces counts as empty; the title and ad text are generated from the
        // record after system fields and defaults are settled above.
        if (p.Metin("baslik").Trim().Length == 0) p["baslik"] = Pp.OtomatikBaslik(p);
        if (p.Metin("ilan_metni").Trim().Length == 0) p["ilan_metni"] = Pp.IlanMetni(app, p);

        // A possible duplicate only produces a warning and never blocks the save; the portfolio's
        // own id is passed so it is not reported against itself.
        var mukerrer = Pp.MukerrerPortfoy(app, p, eski?.Id);
        if (mukerrer is not null)
            Pp.Bildir(app, "uyari", "Olası mükerrer portföy: " + mukerrer.Metin("portfoy_no") + " «" + mukerrer.Metin("baslik") + "» aynı konum bilgilerine sahip. Kontrol edin.");
        return p;
    }

    /// <summary>
    /// After a portfolio save: resets the cache, starts automatic matching on activation or price
    /// drop, closes other deals when sold or rented, and tags the owner.
    /// </summary>
    public static void PortfoySonra(Kayit p, Kayit? eski, Uygulama app)
    {
        Pp.OnbellekSifirla();

        // otomatik eşleştirme olayı: aktife dönüş / sonradan fiyat düşüşü
        var aktifMi = p.Metin("durum") is "aktif" or "opsiyonlu";
        string? olay = null;
        // Becoming active, or being created active, wins over a price drop: a passive portfolio
        // reactivated with a lower price reports "yeni_portfoy".
        if (aktifMi && (eski is null || eski.Metin("durum") is not ("aktif" or "opsiyonlu")))
            olay = "yeni_portfoy";
        else if (aktifMi && eski is not null && p.Ondalik("fiyat") < eski.Ondalik("fiyat") - 0.009m)
            olay = "fiyat_dususu";
        if (olay is not null)
        {
            // The returned count is how many match notices were created; zero posts nothing.
            var uretilen = Pp.EslestirPortfoy(app, p.Id, olay);
            if (uretilen > 0)
                Pp.Bildir(app, "bilgi", uretilen + " uygun talep için eşleşme bildirimi oluştu ("
                    + (olay == "fiyat_dususu" ? "fiyat düştü" : "yeni portföy") + "). Eşleştirme merkezinden gönderebilirsiniz.");
        }

        // portföy 'satildi/kiralandi' olunca diğer eşleşmeler/teklifler otomatik kapanır
        if (eski is not null && eski.Metin("durum") is not ("satildi" or "kiralandi")
            && p.Metin("durum") is "satildi" or "kiralandi")
            Pp.PortfoyKapandi(app, p);

        // yeni portföyün mal sahibi kişi kartına mal sahibi türü eklenir
        if (eski is null) TurEkle(app, p.Tam("mal_sahibi_id"), "mal_sahibi");
    }

    /// <summary>
    /// Adds a type to a person's comma-separated type list unless already present; a missing person
    /// row does nothing.
    /// </summary>
    private static void TurEkle(Uygulama app, long musteriId, string tur)
    {
        var m = app.Db.Satir("SELECT `id`, `tur` FROM `musteri` WHERE `id` = ?", musteriId);
        if (m is null) return;
        // Items are matched exactly after splitting on commas; e.g. "alici" plus "mal_sahibi"
        // becomes "alici,mal_sahibi", and an empty list gives ",mal_sahibi" which the Trim turns
        // into "mal_sahibi".
        if (!m.Metin("tur").Split(',').Contains(tur))
            app.Db.Sorgu("UPDATE `musteri` SET `tur` = ? WHERE `id` = ?", (m.Metin("tur") + "," + tur).Trim(','), m.Id);
    }

    /// <summary>
    /// Form-open hook for a portfolio; the same id rule as the person form applies.
    /// </summary>
    public static void PortfoyFormOnce(Kayit p, Uygulama app, long? id)
    {
        if (id is > 0)
            Pp.SahiplikDenetle(app, Pp.PortfoyAcik(app, p), "Bu portföy başka bir danışmanın sorumluluğunda; yalnızca görüntüleyebilirsiniz.");
    }

    /// <summary>Eşleşme gönderilmişse silinemez (komisyon delili), gönderilmemiş eşleşmeler temizlenir.</summary>
    public static void PortfoySilOnce(Kayit p, Uygulama app)
    {
        // The count runs first, so a blocked delete removes nothing; only when no match has a send
        // date are the unsent matches deleted.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `eslesme` WHERE `portfoy_id` = ? AND `gonderim_tarihi` IS NOT NULL", p.Id) > 0)
            throw new Hata("Bu portföy müşterilere gönderilmiş (komisyon delili); silinemez. Durumunu \"Pasif\" yapın.");
        app.Db.Sorgu("DELETE FROM `eslesme` WHERE `portfoy_id` = ?", p.Id);
    }

    /* ==================== yetki_sozlesmesi ==================== */

    /// <summary>Mal sahibi ve istenen fiyat portföyden; tarih denetimi, süresi dolan imzalı sözleşme; imzalı tarama yoksa uyarı.</summary>
    public static Kayit YetkiOnce(Kayit y, Kayit? eski, Uygulama app)
    {
        // The portfolio is read only when a portfolio id is set; owner is filled whenever blank,
        // asking price only on create.
        var portfoy = Pp.Dolu(y["portfoy_id"]) ? app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", y.Tam("portfoy_id")) : null;
        if (portfoy is not null && Cevir.Bos(y["mal_sahibi_id"])) y["mal_sahibi_id"] = portfoy.Tam("mal_sahibi_id");
        if (portfoy is not null && eski is null && Cevir.Bos(y["istenen_fiyat"])) y["istenen_fiyat"] = portfoy.Ondalik("fiyat");

        // Dates are compared as ordinal text, which orders correctly only when both values use the
        // same fixed-width year-month-day form.
        if (Pp.Dolu(y["baslangic"]) && Pp.Dolu(y["bitis"]) && string.CompareOrdinal(y.Metin("bitis"), y.Metin("baslangic")) < 0)
            throw new Hata("Yetki bitiş tarihi başlangıçtan önce olamaz.");
        // A signed contract whose end is before today flips to expired on any save; an end equal
        // to today stays signed.
        if (y.Metin("durum") == "imzali" && Pp.Dolu(y["bitis"]) && string.CompareOrdinal(y.Metin("bitis"), Tr.Bugun()) < 0)
            y["durum"] = "suresi_doldu";

        if (Pp.Dolu(y["eids_yetkisi_verildi"]) && Cevir.Bos(y["eids_yetki_tarihi"]))
            y["eids_yetki_tarihi"] = Tr.Bugun();

        // The missing-scan warning fires only when the contract becomes signed in this save, so
        // repeated saves of a signed contract do not repeat it.
        if (y.Metin("durum") == "imzali" && Cevir.Bos(y["imzali_belge"])
            && (eski is null || eski.Metin("durum") != "imzali"))
            Pp.Bildir(app, "uyari", "Sözleşme imzalı olarak işaretlendi; ıslak imzalı taramayı yüklemeyi unutmayın (yazılı şekil şartı ve komisyon delili).");
        return y;
    }

    /// <summary>
    /// After a contract save: refreshes the authority state of the linked portfolio and, when the
    /// link moved, of the previous one too.
    /// </summary>
    public static void YetkiSonra(Kayit y, Kayit? eski, Uygulama app)
    {
        Pp.PortfoyYetkiYenile(app, y.Tam("portfoy_id"));
        if (eski is not null && eski.Tam("portfoy_id") != y.Tam("portfoy_id"))
            Pp.PortfoyYetkiYenile(app, eski.Tam("portfoy_id"));
    }

    /* ==================== ilanlar ==================== */

    /// <summary>EİDS'li portalda portföyün yetkisi/doğrulaması yoksa ilan "yayında" yapılamaz (yönetici onayı hariç); yayındaki fiyat portföyden.</summary>
    public static Kayit IlanOnce(Kayit i, Kayit? eski, Uygulama app)
    {
        var portfoy = Pp.Dolu(i["portfoy_id"]) ? app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", i.Tam("portfoy_id")) : null;
        // EIDS status is recomputed on every save: "gerekmiyor" for portals outside
        // Pp.EidsPortallari, "dogrulandi" when the loaded portfolio's flag is 1, otherwise
        // "bekliyor".
        var eidsGerek = Pp.EidsPortallari.Contains(i.Metin("portal"));
        i["eids_dogrulama"] = !eidsGerek ? "gerekmiyor"
            : portfoy is not null && portfoy.Tam("eids_dogrulandi") == 1 ? "dogrulandi"
            : "bekliyor";
        if (portfoy is not null && Cevir.Bos(i["yayindaki_fiyat"])) i["yayindaki_fiyat"] = portfoy.Ondalik("fiyat");

        // A non-manager cannot newly grant approval: it is reset to 0 unless the stored listing
        // already had one, in which case it is kept.
        if (Pp.Dolu(i["yonetici_onayi"]) && Pp.Rol(app) != "yonetici" && (eski is null || Cevir.Bos(eski["yonetici_onayi"])))
            i["yonetici_onayi"] = 0;

        // The block applies only to publishing on an EIDS portal with a loaded portfolio, and
        // checks the approval value as left by the reset above; the message names missing
        // authority first, then missing verification.
        if (i.Metin("durum") == "yayinda" && eidsGerek && portfoy is not null
            && (portfoy.Metin("yetki_durumu") == "yetkisiz" || portfoy.Tam("eids_dogrulandi") != 1)
            && Cevir.Bos(i["yonetici_onayi"]))
            throw new Hata("Bu portföyün " + (portfoy.Metin("yetki_durumu") == "yetkisiz" ? "geçerli yazılı yetki sözleşmesi" : "EİDS doğrulaması") + " yok; ilan portalda yayında işaretlenemez. Önce yetki/EİDS kaydını tamamlayın ya da yönetici onayı verin.");
        return i;
    }

    /* ==================== talepler ==================== */

    /// <summary>Sahiplik denetimi, bütçe/m² aralık kontrolü, sorumlu danışman ataması, takip tarihi önerisi.</summary>
    public static Kayit TalepOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // Ownership is checked against the stored request; new requests skip it.
        if (eski is not null)
            Pp.SahiplikDenetle(app, Pp.TalepAcik(app, eski), "Bu talep başka bir danışmanın sorumluluğunda; düzenleyemezsiniz.");

        // Each range is checked only when both bounds are above zero, so a bound of zero or less
        // is open; min 2,000,000 with max 0 passes.
        if (t.Ondalik("min_butce") > 0m && t.Ondalik("max_butce") > 0m && t.Ondalik("min_butce") > t.Ondalik("max_butce"))
            throw new Hata("En az bütçe, en çok bütçeden büyük olamaz.");
        if (t.Ondalik("min_m2") > 0m && t.Ondalik("max_m2") > 0m && t.Ondalik("min_m2") > t.Ondalik("max_m2"))
            throw new Hata("En az m², en çok m²'den büyük olamaz.");

        // The person's advisor is used only when the request has none and the current user is not
        // an advisor.
        var musteri = Pp.Dolu(t["musteri_id"]) ? app.Db.Satir("SELECT `sorumlu_danisman_id` FROM `musteri` WHERE `id` = ?", t.Tam("musteri_id")) : null;
        if (Cevir.Bos(t["sorumlu_danisman_id"]))
            t["sorumlu_danisman_id"] = Pp.Rol(app) == "danisman" ? Pp.BenimDanisman(app) : musteri?["sorumlu_danisman_id"];

        if (Cevir.Bos(t["takip_tarihi"]))
        {
            // Follow-up date = last contact day, or today when that is empty, plus the
            // "soguma_gunu" setting in days (14 when unset); set only when blank.
            var temas = Pp.Gun(t["son_temas"]);
            t["takip_tarihi"] = Tr.TarihEkle(temas.Length > 0 ? temas : Tr.Bugun(), (int)app.SektorAyarTam("soguma_gunu", 14L), "day");
        }
        return t;
    }

    /// <summary>Yeni talepte ya da kriter değişince aktif talep için eşleştirme yapılır; aday varsa bildirim.</summary>
    public static void TalepSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        Pp.OnbellekSifirla();
        // Matching runs on create or when any criterion's text differs, and only while the request
        // is active.
        if ((eski is null || TalepKriterleri.Any(k => Cevir.Metin(eski[k]) != Cevir.Metin(t[k])))
            && t.Metin("durum") == "aktif")
        {
            var uretilen = Pp.EslestirTalep(app, t.Id);
            if (uretilen > 0) Pp.Bildir(app, "bilgi", "Talebe uygun " + uretilen + " portföy bulundu; eşleşme bildirimleri oluşturuldu.");
        }
        // New rental requests tag the person as tenant, all others as buyer.
        if (eski is null) TurEkle(app, t.Tam("musteri_id"), t.Metin("aranan_islem") == "kiralik" ? "kiraci" : "alici");
    }

    /// <summary>
    /// Form-open hook for a request; the same id rule as the other forms applies.
    /// </summary>
    public static void TalepFormOnce(Kayit t, Uygulama app, long? id)
    {
        if (id is > 0)
            Pp.SahiplikDenetle(app, Pp.TalepAcik(app, t), "Bu talep başka bir danışmanın sorumluluğunda; düzenleyemezsiniz.");
    }

    /// <summary>
    /// Mirrors the portfolio rule: any sent match blocks deletion, otherwise the request's matches
    /// are deleted first.
    /// </summary>
    public static void TalepSilOnce(Kayit t, Uygulama app)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `eslesme` WHERE `talep_id` = ? AND `gonderim_tarihi` IS NOT NULL", t.Id) > 0)
            throw new Hata("Bu talebe portföy gönderimi yapılmış (komisyon delili); silinemez. Durumunu \"İptal\" yapın.");
        app.Db.Sorgu("DELETE FROM `eslesme` WHERE `talep_id` = ?", t.Id);
    }

    /* ==================== eslesmeler ==================== */

    /// <summary>Skor/eksikler hesaplanır, müşteri/danışman ilgili talepten dolar; mükerrer (talep,portföy) engeli; gönderim tarihi otomatik.</summary>
    public static Kayit EslesmeOnce(Kayit e, Kayit? eski, Uygulama app)
    {
        var talep = Pp.Dolu(e["talep_id"]) ? app.Db.Satir("SELECT * FROM `talep` WHERE `id` = ?", e.Tam("talep_id")) : null;
        var portfoy = Pp.Dolu(e["portfoy_id"]) ? app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", e.Tam("portfoy_id")) : null;
        // Score, missing items, customer and advisor are filled only when both the request and the
        // portfolio load; otherwise they are left as sent.
        if (talep is not null && portfoy is not null)
        {
            // aynı talep ve portföy için ikinci eşleşme kaydı engellenir
            var mevcut = Pp.EslesmeBul(app, talep.Id, portfoy.Id);
            // A pair already matched by another record throws; re-saving the same match is allowed
            // because its own id is excluded.
            if (mevcut is not null && (eski is null || mevcut.Id != eski.Id))
                throw new Hata("Bu talep ve portföy için zaten bir eşleşme kaydı var.");

            var sonuc = Pp.EslesmeHesapla(app, portfoy, talep);
            e["skor"] = sonuc.Skor;
            // Missing items are joined with " · " and passed through Tr.Kisalt with 250; none
            // gives null.
            e["eksikler"] = sonuc.Eksikler.Count > 0 ? Tr.Kisalt(string.Join(" · ", sonuc.Eksikler), 250) : null;
            // The customer is always overwritten from the request, so it cannot drift from the
            // request's person.
            e["musteri_id"] = talep.Tam("musteri_id");
            // ilgili danışman otomatik ama elle seçilene dokunulmaz
            if (Cevir.Bos(e["danisman_id"]))
                e["danisman_id"] = talep["sorumlu_danisman_id"] is null ? null : talep.Tam("sorumlu_danisman_id");
        }
        // The send time is stamped once when the status is "gonderildi"; its presence is what
        // makes the portfolio and request delete hooks refuse deletion.
        if (e.Metin("durum") == "gonderildi" && Cevir.Bos(e["gonderim_tarihi"]))
            e["gonderim_tarihi"] = Tr.Simdi();
        return e;
    }

    /* ==================== yer_gostermeler ==================== */

    /// <summary>
    /// Ad soyad, telefon ve TCKN boşsa müşteriden dolar; aynı kişiye aynı portföy daha önce
    /// gösterilmişse uyarı verilir (kayıt engellenmez).
    /// </summary>
    public static Kayit GostermeOnce(Kayit y, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var musteri = Pp.Dolu(y["musteri_id"]) ? app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", y.Tam("musteri_id")) : null;
        if (musteri is not null)
        {
            // Name, phone and national id are filled only when blank; the id is copied only when
            // the person's value is exactly 11 characters long.
            y["ad_soyad"] = y.Metin("ad_soyad").Trim().Length > 0 ? y["ad_soyad"] : musteri["ad_soyad"];
            y["telefon"] = Pp.Dolu(y["telefon"]) ? y["telefon"] : musteri["telefon"];
            if (Cevir.Bos(y["tckn"]) && musteri.Metin("tckn_vkn").Length == 11)
                y["tckn"] = musteri.Metin("tckn_vkn");
        }

        // eski kalemlerin portföyleri sonraki adım için geçici olarak saklanır
        if (eski is not null)
            Pp.GeciciYaz("yg_eski#" + eski.Id, app.Db.KolonTam("SELECT `portfoy_id` FROM `yer_gosterme_kalem` WHERE `yer_gosterme_id` = ?", eski.Id));

        // aynı kişiye aynı portföy daha önce gösterilmiş mi — yalnızca uyarı
        if (kalemler is not null && musteri is not null)
            foreach (var k in kalemler)
            {
                if (Cevir.Bos(k["portfoy_id"])) continue;
                var onceki = Pp.IlkGosterme(app, musteri.Id, k.Tam("portfoy_id"), eski?.Id);
                if (onceki is not null)
                    Pp.Bildir(app, "uyari", "Dikkat: "
                        + app.Db.DegerMetin("SELECT `portfoy_no` FROM `portfoy` WHERE `id` = ?", k.Tam("portfoy_id"))
                        + " bu kişiye daha önce " + onceki.Metin("belge_no") + " ile " + Tr.TarihBicim(onceki["tarih"])
                        + " tarihinde gösterilmiş.");
            }
        return y;
    }

    /// <summary>Bir kapanışa bağlı gösterme belgesi silinemez; silinen kalemlerin portföyleri, gösterim sayacı yenilenmesi için saklanır.</summary>
    public static void GostermeSilOnce(Kayit y, Uygulama app)
    {
        // A showing linked from any closing cannot be deleted; the check runs before the ids are
        // stashed.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `islem` WHERE `yer_gosterme_id` = ?", y.Id) > 0)
            throw new Hata("Bu gösterme belgesi bir kapanışa delil olarak bağlı; silinemez.");
        // The portfolio ids are read while the lines still exist, so GostermeSilSonra can refresh
        // their view counters afterwards.
        Pp.GeciciYaz("yg_sil#" + y.Id, app.Db.KolonTam("SELECT `portfoy_id` FROM `yer_gosterme_kalem` WHERE `yer_gosterme_id` = ?", y.Id));
    }

    /// <summary>
    /// Reads the stash written by GostermeSilOnce and refreshes each portfolio's view count.
    /// </summary>
    public static void GostermeSilSonra(Kayit y, Uygulama app)
    {
        // If the key is missing or holds another type, nothing is refreshed.
        if (Pp.GeciciAl("yg_sil#" + y.Id) is IEnumerable<long> pids)
            foreach (var pid in pids)
                Pp.PortfoyGosterimYenile(app, pid);
    }

    /* ==================== aktiviteler ==================== */

    public static Kayit AktiviteOnce(Kayit a)
    {
        // Ordinal text comparison; either end blank skips the check.
        if (Pp.Dolu(a["bitis"]) && Pp.Dolu(a["baslangic"]) && string.CompareOrdinal(a.Metin("bitis"), a.Metin("baslangic")) < 0)
            throw new Hata("Bitiş zamanı başlangıçtan önce olamaz.");
        return a;
    }

    /// <summary>Tamamlanan aktivite, bağlı müşteri ve talebin temas zamanını günceller.</summary>
    public static void AktiviteSonra(Kayit a, Kayit? eski, Uygulama app)
    {
        // Contact time is updated only on the first change into "tamamlandi", and only when a
        // person or request is linked.
        if (a.Metin("durum") != "tamamlandi") return;
        if (eski is not null && eski.Metin("durum") == "tamamlandi") return;
        if (!Pp.Dolu(a["musteri_id"]) && !Pp.Dolu(a["talep_id"])) return;
        var simdi = Tr.Simdi();
        // Contact time never goes into the future. A start in the past is used as is, and a future
        // or empty start is clamped to now.
        var temasZamani = Pp.Dolu(a["baslangic"]) && string.CompareOrdinal(a.Metin("baslangic"), simdi) < 0 ? a.Metin("baslangic") : simdi;
        // A missing person or request id is passed as null so only the linked side is updated.
        Pp.TemasGuncelle(app, Pp.Dolu(a["musteri_id"]) ? a.Tam("musteri_id") : null, Pp.Dolu(a["talep_id"]) ? a.Tam("talep_id") : null, temasZamani);
    }

    /* ==================== teklifler ==================== */

    /// <summary>İstenen fiyat portföyden; geçerliliği dolmuş açık teklif "süresi doldu" olur; aynı portföyde başka kabul edilmiş teklif varsa uyarı.</summary>
    public static Kayit TeklifOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // Asking price is pulled from the portfolio only when blank; a price of 0 leaves it null.
        if (Cevir.Bos(t["istenen_fiyat"]) && Pp.Dolu(t["portfoy_id"]))
        {
            var f = app.Db.DegerOndalik("SELECT `fiyat` FROM `portfoy` WHERE `id` = ?", t.Tam("portfoy_id"));
            t["istenen_fiyat"] = f != 0m ? f : null;
        }

        // Open offers past their validity become expired on any save.
        if (t.Metin("durum") is ("verildi" or "mal_sahibine_iletildi") && Pp.Dolu(t["gecerlilik"])
            && string.CompareOrdinal(t.Metin("gecerlilik"), Tr.Bugun()) < 0)
            t["durum"] = "suresi_doldu";

        // The warning fires on the change into accepted; the offer's own id is excluded, with 0 on
        // create, and the save is never blocked.
        if (t.Metin("durum") == "kabul" && (eski is null || eski.Metin("durum") != "kabul"))
        {
            var diger = app.Db.DegerMetin("SELECT `teklif_no` FROM `teklif` WHERE `portfoy_id` = ? AND `durum` = 'kabul' AND `id` <> ? LIMIT 1", t.Tam("portfoy_id"), eski?.Id ?? 0L);
            if (!string.IsNullOrEmpty(diger))
                Pp.Bildir(app, "uyari", "Bu portföy için " + diger + " numaralı teklif de kabul edilmiş görünüyor.");
        }
        return t;
    }

    /// <summary>Yeni teklif: alıcının aktif talebindeki eşleşme "teklif verildi" olur, temas zamanı güncellenir.</summary>
    public static void TeklifSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        // Runs only for new offers; edits change nothing.
        if (eski is not null) return;
        // The buyer's active request with the lowest id is used; none leaves talepId at 0 or
        // below.
        var talepId = app.Db.DegerTam("SELECT `id` FROM `talep` WHERE `musteri_id` = ? AND `durum` = 'aktif' ORDER BY `id` LIMIT 1", t.Tam("alici_id"));
        if (talepId > 0)
        {
            var es = Pp.EslesmeBul(app, talepId, t.Tam("portfoy_id"));
            // A matching record that is not closed is moved to "teklif_verildi".
            if (es is not null && es.Metin("durum") != "kapandi")
                app.Db.Sorgu("UPDATE `eslesme` SET `durum` = 'teklif_verildi' WHERE `id` = ?", es.Id);
        }
        // Contact time is always updated for the buyer, with the request only when one was found.
        Pp.TemasGuncelle(app, t.Tam("alici_id"), talepId > 0 ? talepId : null, Tr.Simdi());
    }

    /* ==================== islemler ==================== */

    /// <summary>
    /// Satıcı ve işlem türü portföyden, varsayılan hizmet oranları ve formüller; komisyon tavanı,
    /// kapora ve pay toplamı denetimi; tamamlanırken MASAK kimlik tespiti ve kimlik belgesi şartı;
    /// gösterme belgesi ve yetki sözleşmesi otomatik bağlanır.
    /// </summary>
    public static Kayit IslemOnce(Kayit i, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var portfoy = Pp.Dolu(i["portfoy_id"]) ? app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", i.Tam("portfoy_id")) : null;
        if (portfoy is not null && Cevir.Bos(i["satici_id"])) i["satici_id"] = portfoy.Tam("mal_sahibi_id");
        // Transaction type is inferred only on create: "kiralik" and "devren_kiralik" portfolios
        // give "kiralama", everything else "satis".
        if (eski is null && portfoy is not null && Cevir.Bos(i["islem_turu"]))
            i["islem_turu"] = portfoy.Metin("islem_turu") is "kiralik" or "devren_kiralik" ? "kiralama" : "satis";

        // Default rates follow the transaction type, "satis" when none is set, and fill only rates
        // Pp.Var reports as absent.
        var varsayilan = Pp.VarsayilanOranlar(app, i.MetinVeyaNull("islem_turu") ?? "satis");
        if (!Pp.Var(i["alici_hizmet_orani"])) i["alici_hizmet_orani"] = varsayilan.Alici;
        if (!Pp.Var(i["satici_hizmet_orani"])) i["satici_hizmet_orani"] = varsayilan.Satici;

        // Formulas run after the default rates and before the ceiling and deposit checks, so those
        // checks see computed amounts.
        app.Motor.FormulHesapla(app.Varlik("islem"), i);

        var tavanHatasi = Pp.TavanHatasi(app, i);
        // A ceiling breach is ignored for cancelled transactions.
        if (tavanHatasi is not null && i.Metin("durum") != "iptal")
            throw new Hata(tavanHatasi);
        if (i.Ondalik("kapora_tutari") > i.Ondalik("islem_bedeli"))
            throw new Hata("Kapora tutarı işlem bedelinden büyük olamaz.");

        if (kalemler is not null)
        {
            // Shares are summed across the lines, with a small tolerance: three shares of 33.333
            // give 99.999 and pass, 60 plus 41 gives 101 and throws.
            var pay = kalemler.Sum(k => k.Ondalik("oran_yuzde"));
            if (pay > 100.001m)
                throw new Hata("Danışman ve ofis paylarının toplamı %100'ü aşıyor (%" + Tr.SayiKisa(pay, 2) + ").");
        }

        // Identity checks apply only on the change into completed, so already completed records
        // are not rechecked.
        if (i.Metin("durum") == "tamamlandi" && (eski is null || eski.Metin("durum") != "tamamlandi"))
        {
            if (Cevir.Bos(i["masak_kimlik_tespiti"]))
                throw new Hata("İşlem tamamlanmadan önce MASAK kimlik tespiti yapılmalı (5549 sayılı Kanun): \"MASAK kimlik tespiti yapıldı\" kutusunu işaretleyin.");
            if (Cevir.Bos(i["kimlik_belgeleri"]) && Cevir.Bos(i["kimlik_fiziki_dosyada"]))
                throw new Hata("Kimlik belgelerini yükleyin ya da \"Kimlik suretleri fiziki dosyada\" kutusunu işaretleyin.");
        }

        // Showing and contract linking need both a portfolio and a buyer.
        if (portfoy is not null && Pp.Dolu(i["alici_id"]))
        {
            // alıcının bu portföydeki ilk gösterme belgesi kapanışa bağlanır; yoksa yeni kayıtta uyarı
            if (Cevir.Bos(i["yer_gosterme_id"]))
            {
                // The buyer's first showing of this portfolio is linked; when none exists, only
                // new transactions get the weak-evidence warning.
                var gs = Pp.IlkGosterme(app, i.Tam("alici_id"), portfoy.Id, null);
                if (gs is not null)
                {
                    i["yer_gosterme_id"] = gs.Id;
                    Pp.Bildir(app, "bilgi", "Alıcı bu portföyü " + Tr.TarihBicim(gs["tarih"]) + " tarihinde " + gs.Metin("belge_no") + " ile görmüş; gösterme belgesi kapanışa delil olarak bağlandı.");
                }
                else if (eski is null)
                    Pp.Bildir(app, "uyari", "Alıcıya ait taşınmaz gösterme belgesi bulunamadı; hizmet bedeli talebinde delil zayıf kalabilir.");
            }

            // işlem tarihinde geçerli yetki sözleşmesi, yoksa imzalı olanı bağlanır
            if (Cevir.Bos(i["yetki_sozlesmesi_id"]))
            {
                // First looks for a contract valid on the transaction date among signed, concluded
                // or expired ones; failing that, any signed contract for the portfolio.
                var yetki = Pp.GecerliYetki(app, portfoy.Id, i.MetinVeyaNull("islem_tarihi"), "imzali", "sonuclandi", "suresi_doldu")
                    ?? Pp.GecerliYetki(app, portfoy.Id, null, "imzali");
                if (yetki is not null) i["yetki_sozlesmesi_id"] = yetki.Id;
            }
        }
        return i;
    }

    /// <summary>Tamamlanmış kapanış silinemez.</summary>
    public static void IslemSilOnce(Kayit i)
    {
        // Completed closings cannot be deleted; other statuses can.
        if (i.Metin("durum") == "tamamlandi")
            throw new Hata("Tamamlanmış kapanış silinemez; gerekirse durumunu \"İptal\" yapın.");
    }

    /* ==================== tahsilatlar ==================== */

    /// <summary>Hizmet bedeli/kapora kapanışa, kira/aidat/yönetim bedeli tahakkuka bağlanır; müşteri kapanıştan ya da tahakkuktan dolar; tahakkuk kalanını aşan tahsilat engellenir.</summary>
    public static Kayit TahsilatOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // An empty type counts as "diger"; service fee and deposit drop the accrual link, rent,
        // dues and management fee drop the transaction link, and "diger" keeps both.
        var tur = t.MetinVeyaNull("tur") ?? "diger";
        if (tur is "hizmet_bedeli" or "kapora_emanet")
            t["kira_tahakkuk_id"] = null;
        else if (tur is "kira" or "aidat" or "yonetim_bedeli")
            t["islem_id"] = null;

        if (Pp.Dolu(t["islem_id"]) && Cevir.Bos(t["musteri_id"]))
        {
            // The buyer becomes the customer when the transaction has one above zero.
            var alici = app.Db.DegerTam("SELECT `alici_id` FROM `islem` WHERE `id` = ?", t.Tam("islem_id"));
            t["musteri_id"] = alici > 0 ? alici : null;
        }

        if (Pp.Dolu(t["kira_tahakkuk_id"]))
        {
            var tahakkuk = app.Db.Satir("SELECT * FROM `kira_tahakkuk` WHERE `id` = ?", t.Tam("kira_tahakkuk_id"));
            if (tahakkuk is not null)
            {
                // The accrual's tenant fills the customer only when still blank after the
                // transaction step.
                if (Cevir.Bos(t["musteri_id"])) t["musteri_id"] = tahakkuk.Tam("kiraci_id");
                if (tur is "kira" or "aidat")
                {
                    // When editing a rent or dues payment on the same accrual, its old amount is
                    // already in "odenen" and is added back.
                    var ayniTur = eski is not null && eski.Tam("kira_tahakkuk_id") == tahakkuk.Id
                        && eski.Metin("tur") is "kira" or "aidat";
                    var eskiTutar = ayniTur ? eski!.Ondalik("tutar") : 0m;
                    // Example: total 10,000, paid 6,000 including this payment's old 2,000, gives
                    // a remaining 6,000; the new amount may be up to 6,000.009.
                    var kalan = Pp.Yuvarla(tahakkuk.Ondalik("toplam") - tahakkuk.Ondalik("odenen") + eskiTutar, 2);
                    if (t.Ondalik("tutar") > kalan + 0.009m)
                        throw new Hata("Bu tahakkukun kalan borcu " + Tr.ParaBicim(kalan, "₺") + "; daha fazla tahsilat girilemez.");
                }
            }
        }
        return t;
    }

    /// <summary>İşlemin ve tahakkukun tahsilat durumu (eski bağlantı dahil) yeniden hesaplanır.</summary>
    public static void TahsilatSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        // Both the current and previous transaction and accrual ids are refreshed, deduplicated
        // and limited to ids above zero, so moving a payment updates both sides.
        foreach (var iid in new[] { t.Tam("islem_id"), eski?.Tam("islem_id") ?? 0 }.Distinct().Where(x => x > 0))
            Pp.IslemTahsilatYenile(app, iid);
        foreach (var tid in new[] { t.Tam("kira_tahakkuk_id"), eski?.Tam("kira_tahakkuk_id") ?? 0 }.Distinct().Where(x => x > 0))
            Pp.TahakkukYenile(app, tid);
    }

    /// <summary>
    /// After a payment is deleted, the transaction and accrual it pointed to are recomputed.
    /// </summary>
    public static void TahsilatSilSonra(Kayit t, Uygulama app)
    {
        if (Pp.Dolu(t["islem_id"])) Pp.IslemTahsilatYenile(app, t.Tam("islem_id"));
        if (Pp.Dolu(t["kira_tahakkuk_id"])) Pp.TahakkukYenile(app, t.Tam("kira_tahakkuk_id"));
    }

    /* ==================== kira_sozlesmeleri ==================== */

    /// <summary>Kiraya veren portföy sahibinden; bitiş başlangıç+süre'den; sonraki artış tarihi; sabit oran TÜFE'yi aşarsa uyarı.</summary>
    public static Kayit KiraOnce(Kayit s, Uygulama app)
    {
        var portfoy = Pp.Dolu(s["portfoy_id"]) ? app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", s.Tam("portfoy_id")) : null;
        if (portfoy is not null && Cevir.Bos(s["kiraya_veren_id"])) s["kiraya_veren_id"] = portfoy.Tam("mal_sahibi_id");

        // End date is recomputed from start and months on every save, overwriting any typed value;
        // the next increase date is then derived from the updated record.
        s["bitis"] = Pp.KiraBitis(s["baslangic"], s["sure_ay"]);
        s["sonraki_artis"] = Pp.SonrakiArtis(s);

        if (s.Metin("artis_yontemi") == "sabit_oran")
        {
            // The CPI average setting defaults to 0, and at 0 no warning is produced.
            var tufe = app.SektorAyarOndalik("tufe_12_ay_ort", 0m);
            if (tufe > 0m && s.Ondalik("sabit_artis_orani") > tufe)
                Pp.Bildir(app, "uyari", "Sabit artış oranı (%" + Tr.SayiKisa(s["sabit_artis_orani"], 2) + ") TÜFE 12 aylık ortalamasını (%" + Tr.SayiKisa(tufe, 2) + ") aşıyor; TBK 344 gereği konut ve çatılı işyerinde artış bu oranla sınırlıdır.");
        }
        return s;
    }

    /// <summary>
    /// New rental contracts tag the tenant as "kiraci".
    /// </summary>
    public static void KiraSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        if (eski is null) TurEkle(app, s.Tam("kiraci_id"), "kiraci");
    }

    /* ==================== kira_tahakkuk ==================== */

    /// <summary>Dönem/vade, kiracı ve varsayılan tutarlar sözleşmeden; formüller, yönetim bedeli ve durum hesaplanır.</summary>
    public static Kayit TahakkukOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        var soz = Pp.Dolu(t["kira_sozlesmesi_id"]) ? app.Db.Satir("SELECT * FROM `kira_sozlesmesi` WHERE `id` = ?", t.Tam("kira_sozlesmesi_id")) : null;
        // Without a loaded contract the accrual is returned untouched, skipping the period,
        // duplicate and amount logic.
        if (soz is null) return t;

        // An invalid period takes the first seven characters of the due date, or of today.
        if (!Pp.DonemGecerli(t["donem"]))
            t["donem"] = Pp.Dolu(t["vade_tarihi"]) ? Pp.Gun(t["vade_tarihi"]).Substring(0, 7) : Tr.Bugun().Substring(0, 7);
        // A blank due date is built from the period and the contract's payment day, 5 when unset.
        if (Cevir.Bos(t["vade_tarihi"]))
            t["vade_tarihi"] = Pp.Vade(t.Metin("donem"), Pp.Dolu(soz["odeme_gunu"]) ? soz.Tam("odeme_gunu") : 5);

        // aynı sözleşme ve dönem için yalnızca bir tahakkuk olabilir
        if (app.Db.DegerTam("SELECT `id` FROM `kira_tahakkuk` WHERE `kira_sozlesmesi_id` = ? AND `donem` = ? AND `id` <> ?", soz.Id, t.Metin("donem"), eski?.Id ?? 0L) > 0)
            throw new Hata("Bu sözleşme için " + Pp.DonemAdi(t["donem"]) + " dönemi zaten tahakkuk edilmiş.");

        // The tenant always comes from the contract; rent and dues default only when absent, dues
        // only if the tenant pays them.
        t["kiraci_id"] = soz.Tam("kiraci_id");
        if (!Pp.Var(t["kira_tutari"])) t["kira_tutari"] = soz.Ondalik("aylik_kira");
        if (!Pp.Var(t["aidat_tutari"])) t["aidat_tutari"] = soz.Tam("aidat_kiracida") == 1 ? soz.Ondalik("aidat") : 0m;
        // Paid amount starts at 0 only when null, so existing payments are kept.
        t["odenen"] ??= 0m;
        app.Motor.FormulHesapla(app.Varlik("kira_tahakkuk"), t);

        // Management fee = rent × percentage / 100, rounded; e.g. 20,000 at 8 gives 1,600.00. It
        // is set after the formula pass, which still saw the earlier value.
        t["yonetim_bedeli"] = soz.Tam("ofis_yonetiyor") == 1 ? Pp.Yuvarla(t.Ondalik("kira_tutari") * soz.Ondalik("yonetim_bedeli_yuzde") / 100m, 2) : 0m;
        // Status is derived last, after every amount is settled.
        t["durum"] = Pp.TahakkukDurumu(t);
        return t;
    }

    /// <summary>Tahsilatı olan tahakkuk silinemez.</summary>
    public static void TahakkukSilOnce(Kayit t)
    {
        // Any paid amount above zero blocks deletion.
        if (t.Ondalik("odenen") > 0m)
            throw new Hata("Tahsilatı olan tahakkuk silinemez; önce tahsilatları silin.");
    }
}
