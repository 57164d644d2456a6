/*
 * Keeps brokerage records in step around agency contracts, property showings, client contact and
 * deal closings, and builds a dated commission-evidence timeline. Most writers change system
 * fields with direct SQL instead of app.Kaydet: portfolio authority and EİDS fields, showing
 * counts, contact times, share amounts and collection totals. GostermeSonrasi recounts showings
 * and then moves contact times forward. IslemSonrasi recomputes share amounts, refreshes
 * collections and moves portfolio and request states. DelilOlaylari merges contracts, sends,
 * showings, activities, offers and closings into one timeline and grades it. Dates are compared as
 * text with ordinal order, so they order correctly only when they sort as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>Yetki sözleşmesi, yer gösterme, temas ve komisyon delili; kapanış, hizmet bedeli ve paylar.</summary>
public static partial class Pp
{
    /* ==================== yetki sözleşmesi ==================== */

    /// <summary>SQL koşulu: satırın baslangic–bitis süresi (uçlarından her biri boş olabilir) [?, ?] aralığını kapsar.</summary>
    private const string Kapsar = "COALESCE(`baslangic`, '') <= ? AND (COALESCE(`bitis`, '') = '' OR `bitis` >= ?)";

    /// <summary>
    /// Portföyün, durumu <paramref name="durumlar"/> içinden biri olan (hiçbiri verilmezse
    /// imzali) ve tarih verilmişse süresi o tarihi kapsayan yetki sözleşmesi. En son biten
    /// kazanır.
    /// </summary>
    public static Kayit? GecerliYetki(Uygulama app, long portfoyId, string? tarih = null, params string[] durumlar)
    {
        // With no states given, only signed ('imzali') contracts qualify.
        var kodlar = durumlar is { Length: > 0 } ? durumlar : ["imzali"];
        // One placeholder per state code, so two codes give "?,?". The parameter list must follow
        // the SQL order: portfolio id, then the codes, then the two day values for Kapsar.
        var yer = string.Join(",", kodlar.Select(_ => "?"));
        var p = new List<object?> { portfoyId };
        p.AddRange(kodlar);
        var sql = "SELECT * FROM `yetki_sozlesmesi` WHERE `portfoy_id` = ? AND `durum` IN (" + yer + ")";
        // When no day can be taken from tarih, no date filter is added and any contract in the
        // listed states can win.
        var gun = Gun(tarih);
        if (gun.Length > 0)
        {
            // Kapsar has two placeholders, the start test and the end test, so the same day is
            // bound twice.
            sql += " AND " + Kapsar;
            p.Add(gun);
            p.Add(gun);
        }
        // Contracts with no end date sort as '9999-12-31', so they come ahead of any dated one.
        // Ties go to the highest id.
        sql += " ORDER BY COALESCE(`bitis`, '9999-12-31') DESC, `id` DESC LIMIT 1";
        return app.Db.Satir(sql, p.ToArray());
    }

    /// <summary>
    /// Portföyün yetki ve EİDS alanlarını sözleşmelerinden yeniden hesaplar (SQL ile, çünkü portföy
    /// kancası bu sistem alanlarını geri yükler): geçerli imzalı tek_yetkili sözleşme tek_yetki,
    /// genel olan genel, hiçbiri yoksa yetkisiz verir. Yayındaki ilanların eids_dogrulama alanı buna uyar.
    /// </summary>
    public static void PortfoyYetkiYenile(Uygulama app, long portfoyId)
    {
        // The same day is used for contract coverage and for the EİDS expiry test below.
        var bugun = Tr.Bugun();
        // Valid = signed and covering today; a sole-agency contract wins over a general one, then
        // the one ending last.
        var yetki = app.Db.Satir(
            "SELECT * FROM `yetki_sozlesmesi` WHERE `portfoy_id` = ? AND `durum` = 'imzali' AND " + Kapsar + " " +
            "ORDER BY CASE WHEN `yetki_tipi` = 'tek_yetkili' THEN 0 ELSE 1 END, COALESCE(`bitis`, '9999-12-31') DESC, `id` DESC LIMIT 1",
            portfoyId, bugun, bugun);

        // These defaults are what gets written when no contract covers today, so a lapsed contract
        // clears the portfolio's authority, end date and EİDS flag.
        string yetkiDurumu = "yetkisiz";
        object? yetkiBitis = null, eidsBitis = null;
        long eids = 0;
        if (yetki is not null)
        {
            // Any contract type other than tek_yetkili is reported as genel.
            yetkiDurumu = yetki.Metin("yetki_tipi") == "tek_yetkili" ? "tek_yetki" : "genel";
            yetkiBitis = yetki.MetinVeyaNull("bitis");
            eidsBitis = yetki.MetinVeyaNull("eids_yetki_bitis");
            // EİDS counts only when flagged on the contract and its expiry is empty or not before
            // today. An expiry equal to today still counts because the comparison is ≥ 0.
            var eidsSonu = yetki.Metin("eids_yetki_bitis");
            if (Dolu(yetki["eids_yetkisi_verildi"]) && (eidsSonu.Length == 0 || string.CompareOrdinal(eidsSonu, bugun) >= 0))
                eids = 1;
        }
        // eids is stored as 0 or 1, and the null end dates clear the old values.
        app.Db.Sorgu("UPDATE `portfoy` SET `yetki_durumu` = ?, `yetki_bitis` = ?, `eids_dogrulandi` = ?, `eids_yetki_bitis` = ? WHERE `id` = ?",
            yetkiDurumu, yetkiBitis, eids, eidsBitis, portfoyId);

        // Only published listings are brought in line; other listing states keep their
        // eids_dogrulama.
        foreach (var ilan in app.Db.Satirlar("SELECT `id`, `portal`, `eids_dogrulama` FROM `ilan_yayini` WHERE `portfoy_id` = ? AND `durum` = 'yayinda'", portfoyId))
        {
            // Portals outside EidsPortallari always get gerekmiyor. Listings on the other portals
            // follow the portfolio's EİDS flag.
            var kod = !EidsPortallari.Contains(ilan.Metin("portal")) ? "gerekmiyor" : eids == 1 ? "dogrulandi" : "bekliyor";
            // A row is written only when its code actually changes.
            if (kod != ilan.Metin("eids_dogrulama"))
                app.Db.Sorgu("UPDATE `ilan_yayini` SET `eids_dogrulama` = ? WHERE `id` = ?", kod, ilan.Id);
        }
        // The cache is reset because the rows above were changed outside app.Kaydet.
        OnbellekSifirla();
    }

    /* ==================== yer gösterme ve temas ==================== */

    /// <summary>Müşterinin, portföy için kalemi olan en erken gösterme belgesi; <paramref name="haricId"/> hariç.</summary>
    public static Kayit? IlkGosterme(Uygulama app, long musteriId, long portfoyId, long? haricId = null) =>
        app.Db.Satir(
            "SELECT y.* FROM `yer_gosterme` y WHERE y.`musteri_id` = ? AND y.`id` <> ? " +
            "AND EXISTS (SELECT 1 FROM `yer_gosterme_kalem` k WHERE k.`yer_gosterme_id` = y.`id` AND k.`portfoy_id` = ?) " +
            "ORDER BY y.`tarih`, y.`id` LIMIT 1",
            musteriId, haricId ?? 0L, portfoyId);

    /// <summary>Portföyün gösterimlerini (gösterme belgesi kalemleri) yeniden sayar; sistem alanı SQL ile yazılır.</summary>
    public static void PortfoyGosterimYenile(Uygulama app, long portfoyId)
    {
        // Every item row for the portfolio is counted, so one portfolio on two documents counts as
        // two showings. The portfolio id is bound twice, once for the subquery and once for the
        // target row.
        app.Db.Sorgu("UPDATE `portfoy` SET `gosterim_sayisi` = (SELECT COUNT(*) FROM `yer_gosterme_kalem` WHERE `portfoy_id` = ?) WHERE `id` = ?",
            portfoyId, portfoyId);
    }

    /// <summary>
    /// Gösterme belgesi kaydedildikten sonra: belgede şimdi olan ve düzenlemeden önce olan portföylerin
    /// gösterimlerini yeniden sayar, müşterisinin ve talebinin temas zamanını günceller.
    /// </summary>
    public static void GostermeSonrasi(Uygulama app, Kayit yerGosterme, Kayit? eski)
    {
        // Starts from the portfolios on the document as saved now.
        var pids = new HashSet<long>(app.Db.KolonTam("SELECT `portfoy_id` FROM `yer_gosterme_kalem` WHERE `yer_gosterme_id` = ?", yerGosterme.Id));
        // On an edit, ids kept under "yg_eski#<id>" before the save are merged in. A portfolio
        // removed from the document is then recounted down as well.
        if (eski is not null && GeciciAl("yg_eski#" + eski.Id) is IEnumerable<long> onceki)
            pids.UnionWith(onceki);
        foreach (var pid in pids)
            PortfoyGosterimYenile(app, pid);

        // Contact time never goes into the future; an empty date counts as now.
        var tarih = Metin(yerGosterme["tarih"]);
        // A date-only value for today sorts before the full current timestamp, so it is kept as
        // given rather than replaced by now.
        var simdi = Tr.Simdi();
        TemasGuncelle(app, yerGosterme.TamVeyaNull("musteri_id"), yerGosterme.TamVeyaNull("talep_id"),
            Dolu(tarih) && string.CompareOrdinal(tarih, simdi) < 0 ? tarih : simdi);
    }

    /// <summary>
    /// Müşterinin ve talebin son_temas alanını yazar (asla geriye almaz); talebin takip tarihi
    /// temas günü + soguma_gunu (varsayılan 14) olur.
    /// </summary>
    public static void TemasGuncelle(Uygulama app, long? musteriId, long? talepId, string zaman)
    {
        // A blank time changes nothing, and the cache is not reset.
        if (string.IsNullOrWhiteSpace(zaman)) return;
        // The pattern skips both null and non-positive ids.
        if (musteriId is > 0)
            app.Db.Sorgu("UPDATE `musteri` SET `son_temas` = ? WHERE `id` = ? AND (`son_temas` IS NULL OR `son_temas` < ?)",
                zaman, musteriId.Value, zaman);
        if (talepId is > 0)
        {
            // The follow-up date is the contact day plus soguma_gunu, for example 14 days with the
            // default setting.
            var gun = Gun(zaman);
            // When no day can be taken from zaman, takip stays null and the COALESCE below keeps
            // the existing follow-up date.
            var takip = gun.Length > 0 ? Tr.TarihEkle(gun, (int)app.SektorAyarTam("soguma_gunu", 14L)) : null;
            // Both fields sit under the same forward-only guard, so an older contact moves neither
            // the contact time nor the follow-up date.
            app.Db.Sorgu("UPDATE `talep` SET `son_temas` = ?, `takip_tarihi` = COALESCE(?, `takip_tarihi`) WHERE `id` = ? AND (`son_temas` IS NULL OR `son_temas` < ?)",
                zaman, takip, talepId.Value, zaman);
        }
        // Reset after the direct SQL writes above.
        OnbellekSifirla();
    }

    /// <summary>
    /// Portföyle belgeli teması olan kişiler (gösterilen, gönderilen ya da teklif veren), müşteri
    /// id'siyle anahtarlı, ilk temasa göre sıralı: en erken gösterme (belge numarasıyla), en erken
    /// gönderim ve en yüksek teklif.
    /// </summary>
    public static Dictionary<long, TemasBilgisi> PortfoyTemaslari(Uygulama app, long portfoyId)
    {
        // Collected contact details per customer id, filled from three sources.
        var temas = new Dictionary<long, TemasBilgisi>();
        // Earliest date seen per customer across all sources; it is used only for the final
        // ordering.
        var ilk = new Dictionary<long, string>();
        // Creates the customer's entry on first use.
        TemasBilgisi Al(long mid)
        {
            if (!temas.TryGetValue(mid, out var t)) temas[mid] = t = new TemasBilgisi();
            return t;
        }
        // Keeps the ordinally smallest date text per customer.
        void Ilk(long mid, string tarih)
        {
            if (!ilk.TryGetValue(mid, out var v) || string.CompareOrdinal(tarih, v) < 0) ilk[mid] = tarih;
        }

        // Rows come in date order, so the first row met for a customer is their earliest showing.
        foreach (var g in app.Db.Satirlar(
            "SELECT y.`musteri_id`, y.`tarih`, y.`belge_no` FROM `yer_gosterme` y JOIN `yer_gosterme_kalem` k ON k.`yer_gosterme_id` = y.`id` " +
            "WHERE k.`portfoy_id` = ? AND y.`musteri_id` IS NOT NULL ORDER BY y.`tarih`, y.`id`", portfoyId))
        {
            var mid = g.Tam("musteri_id");
            // Non-positive customer ids are skipped in each source.
            if (mid <= 0) continue;
            var t = Al(mid);
            // Only the earliest showing and its document number are kept; later showings only feed
            // the first-date map.
            if (t.Gosterme is null)
            {
                t.Gosterme = g.Metin("tarih");
                t.Belge = g.MetinVeyaNull("belge_no");
            }
            Ilk(mid, g.Metin("tarih"));
        }
        // The customer comes from the match row, falling back to the request's customer. Each
        // customer yields one row carrying their earliest send time.
        foreach (var e in app.Db.Satirlar(
            "SELECT COALESCE(e.`musteri_id`, t.`musteri_id`) AS `musteri_id`, MIN(e.`gonderim_tarihi`) AS `gonderim` FROM `eslesme` e " +
            "LEFT JOIN `talep` t ON t.`id` = e.`talep_id` WHERE e.`portfoy_id` = ? AND e.`gonderim_tarihi` IS NOT NULL AND e.`gonderim_tarihi` <> '' " +
            "GROUP BY COALESCE(e.`musteri_id`, t.`musteri_id`)", portfoyId))
        {
            var mid = e.Tam("musteri_id");
            if (mid <= 0) continue;
            Al(mid).Gonderim = e.Metin("gonderim");
            Ilk(mid, e.Metin("gonderim"));
        }
        // One row per buyer: the highest offer amount is stored, and the first offer date only
        // feeds the ordering.
        foreach (var o in app.Db.Satirlar(
            "SELECT `alici_id`, MAX(`teklif_tutari`) AS `en_yuksek`, MIN(`teklif_tarihi`) AS `ilk_tarih` FROM `teklif` WHERE `portfoy_id` = ? AND `alici_id` IS NOT NULL GROUP BY `alici_id`", portfoyId))
        {
            var mid = o.Tam("alici_id");
            if (mid <= 0) continue;
            Al(mid).Teklif = o.Ondalik("en_yuksek");
            Ilk(mid, o.Metin("ilk_tarih"));
        }
        // Customers are ordered by earliest contact text. One with no recorded date gets "" and so
        // sorts first. The dictionary is rebuilt in that order for callers that enumerate it.
        return temas.OrderBy(x => ilk.TryGetValue(x.Key, out var v) ? v : string.Empty, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Bir portföy ve müşteri için yalnızca belgeli kayıtlardan komisyon delili zaman çizelgesi:
    /// yetki sözleşmeleri, gönderimler, gösterimler, tamamlanan aktiviteler, teklifler ve kapanışlar,
    /// zaman sırasıyla ve bir kararla. Yalnızca tarihi olan kaynaklara sabit saat verilir:
    /// sözleşmeler 00:00, teklifler 12:00, kapanışlar 18:00.
    /// </summary>
    public static DelilSonucu DelilOlaylari(Uygulama app, long portfoyId, long musteriId)
    {
        // Events from all sources, sorted together further down.
        var olaylar = new List<DelilOlayi>();
        // Drafts are left out. The same list is reused later for the coverage test, whatever each
        // contract's state.
        var sozlesmeler = app.Db.Satirlar(
            "SELECT * FROM `yetki_sozlesmesi` WHERE `portfoy_id` = ? AND COALESCE(`durum`, '') <> 'taslak' ORDER BY `baslangic`, `id`", portfoyId);
        foreach (var y in sozlesmeler)
        {
            var tip = y.Metin("yetki_tipi") == "tek_yetkili" ? "Tek yetkili" : "Genel";
            var ayrinti = tip + " yetki · " + Tr.TarihBicim(y["baslangic"]) + " – " + Tr.TarihBicim(y["bitis"])
                + " · " + Tr.TrKucuk(app.Goster("yetki_sozlesmesi", "durum", y["durum"]))
                + (Dolu(y["imzali_belge"]) ? " · ıslak imzalı tarama var" : " · ıslak imzalı tarama yüklenmemiş")
                + (Dolu(y["eids_yetkisi_verildi"]) ? " · EİDS yetkisi verildi" : string.Empty);
            // A contract is placed at 00:00:00 on its start day. It falls back to its creation
            // time when it has no start day.
            olaylar.Add(new DelilOlayi(Gun(y["baslangic"]) is { Length: > 0 } yb ? yb + " 00:00:00" : y.Metin("olusturma"), "yetki", "Yazılı yetki sözleşmesi " + y.Metin("sozlesme_no"), ayrinti, y.Metin("sozlesme_no")));
        }

        // A send belongs to this customer through the match's own musteri_id or, failing that, the
        // request's. Only rows with a send time become events.
        foreach (var e in app.Db.Satirlar(
            "SELECT e.*, t.`talep_no` FROM `eslesme` e LEFT JOIN `talep` t ON t.`id` = e.`talep_id` " +
            "WHERE e.`portfoy_id` = ? AND COALESCE(e.`musteri_id`, t.`musteri_id`) = ? AND e.`gonderim_tarihi` IS NOT NULL AND e.`gonderim_tarihi` <> ''",
            portfoyId, musteriId))
        {
            var kanal = Dolu(e["gonderim_kanali"]) ? app.Goster("eslesme", "gonderim_kanali", e["gonderim_kanali"]) : "kanal belirtilmemiş";
            olaylar.Add(new DelilOlayi(e.Metin("gonderim_tarihi"), "gonderim", "Portföy kişiye gönderildi (" + kanal + ")",
                "Talep " + e.Metin("talep_no") + (Dolu(e["skor"]) ? " · eşleşme puanı " + e.Tam("skor") : string.Empty), e.Metin("talep_no")));
        }

        // Becomes true once any showing of this portfolio to this customer has a client
        // declaration or a signature.
        var onayliGosterme = false;
        foreach (var g in app.Db.Satirlar(
            "SELECT y.*, k.`gosterim_saati`, k.`sonuc`, k.`musteri_yorumu` FROM `yer_gosterme` y JOIN `yer_gosterme_kalem` k ON k.`yer_gosterme_id` = y.`id` " +
            "WHERE y.`musteri_id` = ? AND k.`portfoy_id` = ? ORDER BY y.`tarih`, y.`id`", musteriId, portfoyId))
        {
            var onay = Dolu(g["musteri_beyani_onay"]);
            var imza = Dolu(g["imza"]);
            if (onay || imza) onayliGosterme = true;
            var tarih = g.Metin("tarih");
            // A date-only value (10 characters) gets the item's showing time plus seconds, for
            // example "14:30" becoming "14:30:00". Without a showing time it gets noon.
            if (tarih.Length == 10) tarih += " " + (Dolu(g["gosterim_saati"]) ? g.Metin("gosterim_saati") + ":00" : "12:00:00");
            // A signature outranks a declaration in the label when both are present.
            var ayrinti = (imza ? "İmzalı" : onay ? "Müşteri beyanı onaylı" : "Onay ve imza yok")
                + (Dolu(g["sonuc"]) ? " · sonuç: " + app.Goster("yer_gosterme_kalem", "sonuc", g["sonuc"]) : string.Empty)
                + (Dolu(g["musteri_yorumu"]) ? " · \"" + g.Metin("musteri_yorumu") + "\"" : string.Empty);
            olaylar.Add(new DelilOlayi(tarih, "gosterme", "Taşınmaz gösterme belgesi " + g.Metin("belge_no"), ayrinti, g.Metin("belge_no")));
        }

        // Only completed activities linked to both this customer and this portfolio are listed.
        foreach (var a in app.Db.Satirlar(
            "SELECT * FROM `aktivite` WHERE `musteri_id` = ? AND `portfoy_id` = ? AND `durum` = 'tamamlandi' ORDER BY `baslangic`, `id`", musteriId, portfoyId))
        {
            olaylar.Add(new DelilOlayi(a.Metin("baslangic"), "aktivite", a.Metin("baslik"),
                app.Goster("aktivite", "tur", a["tur"]) + (Dolu(a["sonuc_notu"]) ? " · " + a.Metin("sonuc_notu") : string.Empty), string.Empty));
        }

        foreach (var t in app.Db.Satirlar(
            "SELECT * FROM `teklif` WHERE `portfoy_id` = ? AND `alici_id` = ? ORDER BY `teklif_tarihi`, `id`", portfoyId, musteriId))
        {
            // Offers are placed at noon on their date, or at their creation time when they have no
            // date.
            var tarih = Gun(t["teklif_tarihi"]) is { Length: > 0 } tg ? tg + " 12:00:00" : t.Metin("olusturma");
            olaylar.Add(new DelilOlayi(tarih, "teklif", "Teklif " + t.Metin("teklif_no") + ": " + Tr.ParaBicim(t.Ondalik("teklif_tutari")),
                "Durum: " + app.Goster("teklif", "durum", t["durum"]) + (Dolu(t["odeme_sekli"]) ? " · ödeme: " + app.Goster("teklif", "odeme_sekli", t["odeme_sekli"]) : string.Empty), t.Metin("teklif_no")));
        }
        foreach (var i in app.Db.Satirlar(
            "SELECT * FROM `islem` WHERE `portfoy_id` = ? AND `alici_id` = ? ORDER BY `islem_tarihi`, `id`", portfoyId, musteriId))
        {
            // Closings are placed at 18:00 on their date, so they sort after same-day offers and
            // showings without a time.
            var tarih = Gun(i["islem_tarihi"]) is { Length: > 0 } ig ? ig + " 18:00:00" : i.Metin("olusturma");
            olaylar.Add(new DelilOlayi(tarih, "islem", "Kapanış " + i.Metin("islem_no") + " (" + app.Goster("islem", "durum", i["durum"]) + ")",
                "İşlem bedeli " + Tr.ParaBicim(i.Ondalik("islem_bedeli")) + " · hizmet bedeli " + Tr.ParaBicim(i.Ondalik("toplam_hizmet_bedeli")) + " + KDV",
                i.Metin("islem_no")));
        }

        // OrderBy is stable: events at the same time keep the order above.
        olaylar = olaylar.OrderBy(o => o.Tarih, StringComparer.Ordinal).ToList();
        // First contact is the earliest event of any kind other than a contract.
        var ilkTemas = olaylar.FirstOrDefault(o => o.Tur != "yetki")?.Tarih;
        // Only sends and showings count as documented contact.
        var ilkBelgeli = olaylar.FirstOrDefault(o => o.Tur is "gonderim" or "gosterme")?.Tarih;
        var ilkTeklifIslem = olaylar.FirstOrDefault(o => o.Tur is "teklif" or "islem")?.Tarih;

        string karar, ozet;
        // Without any send or showing, the verdict is weak whatever else exists.
        if (ilkBelgeli is null)
        {
            karar = "zayif";
            ozet = "Portföyün bu kişiye gönderildiği ya da gösterildiği belgelenmemiş; hizmet bedeli talebinde delil zayıf kalır.";
        }
        else
        {
            // The coverage test uses the day of first contact, which may be an activity or offer
            // earlier than the first documented contact.
            var gun = Gun(ilkTemas);
            // A contract covers the day when its start day is not after it and its end day is
            // empty or not before it.
            var kapsayan = sozlesmeler.Any(y => string.CompareOrdinal(Gun(y["baslangic"]), gun) <= 0
                && Gun(y["bitis"]) is var bitis && (bitis.Length == 0 || string.CompareOrdinal(bitis, gun) >= 0));
            // The comparison is by day, so a documented contact on the same day as the first offer
            // still counts as before it.
            var once = ilkTeklifIslem is null || string.CompareOrdinal(Gun(ilkBelgeli), Gun(ilkTeklifIslem)) <= 0;
            var eksikler = new List<string>();
            if (!kapsayan) eksikler.Add("ilk temas tarihini kapsayan yazılı yetki sözleşmesi yok");
            if (!onayliGosterme) eksikler.Add("müşteri onaylı ya da imzalı taşınmaz gösterme belgesi yok");
            if (!once) eksikler.Add("belgeli temas ilk teklif/kapanıştan sonra kaydedilmiş");
            // All three conditions must hold for guclu; otherwise the verdict is orta and the
            // missing ones are listed.
            if (eksikler.Count == 0)
            {
                karar = "guclu";
                ozet = "Yazılı yetki sözleşmesi ilk temas tarihini kapsıyor, müşteri onaylı/imzalı gösterme belgesi var ve temas tekliften önce belgelenmiş.";
            }
            else
            {
                karar = "orta";
                ozet = "Belgeli temas var (ilk: " + Tr.TarihBicim(ilkBelgeli) + ") ancak " + string.Join("; ", eksikler) + ".";
            }
        }
        // The timeline goes back in time order with the verdict, the summary and the first-contact
        // time.
        return new DelilSonucu(olaylar, karar, ozet, ilkTemas!);
    }

    /* ==================== kapanış, hizmet bedeli, paylar ==================== */

    /// <summary>Varsayılan alıcı/satıcı hizmet bedeli oranları: satışta bedelin %2 / %2'si, kiralamada bir aylık kiranın %50 / %50'si (sektör ayarları).</summary>
    public static (decimal Alici, decimal Satici) VarsayilanOranlar(Uygulama app, string islemTuru) =>
        islemTuru == "kiralama"
            ? (app.SektorAyarOndalik("kira_alici_orani", 50m), app.SektorAyarOndalik("kira_satici_orani", 50m))
            : (app.SektorAyarOndalik("satis_alici_orani", 2m), app.SektorAyarOndalik("satis_satici_orani", 2m));

    /// <summary>Yasal hizmet bedeli tavanı (KDV hariç): bedelin satis_tavani yüzdesi ya da kira_tavani_ay aylık kira.</summary>
    public static decimal Tavan(Uygulama app, Kayit islem)
    {
        var bedel = islem.Ondalik("islem_bedeli");
        // Example: a sale of 1,000,000 with the default 4% gives a ceiling of 40,000. A rental
        // with a monthly rent of 20,000 and the default 1 month gives 20,000.
        return islem.Metin("islem_turu") == "kiralama"
            ? Yuvarla(bedel * app.SektorAyarOndalik("kira_tavani_ay", 1m))
            : Yuvarla(bedel * app.SektorAyarOndalik("satis_tavani", 4m) / 100m);
    }

    /// <summary>Toplam hizmet bedeli yasal tavan içindeyse (0.01 tolerans) null, değilse ret mesajı.</summary>
    public static string? TavanHatasi(Uygulama app, Kayit islem)
    {
        var tavan = Tavan(app, islem);
        var toplam = islem.Ondalik("toplam_hizmet_bedeli");
        // The 0.01 tolerance absorbs rounding: with a ceiling of 40,000, a total of 40,000.01
        // passes and 40,000.02 is refused.
        if (toplam <= tavan + 0.01m) return null;
        // The rule text is built from the same settings that Tavan uses, so the message matches
        // the computed ceiling.
        var kural = islem.Metin("islem_turu") == "kiralama"
            ? Tr.SayiKisa(app.SektorAyarOndalik("kira_tavani_ay", 1m)) + " aylık kira"
            : "işlem bedelinin %" + Tr.SayiKisa(app.SektorAyarOndalik("satis_tavani", 4m));
        return "Toplam hizmet bedeli (" + Tr.ParaBicim(toplam) + ") yasal tavanı aşıyor: yasal tavan " + kural + " = "
            + Tr.ParaBicim(tavan) + " (KDV hariç, alıcı ve satıcıdan alınan toplam).";
    }

    /// <summary>
    /// Komisyon paylaşım şablonu: portföyü getiren (getiren_payi, varsayılan 20), satışı yapan
    /// (satan_payi, varsayılan 30) — danışman kartının kendi varsayılan oranı önceliklidir — verilen
    /// oranla isteğe bağlı bir ekip lideri ve kalanıyla ofis satırı.
    /// </summary>
    public static List<Kayit> PaylasimSablonu(Uygulama app, long? getirenId, long? satanId, long? liderId, decimal liderOran)
    {
        var satirlar = new List<Kayit>();
        // Each row starts with its payment pending and its rate rounded.
        void Ekle(long? id, string rol, decimal oran) => satirlar.Add(new Kayit
        {
            ["danisman_id"] = id, ["rol"] = rol, ["oran_yuzde"] = Yuvarla(oran), ["odeme_durumu"] = "bekliyor",
        });
        // A non-zero rate on the consultant's card wins; a zero falls back to the sector setting
        // and then to the given default.
        decimal KartOrani(long id, string alan, string ayar, decimal varsayilan) =>
            app.Db.DegerOndalik("SELECT `" + alan + "` FROM `danisman` WHERE `id` = ?", id) is var oran && oran != 0 ? oran : app.SektorAyarOndalik(ayar, varsayilan);
        // A row is added only for a positive id. The leader's rate is used exactly as passed.
        if (getirenId is > 0) Ekle(getirenId, "portfoy_getiren", KartOrani(getirenId.Value, "varsayilan_getiren_orani", "getiren_payi", 20m));
        if (satanId is > 0) Ekle(satanId, "satisi_yapan", KartOrani(satanId.Value, "varsayilan_satis_orani", "satan_payi", 30m));
        if (liderId is > 0) Ekle(liderId, "ekip_lideri", liderOran);
        // The office takes the rest; it never goes below zero (an excess is refused when the deal is saved).
        Ekle(null, "ofis", Math.Max(0m, 100m - satirlar.Sum(k => k.Ondalik("oran_yuzde"))));
        // The office row is always added last, so [^1] is it. Example: with defaults of 20 and 30
        // and a leader at 10, the office gets 40.
        satirlar[^1]["aciklama"] = "Ofis payı";
        return satirlar;
    }

    /// <summary>
    /// Kapanış kaydedildikten sonra: ofis_net_hizmet'ten pay tutarları, tahsilat alanları ve
    /// portföy/talep durumları — kaporali ya da tapu_bekliyor → portföy opsiyonlu; tamamlandi →
    /// portföy satildi/kiralandi, alıcının o türdeki aktif talebi sonuclandi, her payın
    /// odeme_vadesi = bugün + prim_vadesi; iptal → başka canlı işlem yoksa portföy yeniden aktif.
    /// </summary>
    public static void IslemSonrasi(Uygulama app, Kayit islem, Kayit? eski)
    {
        // Shares are recomputed on every save from the office's net fee.
        var id = islem.Id;
        var net = islem.Ondalik("ofis_net_hizmet");
        // Each amount is net × rate / 100, rounded; for example a net of 30,000 at 20% gives
        // 6,000.
        foreach (var pay in app.Db.Satirlar("SELECT `id`, `oran_yuzde` FROM `komisyon_paylasim` WHERE `islem_id` = ?", id))
            app.Db.Sorgu("UPDATE `komisyon_paylasim` SET `tutar` = ? WHERE `id` = ?", Yuvarla(net * pay.Ondalik("oran_yuzde") / 100m), pay.Id);
        // Collection totals are refreshed on every save too.
        IslemTahsilatYenile(app, id);

        var durum = islem.Metin("durum");
        // eski is null on a new deal, so a first save straight to tamamlandi or iptal counts as a
        // transition.
        var eskiDurum = eski?.Metin("durum");
        var pid = islem.Tam("portfoy_id");
        // The portfolio state is read once, before any change below.
        var portfoyDurumu = pid > 0 ? app.Db.DegerMetin("SELECT `durum` FROM `portfoy` WHERE `id` = ?", pid) : null;
        // State changes go through app.Kaydet inside Sistemde with the silent option.
        void PortfoyDurumu(string yeni) =>
            Sistemde(() => app.Kaydet("portfoy", new Kayit { ["durum"] = yeni }, pid, null, KaydetSecenek.SessizSecenek));

        // A deposit or awaiting-deed state moves only an aktif or taslak portfolio to opsiyonlu;
        // other states are left alone.
        if (durum is "kaporali" or "tapu_bekliyor")
        {
            if (portfoyDurumu is "aktif" or "taslak") PortfoyDurumu("opsiyonlu");
        }
        else if (durum == "tamamlandi" && eskiDurum != "tamamlandi")
        {
            var kiralama = islem.Metin("islem_turu") == "kiralama";
            // The portfolio is left untouched when it was not found or is already sold or rented.
            if (portfoyDurumu is not (null or "satildi" or "kiralandi"))
                PortfoyDurumu(kiralama ? "kiralandi" : "satildi");
            // The buyer's active requests for the matching search type are closed as sonuclandi.
            if (Dolu(islem["alici_id"]))
                foreach (var tid in app.Db.KolonTam("SELECT `id` FROM `talep` WHERE `musteri_id` = ? AND `durum` = 'aktif' AND `aranan_islem` = ?",
                             islem.Tam("alici_id"), kiralama ? "kiralik" : "satilik"))
                    Sistemde(() => app.Kaydet("talep", new Kayit { ["durum"] = "sonuclandi" }, tid, null, KaydetSecenek.SessizSecenek));
            // Every share of the deal gets the due date today plus prim_vadesi (default 15 days).
            // This runs only on the transition to tamamlandi, so later saves keep the date.
            var vade = Tr.TarihEkle(Tr.Bugun(), (int)app.SektorAyarTam("prim_vadesi", 15L));
            app.Db.Sorgu("UPDATE `komisyon_paylasim` SET `odeme_vadesi` = ? WHERE `islem_id` = ?", vade, id);
        }
        else if (durum == "iptal" && eskiDurum != "iptal")
        {
            // Counts the portfolio's other deals that are not cancelled.
            var baskaCanli = app.Db.DegerTam("SELECT COUNT(*) FROM `islem` WHERE `portfoy_id` = ? AND `id` <> ? AND COALESCE(`durum`, '') <> 'iptal'", pid, id) > 0;
            // Only when no other live deal remains does an optioned, sold or rented portfolio go
            // back to aktif.
            if (!baskaCanli && portfoyDurumu is "opsiyonlu" or "satildi" or "kiralandi") PortfoyDurumu("aktif");
        }
    }

    /// <summary>Tahsil edilen hizmet bedeli (hizmet_bedeli tahsilatları) ve kalan alacak (bedel + KDV − tahsil edilen), SQL ile yazılır.</summary>
    public static void IslemTahsilatYenile(Uygulama app, long islemId)
    {
        var islem = app.Db.Satir("SELECT `id`, `toplam_hizmet_bedeli`, `kdv_tutari` FROM `islem` WHERE `id` = ?", islemId);
        // A missing deal is skipped without writing anything.
        if (islem is null) return;
        // Only payments of type hizmet_bedeli count; with none, the sum is 0.
        var tahsil = Yuvarla(app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `islem_id` = ? AND `tur` = 'hizmet_bedeli'", islemId));
        // Example: a fee of 40,000 plus 8,000 VAT minus 10,000 collected leaves 38,000. An
        // overpayment gives a negative balance.
        var kalan = Yuvarla(islem.Ondalik("toplam_hizmet_bedeli") + islem.Ondalik("kdv_tutari") - tahsil);
        app.Db.Sorgu("UPDATE `islem` SET `tahsil_edilen` = ?, `kalan_alacak` = ? WHERE `id` = ?", tahsil, kalan, islemId);
    }
}
