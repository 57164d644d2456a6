/*
 * Builds the matching screen: a stats strip, a three-way tab switcher, and one of three bodies.
 * The bodies are pending notifications grouped by request, listings scored for a chosen request,
 * or requests scored for a chosen listing. All view state lives in the page context's parameters.
 * Every navigation rewrites them through Gezin and asks the context to refresh, and Ciz then
 * rebuilds everything from them. Send buttons, both TalepFormu's and the per-row ones in the
 * listing view, call Gonder, which records the send and then opens a WhatsApp link or exports the
 * document built by Secki. Ilgilenildi closes a pending match; both write paths end by announcing
 * "eslesme" and calling the refresh callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PortfoyPusula;

/// <summary>Eşleştirme ekranı: bekleyen bildirimler, talebe göre portföyler, portföye göre talepler.</summary>
public static class EslestirmeSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids and counts written into parameters and labels free of
    /// machine-specific number formatting, so ids written here parse back the same way.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Listelenen portföy satırı; varsa o portföye ait eşleşme kaydıyla.</summary>
    sealed record Satir(CY.Veri.Kayit Portfoy, EslesmeSonucu Sonuc, CY.Veri.Kayit? Eslesme, bool Secili);

    /// <summary>
    /// Reads the whole view from the page context and returns a page content object whose action
    /// list holds the scope button (on the pending tab) and a link to all matches.
    /// </summary>
    public static object Ciz(CY.Veri.Uygulama app, CY.Veri.SayfaBaglami b)
    {
        Pp.GunlukBakim(app);
        var gorunum = Pp.Metin(b.Al("v"));
        var talepId = Pp.SayiParametre(b.Al("talep"));
        var portfoyId = Pp.SayiParametre(b.Al("portfoy"));
        // Opening the page with view "talep" or "portfoy" makes the context's record id override
        // the matching parameter; a null id becomes 0, which everywhere below means nothing
        // selected.
        if (gorunum == "talep") talepId = b.Id ?? 0;
        if (gorunum == "portfoy") portfoyId = b.Id ?? 0;
        var sekme = Pp.Metin(b.Al("sekme"));
        // A missing or unknown tab is inferred from the ids. For example, view "portfoy" with
        // record id 7 and no tab gives portfoyId 7 and opens the "portfoy" tab.
        if (sekme is not ("bekleyen" or "talep" or "portfoy"))
            sekme = talepId != 0 ? "talep" : portfoyId != 0 ? "portfoy" : "bekleyen";
        // Only the exact value "1" turns on the whole-office scope.
        var hepsi = Pp.Metin(b.Al("hepsi")) == "1";
        var benimDanisman = Pp.BenimDanisman(app);
        // Only the "danisman" role is narrowed to its own records; other roles always see
        // everything and get no scope button.
        var kisitli = Pp.Rol(app) == "danisman";
        var esik = Pp.Esik(app);

        // Clears every parameter first, including "v", so after any navigation the record-id
        // override above no longer applies. Zero ids are left out, and hepsi is written only when
        // true.
        void Gezin(string s, long talep, long portfoy, bool tum)
        {
            b.Parametreler.Clear();
            b.Parametreler["sekme"] = s;
            if (talep != 0) b.Parametreler["talep"] = talep.ToString(Inv);
            if (portfoy != 0) b.Parametreler["portfoy"] = portfoy.ToString(Inv);
            if (tum) b.Parametreler["hepsi"] = "1";
            b.Yenile();
        }
        static CY.Veri.Kosul DurumKosulu(string talepDurum) => new CY.Veri.Kosul { ["durum"] = talepDurum };
        static string TalepEtiket(CY.Veri.Uygulama a, CY.Veri.Kayit t) =>
            t.Metin("talep_no") + " · " + a.GorunumAdi("musteri", t.Tam("musteri_id")) + " · " + Pp.TalepOzet(a, t);

        // Narrowing needs both the restricted role and a known own advisor id; if benimDanisman is
        // null, the restricted user sees the whole office.
        var yalnizBenim = kisitli && benimDanisman is not null && !hepsi;
        var bekleyenK = DurumKosulu("yeni");
        if (yalnizBenim) bekleyenK["danisman_id"] = benimDanisman;
        var bekleyenSayi = app.Say("eslesme", bekleyenK);

        var govde = CY.Arayuz.Ui.Dikey(16);
        govde.Children.Add(CY.Arayuz.Ui.DengeliIzgara(
            CY.Arayuz.Ui.Istatistik("Bekleyen bildirim", bekleyenSayi.ToString(Inv), "zil", "sari"),
            CY.Arayuz.Ui.Istatistik("Bugün gönderilen", app.Say("eslesme",
                new CY.Veri.Kosul { ["gonderim_tarihi >="] = CY.Veri.Tr.Bugun() + " 00:00:00" }).ToString(Inv), "gonder", "yesil"),
            CY.Arayuz.Ui.Istatistik("Aktif talep", Pp.AktifTalepler(app).Count.ToString(Inv), "hedef", "mor"),
            CY.Arayuz.Ui.Istatistik("Aktif portföy", Pp.AktifPortfoyler(app).Count.ToString(Inv), "bina", "mavi", "Eşik " + esik + " puan")));

        // Switching tabs drops any selected request or listing but keeps the scope flag.
        var segment = CY.Arayuz.Ui.Segment(
            ("Bekleyen bildirimler (" + bekleyenSayi + ")", sekme == "bekleyen", () => Gezin("bekleyen", 0, 0, hepsi)),
            ("Talebe göre portföyler", sekme == "talep", () => Gezin("talep", 0, 0, hepsi)),
            ("Portföye göre talepler", sekme == "portfoy", () => Gezin("portfoy", 0, 0, hepsi)));
        segment.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        govde.Children.Add(segment);

        // Toggles the scope while keeping the tab and ids. It is placed in the page actions on the
        // pending tab and next to the picker on the request tab; the listing tab does not show it.
        System.Windows.Controls.Button? kapsamDugmesi = kisitli
            ? CY.Arayuz.Ui.Buton(hepsi ? "Yalnız benimkiler" : "Tüm ofis",
                "hayalet", "filtre", () => Gezin(sekme, talepId, portfoyId, !hepsi))
            : null;

        if (sekme == "bekleyen")
        {
            // satırlar her zaman yeni sırayla gelir: talep başına kümele
            var talebe = new System.Collections.Generic.OrderedDictionary<long, List<CY.Veri.Kayit>>();
            // Takes the newest 400 pending rows. Because the ordered dictionary keeps first-seen
            // order, groups appear by their newest match: ids 90 (request 5), 88 (request 3), 85
            // (request 5) give request 5 [90, 85], then request 3 [88].
            foreach (var e in app.Listele("eslesme", bekleyenK, "id DESC", 400))
            {
                var tid = e.Tam("talep_id");
                if (!talebe.TryGetValue(tid, out var liste)) talebe[tid] = liste = [];
                liste.Add(e);
            }
            if (talebe.Count == 0)
                govde.Children.Add(CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Bos(
                    "Bekleyen eşleşme bildirimi yok. Yeni portföy girildiğinde ya da fiyat düştüğünde uygun talepler burada listelenir.",
                    "zil")));
            var sayac = 0;
            foreach (var (tid, esler) in talebe)
            {
                var talep = app.Db.Satir("SELECT * FROM `talep` WHERE `id` = ?", tid);
                // A request that no longer exists is skipped before the counter moves, so it does
                // not use up one of the 30 slots; the 31st found request stops the loop.
                if (talep is null) continue;
                if (sayac++ >= 30) break;
                var portfoyler = new List<Satir>();
                foreach (var e in esler)
                {
                    var p = app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", e.Tam("portfoy_id"));
                    if (p is null) continue;
                    // The score is computed now for each listing rather than read from the match,
                    // and every row starts checked since all are pending.
                    portfoyler.Add(new Satir(p, Pp.EslesmeHesapla(app, p, talep), e, true));
                }
                // Rows are ordered by score, highest first; the callback re-renders with the
                // current tab, ids and scope.
                govde.Children.Add(TalepFormu(app, talep, [.. portfoyler.OrderByDescending(s => s.Sonuc.Skor)], () => Gezin(sekme, talepId, portfoyId, hepsi)));
            }
        }
        else if (sekme == "talep")
        {
            var taleplerK = DurumKosulu("aktif");
            // Requests are narrowed by sorumlu_danisman_id, a different column from the match's
            // danisman_id used for the pending count.
            if (kisitli && benimDanisman is not null && !hepsi) taleplerK["sorumlu_danisman_id"] = benimDanisman;
            var talepSecenek = app.Listele("talep", taleplerK, "id DESC", 300)
                .Select(t => new CY.Arayuz.SecimOgesi(t.Id.ToString(Inv), TalepEtiket(app, t)))
                .ToList();
            // The current id is preselected; with none selected the placeholder text shows.
            var talepSecim = CY.Arayuz.Ui.Secim(null, talepSecenek, talepId != 0 ? talepId.ToString(Inv) : null, "Talep seçin…");
            talepSecim.Width = 560;
            // Choosing a request navigates with the listing id cleared.
            talepSecim.Degisti += (_, _) => Gezin("talep", CY.Veri.Cevir.Tam(talepSecim.SeciliDeger), 0, hepsi);
            govde.Children.Add(CY.Arayuz.Ui.Kart(PpArayuz.Dugmeler(talepSecim, kapsamDugmesi)));

            var talep = talepId != 0 ? app.Db.Satir("SELECT * FROM `talep` WHERE `id` = ?", talepId) : null;
            if (talep is null)
                govde.Children.Add(CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Bos("Uygun portföyleri görmek için bir talep seçin.", "hedef")));
            else
            {
                var satirlar = new List<Satir>();
                // Listings are requested down to 20 points below the threshold but never below 30:
                // threshold 70 gives 50, threshold 40 gives 30.
                foreach (var (p, s) in Pp.TalepIcinPortfoyler(app, talep, Math.Max(30, esik - 20)))
                {
                    var es = Pp.EslesmeBul(app, talep.Id, p.Id);
                    // eşiği geçen ve henüz gönderilmemiş olanlar seçili gelir; seçki, WhatsApp ya da
                    // telefon hangisine basılırsa basılsın hepsini tek gönderimde paketler
                    satirlar.Add(new Satir(p, s, es, s.Skor >= esik && (es is null || es.Metin("durum") == "yeni")));
                }
                if (talep.Metin("durum") != "aktif")
                    govde.Children.Add(CY.Arayuz.Ui.Uyari("Bu talep aktif değil (" + app.Goster("talep", "durum", talep["durum"]) + ").", "uyari"));
                govde.Children.Add(TalepFormu(app, talep, satirlar, () => Gezin(sekme, talepId, portfoyId, hepsi)));
                govde.Children.Add(CY.Arayuz.Ui.Ipucu("Eşiğin (" + esik + ") 20 puan altına kadar olanlar listelenir; eşiği geçen ve henüz gönderilmemiş olanlar seçili gelir."));
            }
        }
        else
        {
            // Only listings whose status is active or optioned are offered, newest 400 by
            // registration date.
            var portfoylerK = new CY.Veri.Kosul { ["durum"] = new[] { "aktif", "opsiyonlu" } };
            var portfoySecenek = app.Listele("portfoy", portfoylerK, "kayit_tarihi DESC", 400)
                .Select(p => new CY.Arayuz.SecimOgesi(p.Id.ToString(Inv),
                    p.Metin("portfoy_no") + " · " + CY.Veri.Tr.Kisalt(p.Metin("baslik"), 50) + " · " + CY.Veri.Tr.ParaBicim(p["fiyat"])))
                .ToList();
            var portfoySecim = CY.Arayuz.Ui.Secim(null, portfoySecenek, portfoyId != 0 ? portfoyId.ToString(Inv) : null, "Portföy seçin…");
            portfoySecim.Width = 560;
            // Choosing a listing navigates with the request id cleared.
            portfoySecim.Degisti += (_, _) => Gezin("portfoy", 0, CY.Veri.Cevir.Tam(portfoySecim.SeciliDeger), hepsi);
            govde.Children.Add(CY.Arayuz.Ui.Kart(PpArayuz.Dugmeler(portfoySecim)));

            var portfoy = portfoyId != 0 ? app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", portfoyId) : null;
            if (portfoy is null)
                govde.Children.Add(CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Bos("Uygun alıcı/kiracı taleplerini görmek için bir portföy seçin.", "bina")));
            else
            {
                var satirlar = new List<object[]>();
                foreach (var (t, s) in Pp.PortfoyIcinTalepler(app, portfoy, Math.Max(30, esik - 20)))
                {
                    var musteri = app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", t.Tam("musteri_id"));
                    // Access is decided per row. A missing customer record counts as no access,
                    // and the row then names the responsible advisor instead of offering send
                    // buttons.
                    var erisim = musteri is not null && Pp.MusteriAcik(app, musteri);
                    var es = Pp.EslesmeBul(app, t.Id, portfoy.Id);
                    // Ids are copied into loop-scoped locals that the button closures capture.
                    long tid = t.Id;
                    long pid = portfoy.Id;
                    UIElement kisiIslem;
                    // These buttons send just this one listing to this row's request.
                    if (erisim)
                        kisiIslem = CY.Arayuz.Ui.Yatay(6d,
                            CY.Arayuz.Ui.Buton("WhatsApp", "basari", "whatsapp",
                                () => Gonder(app, tid, [pid], "whatsapp", () => Gezin(sekme, talepId, portfoyId, hepsi))),
                            CY.Arayuz.Ui.Buton("Telefonla", "ikincil", "telefon",
                                () => Gonder(app, tid, [pid], "telefon", () => Gezin(sekme, talepId, portfoyId, hepsi))));
                    else kisiIslem = CY.Arayuz.Ui.Yazi("Sorumlu: " + Pp.DanismanAdi(app, t["sorumlu_danisman_id"]), true, 11.5);
                    var bilgi = CY.Arayuz.Ui.Dikey(3,
                        PpArayuz.KisiVeTelefon(app, musteri),
                        CY.Arayuz.Ui.Yatay(4, CY.Arayuz.Ui.Baglanti(t.Metin("talep_no"), () => CY.Arayuz.Gezgin.Ac("talep", tid)),
                            CY.Arayuz.Ui.Yazi("· " + Pp.TalepOzet(app, t), true, 11.5)),
                        PpArayuz.Eksikler(s.Eksikler));
                    satirlar.Add([PpArayuz.SkorRozet(s.Skor), bilgi,
                        CY.Arayuz.Ui.SecimRozeti(app, "talep", "aciliyet", t["aciliyet"]),
                        es is not null ? CY.Arayuz.Ui.SecimRozeti(app, "eslesme", "durum", es["durum"]) : CY.Arayuz.Ui.Rozet("Gönderilmedi", "gri"), kisiIslem]);
                }
                var ustSatir = CY.Arayuz.Ui.Yatay(8, PpArayuz.PortfoyBaglanti(portfoy),
                    CY.Arayuz.Ui.Yazi("· " + Pp.KonumOzet(portfoy) + " ·", true, 13f, false, false),
                    PpArayuz.Kalin(CY.Veri.Tr.ParaBicim(portfoy["fiyat"])));
                // The table has a minimum width of 820, and its empty text shows when no request
                // reaches the minimum score.
                govde.Children.Add(CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Dikey(12, ustSatir,
                    CY.Arayuz.Ui.GenisTablo(CY.Arayuz.Ui.Tablo([new CY.Arayuz.TabloSutunu("Puan"), new CY.Arayuz.TabloSutunu("Kişi ve talep", false, "3*"),
                        new CY.Arayuz.TabloSutunu("Aciliyet"), new CY.Arayuz.TabloSutunu("Durum"), new CY.Arayuz.TabloSutunu(string.Empty)], satirlar,
                        null, null, "Bu portföye uygun aktif talep yok.", true), 820)), "Uygun talepler (" + satirlar.Count + ")"));
            }
        }
        // The weights listed in the hint add up to 100, matching the 0-100 range it states.
        govde.Children.Add(CY.Arayuz.Ui.Ipucu("Puan (0-100): ilçe/mahalle 30, bütçe 20, oda 15, m² 10, bina yaşı 10, site 5, eşya 5, kredi 5. "
            + "Ön koşullar: işlem türü, emlak tipi, il ve fiyatın azami bütçeyi en çok %10 aşması. WhatsApp mesajı adres ve mal sahibi bilgisi "
            + "içermez; gönderimler komisyon delil dosyasına girer."));

        var icerik = new CY.Arayuz.SayfaIcerigi(govde);
        // The scope button joins the page actions only on the pending tab, since the request tab
        // already places it beside its picker.
        if (sekme == "bekleyen" && kapsamDugmesi is not null) icerik.Aksiyonlar.Add(kapsamDugmesi);
        icerik.Aksiyonlar.Add(CY.Arayuz.Ui.Buton("Tüm eşleşmeler", "hayalet", "liste", () => CY.Arayuz.Gezgin.Liste("eslesme")));
        return icerik;
    }

    /// <summary>Bir talep için seçilebilir portföy listesi, kişiye özel iletme ve seçki belgesi üretme.</summary>
    static UIElement TalepFormu(CY.Veri.Uygulama app, CY.Veri.Kayit talep, List<Satir> satirlar, System.Action yenile)
    {
        // The customer is loaded once; the access flag gates both the per-row "Gösterme" button
        // and the send buttons.
        var musteri = app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", talep.Tam("musteri_id"));
        var erisim = musteri is not null && Pp.MusteriAcik(app, musteri);
        var talepId = talep.Id;
        var secimler = new List<System.Windows.Controls.CheckBox>();
        var tablo = new List<object[]>();
        foreach (var satir in satirlar)
        {
            var p = satir.Portfoy;
            // Tag carries the listing id, which Sec reads back when a button is clicked.
            var anahtar = new System.Windows.Controls.CheckBox { IsChecked = satir.Secili, Tag = p.Id, ToolTip = "Seç" };
            anahtar.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            secimler.Add(anahtar);
            var eslesme = satir.Eslesme;
            UIElement durum;
            if (eslesme is null) durum = CY.Arayuz.Ui.Rozet("Gönderilmedi", "gri");
            else
            {
                var durumYigin = CY.Arayuz.Ui.Dikey(3, CY.Arayuz.Ui.SecimRozeti(app, "eslesme", "durum", eslesme["durum"]));
                // The reason badge is added only while the match is still pending.
                if (eslesme.Metin("durum") == "yeni")
                    durumYigin.Children.Add(CY.Arayuz.Ui.SecimRozeti(app, "eslesme", "neden", eslesme["neden"]));
                durum = durumYigin;
            }
            var odaM2 = (Pp.OdaEtiket(p["oda_sayisi"]) + (Pp.M2(p) > 0 ? " · " + CY.Veri.Tr.SayiKisa(Pp.M2(p)) + " m²" : "")).Trim(' ', '·');
            var fiyat = CY.Arayuz.Ui.Dikey(2, PpArayuz.Kalin(CY.Veri.Tr.ParaBicim(p["fiyat"])));
            // The old price is struck through only when it is higher than the current one, that
            // is, after a price drop.
            if (p.Ondalik("onceki_fiyat") > p.Ondalik("fiyat"))
            {
                var eski = CY.Arayuz.Ui.Yazi(CY.Veri.Tr.ParaBicim(p["onceki_fiyat"]), true, 11.5, false, false);
                eski.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                eski.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                fiyat.Children.Add(eski);
            }
            fiyat.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            // Each child is right-aligned as well as the stack, so the struck-out old price lines
            // up under the current price.
            foreach (var fiyatOgesi in fiyat.Children.OfType<FrameworkElement>())
                fiyatOgesi.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            var skor = PpArayuz.SkorRozet(satir.Sonuc.Skor);
            var portfoyHucre = CY.Arayuz.Ui.Dikey(2, PpArayuz.PortfoyBaglanti(p), PpArayuz.Eksikler(satir.Sonuc.Eksikler));
            var konumHucre = PpArayuz.IkiSatir(Pp.KonumOzet(p), odaM2.Length > 0 ? odaM2 : null);
            // Offered only for a pending match whose customer the user can access.
            UIElement? ilgilenildi = eslesme?.Metin("durum") == "yeni" && erisim
                ? CY.Arayuz.Ui.Buton("Gösterme", "hayalet", "kapat", () => Ilgilenildi(app, eslesme.Id, yenile), "Bu portföyü bu müşteriye önermeyin")
                : null;
            // sırayla: seçim, skor, portföy, konum, fiyat, durum, işlem
            tablo.Add([anahtar, skor, portfoyHucre, konumHucre, fiyat, durum, ilgilenildi]);
        }
        var tabloGoruntu = CY.Arayuz.Ui.Tablo([new CY.Arayuz.TabloSutunu(string.Empty, false, "34"), new CY.Arayuz.TabloSutunu("Puan"),
            new CY.Arayuz.TabloSutunu("Portföy", false, "2.4*"), new CY.Arayuz.TabloSutunu("Konum", false, "1.3*"),
            new CY.Arayuz.TabloSutunu("Fiyat", true), new CY.Arayuz.TabloSutunu("Durum"), new CY.Arayuz.TabloSutunu(string.Empty)], tablo,
            null, null, "Uygun portföy yok.", true);
        // Without access, a note naming the responsible advisor replaces the three send buttons.
        UIElement edim;
        if (!erisim)
            edim = CY.Arayuz.Ui.Yazi("Sorumlu danışman: " + Pp.DanismanAdi(app, talep["sorumlu_danisman_id"]) + " — paylaşımı o yapabilir.", true, 13);
        else
            edim = PpArayuz.Dugmeler(
                CY.Arayuz.Ui.Buton("WhatsApp ile gönder", "basari", "whatsapp", () => Gonder(app, talepId, Sec(), "whatsapp", yenile), "Kişiye özel mesajla WhatsApp açılır; gönderim kaydedilir"),
                CY.Arayuz.Ui.Buton("Telefonla bildirildi", "ikincil", "telefon", () => Gonder(app, talepId, Sec(), "telefon", yenile)),
                CY.Arayuz.Ui.Buton("Seçki yazdır (adres gizli)", "hayalet", "yazdir", () => Gonder(app, talepId, Sec(), "secki", yenile)));
        var kisiUst = CY.Arayuz.Ui.Dikey(4, PpArayuz.KisiVeTelefon(app, musteri),
            CY.Arayuz.Ui.Yatay(4, CY.Arayuz.Ui.Baglanti(talep.Metin("talep_no"), () => CY.Arayuz.Gezgin.Ac("talep", talepId)),
                CY.Arayuz.Ui.Yazi("· " + Pp.TalepOzet(app, talep) + " · " + Pp.DanismanAdi(app, talep["sorumlu_danisman_id"]), true, 12f)));
        return CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Dikey(12, kisiUst,
            CY.Arayuz.Ui.GenisTablo(tabloGoruntu, 860),
            edim));

        // Reads the checkboxes at click time, so ticks changed after rendering are what gets sent;
        // being a local function, it can be declared after the return and still used by the
        // buttons.
        List<long> Sec() => [.. secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag)];
    }

    /// <summary>Seçili portföyleri WhatsApp, telefon ya da seçki ile gönderir ve gönderimi kaydeder.</summary>
    static void Gonder(CY.Veri.Uygulama app, long talepId, IReadOnlyList<long> pids, string islem, System.Action yenile)
    {
        // The write permission is checked before anything else; on failure the user is told and
        // nothing is refreshed.
        if (!app.Kimlik.Izin("eslesme", "yaz"))
        {
            app.Bildir("hata", "Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
            return;
        }
        // These outputs are filled inside the guarded block and acted on only after it completes,
        // so the link or PDF opens only after the send has been recorded.
        string? waAdres = null;
        CY.Belge.BelgeYazici? secki = null;
        // When Dene returns false, the method leaves without opening anything, announcing, or
        // refreshing.
        if (!PpArayuz.Dene(app, () =>
        {
            var talep = app.Bul("talep", talepId) ?? throw new CY.Veri.Hata("Talep bulunamadı.");
            var musteri = app.Bul("musteri", talep.Tam("musteri_id"));
            // Non-positive ids are dropped and duplicates removed: [5, 0, 5, 9] becomes [5, 9].
            var portfoyIdleri = pids.Where(x => x > 0).Distinct().ToList();
            if (portfoyIdleri.Count == 0) throw new CY.Veri.Hata("Göndermek için en az bir portföy seçin.");
            if (musteri is not null && !Pp.MusteriAcik(app, musteri))
                throw new CY.Veri.Hata("Bu kişi " + Pp.DanismanAdi(app, musteri["sorumlu_danisman_id"]) + " danışmanının sorumluluğunda; paylaşımı sorumlu danışman yapmalı.");
            // Listings that can no longer be found are left out of the message or document. The
            // send record still receives every id in portfoyIdleri.
            var portfoyler = portfoyIdleri.Select(id => app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", id)).Where(p => p is not null).Select(p => p!).ToList();
            switch (islem)
            {
                case "secki":
                    Pp.GonderimKaydet(app, talepId, portfoyIdleri, "secki");
                    secki = Secki(app, talep, musteri, portfoyler);
                    break;
                case "whatsapp":
                    // The phone number is checked before recording, so no WhatsApp send is
                    // recorded for a person who cannot be messaged.
                    if (musteri is null || CY.Veri.Cevir.Bos(musteri["telefon"])) throw new CY.Veri.Hata("Kişinin telefon numarası yok.");
                    Pp.GonderimKaydet(app, talepId, portfoyIdleri, "whatsapp");
                    waAdres = Pp.WaUrl(musteri["telefon"], Pp.WaMesaj(app, talep, portfoyler));
                    break;
                case "telefon":
                    // The count returned by the record call is what the success message reports.
                    var n = Pp.GonderimKaydet(app, talepId, portfoyIdleri, "telefon");
                    app.Bildir("basari", n + " portföy \"telefonla bildirildi\" olarak kaydedildi.");
                    break;
                // An unknown action throws after all checks but before any record is written.
                default: throw new CY.Veri.Hata("Bilinmeyen işlem.");
            }
        })) return;
        if (waAdres is not null) CY.Arayuz.Ileti.Baglanti(waAdres);
        // The file name ends with today's date.
        if (secki is not null) CY.Arayuz.DisaAktar.Pdf(app, secki, "portfoy-seckisi-" + CY.Veri.Tr.Bugun());
        CY.Arayuz.KayitIslemleri.Duyur("eslesme");
        yenile();
    }

    /// <summary>Seçki belgesi: kişiye özel liste, gizli adres.</summary>
    public static CY.Belge.BelgeYazici Secki(CY.Veri.Uygulama app, CY.Veri.Kayit talep, CY.Veri.Kayit? musteri, IReadOnlyList<CY.Veri.Kayit> portfoyler)
    {
        // The customer's name may be null when the customer record is missing.
        var belge = CY.Arayuz.BelgeServisi.Yazici(app, "Size özel portföy seçkisi", musteri?.Metin("ad_soyad"), null, CY.Veri.Saat.Bugun);
        // Text taken from records is passed through Kacis before it goes into the document.
        belge.Kutu("Sayın " + CY.Belge.BelgeBicim.Kacis(musteri?.Metin("ad_soyad")),
        [
            "Aradığınız kriterler: " + CY.Belge.BelgeBicim.Kacis(Pp.TalepOzet(app, talep)),
            "Kriterlerinize en uygun " + portfoyler.Count + " portföyümüzü aşağıda bilgilerinize sunarız.",
        ]);
        foreach (var p in portfoyler)
        {
            var etiketler = new List<string>();
            if (p.Tam("site_icinde") != 0) etiketler.Add("Site içinde");
            if (p.Tam("esyali") != 0) etiketler.Add("Eşyalı");
            if (p.Tam("krediye_uygun") != 0) etiketler.Add("Krediye uygun");
            if (Pp.Dolu(p["isitma"])) etiketler.Add(app.Goster("portfoy", "isitma", p["isitma"]));
            // Floor text appears only when the listing's floor is set; " / " and the building's
            // floor count are appended when that count is filled.
            var kat = Pp.Var(p["bulundugu_kat"]) ? Pp.KatMetni(p, "Bodrum", "Giriş / bahçe", ". kat") + (Pp.Dolu(p["kat_sayisi"]) ? " / " + p.Tam("kat_sayisi") : "") : "";
            var alan = (Pp.Dolu(p["brut_m2"]) ? CY.Veri.Tr.SayiKisa(p["brut_m2"]) + " m² brüt" : "")
                + (Pp.Dolu(p["net_m2"]) ? " · " + CY.Veri.Tr.SayiKisa(p["net_m2"]) + " m² net" : "");
            var ciftler = new List<(string, string)>
            {
                ("Konum", ((Pp.Dolu(p["il"]) ? p.Metin("il") + " / " : "") + Pp.KonumOzet(p)).Trim()),
                ("Nitelik", app.Goster("portfoy", "islem_turu", p["islem_turu"]) + " " + CY.Veri.Tr.TrKucuk(Pp.EmlakTipleri.TryGetValue(p.Metin("emlak_tipi"), out var tipAdi) ? tipAdi : "")),
            };
            if (Pp.Dolu(p["oda_sayisi"])) ciftler.Add(("Oda", Pp.OdaEtiket(p["oda_sayisi"])));
            if (Pp.M2(p) > 0) ciftler.Add(("Alan", alan.Trim(' ', '·')));
            if (kat.Length > 0) ciftler.Add(("Kat", kat));
            if (Pp.Var(p["bina_yasi"])) ciftler.Add(("Bina yaşı", p.Tam("bina_yasi").ToString(Inv)));
            if (etiketler.Count > 0) ciftler.Add(("Özellikler", string.Join(", ", etiketler)));
            if (p.Ondalik("aidat") > 0) ciftler.Add(("Aidat", CY.Veri.Tr.ParaBicim(p["aidat"])));
            // The price is wrapped in ** markers for emphasis and has the previous price appended
            // only after a drop.
            ciftler.Add(("Fiyat", "**" + CY.Veri.Tr.ParaBicim(p["fiyat"]) + "**"
                + (p.Ondalik("onceki_fiyat") > p.Ondalik("fiyat") ? " (önceki " + CY.Veri.Tr.ParaBicim(p["onceki_fiyat"]) + ")" : "")));
            var foto = Pp.Dolu(p["fotograf"]) ? app.DosyaYolu(p.Metin("fotograf")) : null;
            belge.Kutu(CY.Belge.BelgeBicim.Kacis(p.Metin("portfoy_no") + " — " + p.Metin("baslik")), kutu =>
            {
                // The photo is placed only if a path is set and the file exists, at size 160.
                if (foto is not null && System.IO.File.Exists(foto)) kutu.Gorsel(foto, 160);
                kutu.TanimTablosu(ciftler.Select(c => (c.Item1, CY.Belge.BelgeBicim.Kacis(c.Item2).Replace("\\*\\*", "**"))));
                // The description is shortened to 500 characters before escaping.
                if (Pp.Dolu(p["aciklama"])) kutu.Paragraf(CY.Belge.BelgeBicim.Kacis(CY.Veri.Tr.Kisalt(p.Metin("aciklama"), 500)));
            });
        }
        // The advisor is looked up only when the request names one; the closing note then adds the
        // name and, if present, the phone.
        var d = Pp.Dolu(talep["sorumlu_danisman_id"]) ? app.Bul("danisman", talep.Tam("sorumlu_danisman_id")) : null;
        var yetkiNo = Pp.YetkiBelgeNo(app);
        belge.Not("Gizlilik gereği açık adres ve mal sahibi bilgisi paylaşılmamıştır. Taşınmazları yerinde görmek için danışmanınızdan "
            + "randevu alınız; gösterim taşınmaz gösterme belgesiyle yapılır."
            + (d is null ? "" : " Danışmanınız: " + CY.Belge.BelgeBicim.Kacis(d.Metin("ad_soyad"))
                + (Pp.Dolu(d["telefon"]) ? " · " + CY.Veri.Tr.TelefonBicim(d.Metin("telefon")) : "") + ".")
            + (yetkiNo.Length > 0 ? " Yetki belge no: " + yetkiNo + "." : ""));
        return belge;
    }

    /// <summary>
    /// Sets a pending match's status to "ilgilenmedi" after the same write-permission check Gonder
    /// uses.
    /// </summary>
    static void Ilgilenildi(CY.Veri.Uygulama app, long eid, System.Action yenile)
    {
        if (!app.Kimlik.Izin("eslesme", "yaz")) { app.Bildir("hata", "Bu işlem için yetkiniz yok. Yöneticinizle görüşün."); return; }
        if (!PpArayuz.Dene(app, () =>
        {
            // A match that no longer exists is left alone: nothing is saved and no success message
            // is shown.
            if (app.Bul("eslesme", eid) is null) return;
            Pp.Sistemde(() => app.Kaydet("eslesme", new CY.Veri.Kayit { ["durum"] = "ilgilenmedi" }, eid));
            app.Bildir("basari", "Eşleşme \"ilgilenmedi\" olarak kapatıldı; fiyat düşerse yeniden bildirilir.");
        }))
            return;
        // As in Gonder, announcing and refreshing happen only after the guarded block reports
        // success.
        CY.Arayuz.KayitIslemleri.Duyur("eslesme");
        yenile();
    }
}
