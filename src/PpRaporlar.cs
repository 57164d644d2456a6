/*
 * Provides shared pieces for report pages: a date range read from page parameters and a period
 * filter bar with an Excel button. It also builds the advisor performance, request pool, customer
 * source conversion and rent collection reports. Each report reads its parameters from
 * SayfaBaglami and queries through app.Listele or app.Db. It builds formatted display rows and a
 * parallel list of raw rows for DisaAktar.Tablo, then returns a stacked UI. The filter bar writes
 * "bas" and "bit" back as yyyy-MM-dd and refreshes the page. TarihAraligi reads them again on the
 * next render.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>Analiz raporları: danışman performansı, talep havuzu, kaynak dönüşümü, m² fiyat endeksi, yetki sözleşmesi takibi ve kira tahsilatı.</summary>
public static partial class PpRaporlar
{
    /// <summary>
    /// Keeps number and date text independent of the user's culture, for example counts in table
    /// cells and date parameters.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The start defaults to varsayilanBas or 1 January of the current year, and the end defaults
    /// to today. A reversed range is swapped: bas=2024-05-10, bit=2024-03-01 returns (2024-03-01,
    /// 2024-05-10). The ordinal comparison orders these correctly because both are yyyy-MM-dd
    /// strings, the format Tarih parses.
    /// </summary>
    public static (string Bas, string Bit) TarihAraligi(SayfaBaglami b, string? varsayilanBas = null)
    {
        var bas = Alan.TarihCoz(Pp.Metin(b.Al("bas")))
                  ?? varsayilanBas ?? Saat.Bugun.Year.ToString(Inv) + "-01-01";
        var bit = Alan.TarihCoz(Pp.Metin(b.Al("bit"))) ?? Tr.Bugun();
        return string.CompareOrdinal(bas, bit) > 0 ? (bit, bas) : (bas, bit);
    }
    /// <summary>
    /// ParseExact throws on any format other than yyyy-MM-dd, so callers pass TarihAraligi output.
    /// </summary>
    static DateTime Tarih(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", Inv);
    public static UIElement Filtre(SayfaBaglami b, string bas, string bit, Action disaAktar)
    {
        var basGirdi = Ui.Tarih(null, Tarih(bas)); basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, Tarih(bit)); bitGirdi.Width = 150;
        var etiket = Ui.Yazi("Dönem", false, 13, true); etiket.VerticalAlignment = VerticalAlignment.Center;
        var sonek = Ui.Yazi("–", true); sonek.VerticalAlignment = VerticalAlignment.Center;
        // A cleared date picker keeps the previous value rather than removing the parameter.
        // Refresh then rebuilds the page with the new range.
        var uygula = Ui.Buton("Uygula", "ikincil", "filtre", () =>
        { b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
          b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
          b.Yenile(); });
        var excel = Ui.Buton("Excel'e aktar", "hayalet", "excel", disaAktar);
        var panel = new WrapPanel();
        foreach (var oge in new UIElement[] { etiket, basGirdi, sonek, bitGirdi, uygula, excel })
        {
            if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 10, 4);
            panel.Children.Add(oge);
        }
        return panel;
    }
    /// <summary>
    /// Converts decimal key/value pairs into the (label, double) tuples the bar chart takes.
    /// </summary>
    static IEnumerable<(string Ad, double Deger)> Grafik(IEnumerable<KeyValuePair<string, decimal>> veri) =>
        veri.Select(kv => (kv.Key, (double)kv.Value));
    // ═══════════ Danışman performans analizi ═══════════
    public static List<DanismanIstatistigi> DanismanIstatistik(Uygulama app, string bas, string bit)
    {
        // Each advisor costs about ten scalar queries, so the running time grows with the number
        // of advisors.
        var db = app.Db;
        var liste = new List<DanismanIstatistigi>();
        // Date-only columns are compared with bas/bit directly. Timestamp columns use the day's
        // start and end times, so the whole last day is included.
        var basZamani = bas + " 00:00:00"; var bitZamani = bit + " 23:59:59";
        // All advisors are listed alphabetically, including departed ones.
        foreach (var d in app.Listele("danisman", new Kosul(), "ad_soyad ASC"))
        {
            var id = d.Id;
            var portfoy = (int)db.DegerTam("SELECT COUNT(*) FROM `portfoy` WHERE `portfoyu_getiren_id` = ? AND `kayit_tarihi` BETWEEN ? AND ?", id, bas, bit);
            var talep = (int)db.DegerTam("SELECT COUNT(*) FROM `talep` WHERE `sorumlu_danisman_id` = ? AND `olusturma` BETWEEN ? AND ?", id, basZamani, bitZamani);
            var gonderim = (int)db.DegerTam("SELECT COUNT(*) FROM `eslesme` WHERE `danisman_id` = ? AND `gonderim_tarihi` BETWEEN ? AND ?", id, basZamani, bitZamani);
            // Counts the places shown (kalem rows), not the showing sessions themselves.
            var gosterim = (int)db.DegerTam("SELECT COUNT(*) FROM `yer_gosterme_kalem` k JOIN `yer_gosterme` y ON y.`id` = k.`yer_gosterme_id` WHERE y.`danisman_id` = ? AND y.`tarih` BETWEEN ? AND ?", id, basZamani, bitZamani);
            var teklif = (int)db.DegerTam("SELECT COUNT(*) FROM `teklif` WHERE `danisman_id` = ? AND `teklif_tarihi` BETWEEN ? AND ?", id, bas, bit);
            // DISTINCT keeps a transaction with several share rows for the same advisor from being
            // counted more than once.
            var kapanis = (int)db.DegerTam(
                "SELECT COUNT(DISTINCT i.`id`) FROM `islem` i JOIN `komisyon_paylasim` k ON k.`islem_id` = i.`id` " +
                "WHERE k.`danisman_id` = ? AND i.`durum` = 'tamamlandi' AND i.`islem_tarihi` BETWEEN ? AND ?", id, bas, bit);
            // Prim is the advisor's own share amounts on non-cancelled transactions dated in the
            // period.
            var prim = db.DegerOndalik(
                "SELECT COALESCE(SUM(k.`tutar`),0) FROM `komisyon_paylasim` k JOIN `islem` i ON i.`id` = k.`islem_id` " +
                "WHERE k.`danisman_id` = ? AND i.`durum` <> 'iptal' AND i.`islem_tarihi` BETWEEN ? AND ?", id, bas, bit);
            // This sum has no date filter. It covers every pending share on completed
            // transactions, whatever the selected period.
            var odenmemis = db.DegerOndalik(
                "SELECT COALESCE(SUM(k.`tutar`),0) FROM `komisyon_paylasim` k JOIN `islem` i ON i.`id` = k.`islem_id` " +
                "WHERE k.`danisman_id` = ? AND i.`durum` = 'tamamlandi' AND k.`odeme_durumu` = 'bekliyor'", id);
            var gunSayisi = Tr.GunFarki(bas, bit);
            // Ciro adds the full service fee of each transaction the advisor has a share in, not
            // the share itself. The IN clause counts each transaction once, but a transaction
            // shared by two advisors counts fully for both.
            var ciro = db.DegerOndalik(
                "SELECT COALESCE(SUM(i.`toplam_hizmet_bedeli`),0) FROM `islem` i " +
                "WHERE i.`durum` <> 'iptal' AND i.`islem_tarihi` BETWEEN ? AND ? " +
                "AND i.`id` IN (SELECT k.`islem_id` FROM `komisyon_paylasim` k WHERE k.`danisman_id` = ?)", bas, bit, id);
            // The month count is days / 30.4 rounded, with a minimum of 1. A 90-day span gives
            // ≈2.96 → 3, so a monthly target of 100,000 becomes 300,000.
            var aylar = Math.Max(1, (int)Pp.Yuvarla(gunSayisi / 30.4));
            var hedef = d.Ondalik("aylik_ciro_hedefi") * aylar;
            // The achievement percentage is null when there is no target, and otherwise ciro /
            // hedef × 100 rounded to 1 decimal.
            liste.Add(new DanismanIstatistigi(id, d.Metin("ad_soyad"), d.Metin("durum"), portfoy, talep, gonderim, gosterim, teklif, kapanis,
                ciro, prim, odenmemis, hedef, hedef > 0 ? Pp.Yuvarla(ciro / hedef * 100, 1) : null));
        }
        return liste;
    }
    public static object Danisman(Uygulama app, SayfaBaglami b)
    {
        // All statistics are computed first. An advisor user is then filtered down to their own
        // row.
        var (bas, bit) = TarihAraligi(b);
        var liste = DanismanIstatistik(app, bas, bit);
        // Bir danışman girişi yalnızca kendi satırını görür.
        if (Pp.Rol(app) == "danisman")
        {
            var benim = Pp.BenimDanisman(app);
            liste = liste.Where(d => d.Id == benim).ToList();
        }
        // At 100% or more the badge is green, from 60% it is yellow, and below that it is red.
        const decimal yesilEsik = 100, sariEsik = 60;

        var basliklar = new[] { "Danışman", "Yeni portföy", "Yeni talep", "Gönderim", "Gösterim", "Teklif", "Kapanış", "Ciro (hizmet bedeli)", "Hedef %", "Prim", "Ödenmemiş prim" };
        var satirlar = new List<object[]>();
        var duz = new List<IReadOnlyList<object>>();
        foreach (var l in liste)
        {
            // Departed advisors keep their link but get a grey "Ayrıldı" badge.
            UIElement hucre = l.Durum == "ayrildi"
                ? Ui.Yatay(6,
                    Ui.Baglanti(l.Ad, () => Gezgin.Ac("danisman", l.Id)), Ui.Rozet("Ayrıldı", "gri"))
                : Ui.Baglanti(l.Ad, () => Gezgin.Ac("danisman", l.Id));
            UIElement gerceklesme = l.Gerceklesme is { } g
                ? Ui.Rozet("%" + Tr.SayiKisa(l.Gerceklesme), g >= yesilEsik ? "yesil" : g >= sariEsik ? "sari" : "kirmizi")
                : PpArayuz.Tire();
            // Stays null when nothing is unpaid and is put into the row as such. A positive amount
            // is drawn with the warning brush.
            TextBlock? odenmemis = null;
            if (l.Odenmemis > 0)
            {
                odenmemis = Ui.Yazi(Tr.ParaBicim(l.Odenmemis));
                odenmemis.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
            }
            satirlar.Add(new object[] { hucre, l.Portfoy.ToString(Inv), l.Talep.ToString(Inv), l.Gonderim.ToString(Inv), l.Gosterim.ToString(Inv), l.Teklif.ToString(Inv), PpArayuz.Kalin(l.Kapanis.ToString(Inv)),
                        Tr.ParaBicim(l.Ciro), gerceklesme, PpArayuz.Kalin(Tr.ParaBicim(l.Prim)), odenmemis! });
            // The export marks departed advisors in the name. Missing percentages become "—" and a
            // zero unpaid amount becomes null.
            duz.Add(new object[] { l.Ad + (l.Durum == "ayrildi" ? " (ayrıldı)" : string.Empty),
                        l.Portfoy, l.Talep, l.Gonderim, l.Gosterim, l.Teklif, l.Kapanis, l.Ciro,
                        l.Gerceklesme is { } g2 ? "%" + Tr.SayiKisa(g2) : "—", l.Prim, l.Odenmemis > 0 ? l.Odenmemis : null });
        }
        // The totals row leaves ciro and target % empty and sums every other column. It is omitted
        // when the list is empty.
        object[] toplam = liste.Count > 0
            ? new object[] { PpArayuz.Kalin("Toplam"), liste.Sum(d => d.Portfoy).ToString(Inv), liste.Sum(d => d.Talep).ToString(Inv),
                        liste.Sum(d => d.Gonderim).ToString(Inv), liste.Sum(d => d.Gosterim).ToString(Inv), liste.Sum(d => d.Teklif).ToString(Inv),
                        PpArayuz.Kalin(liste.Sum(d => d.Kapanis).ToString(Inv)),
                        string.Empty, string.Empty,
                        PpArayuz.Kalin(Tr.ParaBicim(liste.Sum(d => d.Prim))), Tr.ParaBicim(liste.Sum(d => d.Odenmemis)) }
            : null;
        var sutunlar = new[]
        {
            new TabloSutunu("Danışman", false, "1.6*", 140), new TabloSutunu("Yeni portföy", true), new TabloSutunu("Yeni talep", true),
            new TabloSutunu("Gönderim", true), new TabloSutunu("Gösterim", true), new TabloSutunu("Teklif", true), new TabloSutunu("Kapanış", true),
            new TabloSutunu("Ciro (hizmet bedeli)", true), new TabloSutunu("Hedef %", true), new TabloSutunu("Prim", true), new TabloSutunu("Ödenmemiş prim", true),
        };
        var ust = Ui.Dikey(14, Filtre(b, bas, bit, () => DisaAktar.Tablo(app, "danisman-performansi-" + Tr.Bugun(), "Danışman performansı", basliklar, duz)));
        if (liste.Count > 0)
        {
            // The bar chart appears only when at least one advisor has a positive prim.
            if (liste.Sum(d => d.Prim) > 0) ust.Children.Add(Ui.CubukGrafik(liste.Select(d => (d.Ad, (double)d.Prim)), "para", 180));
        }
        ust.Children.Add(Ui.GenisTablo(Ui.Tablo(sutunlar, satirlar, toplam, emptyText: "Danışman kaydı yok."), 1050));
        return Ui.Dikey(12,
            Ui.Kart(ust),
            Ui.Ipucu("Kapanış ve ciro: danışmanın paylaşım satırı bulunan işlemler. Prim: işlem tarihine göre danışmana ayrılan pay (iptal hariç). Hedef: danışman kartındaki aylık ciro hedefi × dönemdeki ay sayısı."));
    }

    // ═══════════ Talep havuzu analizi ═══════════
    public static object TalepHavuzu(Uygulama app, SayfaBaglami b)
    {
        // Only active requests count. Every percentage below is relative to this total.
        var talepler = app.Listele("talep", new Kosul { ["durum"] = "aktif" });
        // Bütçe aralıkları satılık (milyon ₺) ve kiralık (bin ₺) için ayrı.
        var butceAraliklari = new Dictionary<string, (decimal Alt, string Etiket)[]>
        {
            // Lower bounds must be ascending, because the loop keeps the last band the budget
            // reaches. A sale budget of 5,000,000 passes 0, 2M and 4M and lands in "4 – 7 milyon
            // ₺". Exactly 4,000,000 also lands there.
            ["satilik"] = new[] { (0m, "2 milyon ₺ altı"), (2000000m, "2 – 4 milyon ₺"), (4000000m, "4 – 7 milyon ₺"), (7000000m, "7 – 12 milyon ₺"), (12000000m, "12 milyon ₺ üstü") },
            ["kiralik"] = new[] { (0m, "15.000 ₺ altı"), (15000m, "15.000 – 25.000 ₺"), (25000m, "25.000 – 40.000 ₺"), (40000m, "40.000 ₺ üstü") },
        };
        var butceDagilimi = new Dictionary<string, int>(StringComparer.Ordinal);
        // Ordered dictionaries keep first-seen order. The room table is shown in that order, and
        // districts are later sorted by count.
        var ilceDagilimi = new OrderedDictionary<string, int>(StringComparer.Ordinal);
        var odaDagilimi = new OrderedDictionary<string, int>(StringComparer.Ordinal);
        var acikTalepler = new List<Kayit>();
        foreach (var t in talepler)
        {
            var tur = t.Metin("aranan_islem") == "kiralik" ? "kiralik" : "satilik";
            var butce = t.Ondalik("max_butce");
            var araligi = "Bütçe belirtilmemiş";
            // A budget of zero or none is counted as "Bütçe belirtilmemiş" under its sale or
            // rental prefix.
            if (butce > 0)
                foreach (var (alt, etiket) in butceAraliklari[tur]) if (butce >= alt) araligi = etiket;
            Arttir(butceDagilimi, (tur == "kiralik" ? "Kiralık · " : "Satılık · ") + araligi);
            // Each district a request lists is counted once, so district counts, and their
            // percentages, can add up to more than the number of requests. A request with no
            // districts counts under "(ilçe fark etmez)".
            foreach (var ilce in Pp.ListeAyir(t["ilceler"]).Count > 0 ? Pp.ListeAyir(t["ilceler"]) : new List<string> { "(ilçe fark etmez)" }) Arttir(ilceDagilimi, Pp.IlkBuyuk(ilce));
            // Birden fazla oda seçeneği (2+1, 3+1…) aynı talebin içinde virgülle duruyor.
            foreach (var oda in t.Metin("oda_sayilari").Split(',').Where(x => x.Length > 0 && x != "0").ToList() is { Count: > 0 } odalar ? odalar : new List<string> { "_" })
                Arttir(odaDagilimi, oda == "_" ? "(belirtilmemiş)" : Pp.OdaEtiket(oda));
            // A request for which Pp.TalepIcinPortfoyler returns no portfolio is counted as unmet.
            // This runs one match lookup per request.
            if (Pp.TalepIcinPortfoyler(app, t).Count == 0) acikTalepler.Add(t);
        }
        // Bölgeye göre portföy açığı — karşılanmayan talep en yoğun hangi ilçelerde toplanmış.
        var bolgeDagilimi = new OrderedDictionary<string, int>(StringComparer.Ordinal);
        var satirlar = new List<object[]>();
        var acikDuz = new List<IReadOnlyList<object>>();
        foreach (var t in acikTalepler)
        {
            foreach (var ilce in Pp.ListeAyir(t["ilceler"]).Count > 0 ? Pp.ListeAyir(t["ilceler"]) : new List<string> { "(ilçe fark etmez)" })
                Arttir(bolgeDagilimi, Pp.IlkBuyuk(ilce));
            // The id is copied for the link closure.
            var tid = t.Id;
            var musteri = app.GorunumAdi("musteri", t.Tam("musteri_id"));
            var ozet = Pp.TalepOzet(app, t);
            var danisman = Pp.DanismanAdi(app, t["sorumlu_danisman_id"]);
            satirlar.Add(new object[] { Ui.Baglanti(t.Metin("talep_no"), () => Gezgin.Ac("talep", tid)), musteri, ozet, danisman });
            acikDuz.Add(new object[] { t.Metin("talep_no"), musteri, ozet, danisman });
        }
        // The budget breakdown is ordered by its label text. The district and gap tables are
        // ordered by descending count.
        var dokum = Ui.Izgara(new UIElement[]
        {
            DokumTablosu(butceDagilimi.OrderBy(kv => kv.Key, StringComparer.Ordinal), "Bütçe aralığı"),
            DokumTablosu(ilceDagilimi.OrderByDescending(kv => kv.Value), "İlçe"),
            DokumTablosu(odaDagilimi, "Oda"),
            DokumTablosu(bolgeDagilimi.OrderByDescending(kv => kv.Value), "Portföy açığı olan bölge"),
        }, 2, 16, 360);
        var excel = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "karsilanmayan-talepler-" + Tr.Bugun(), "Karşılanmayan talepler", new[] { "Talep", "Kişi", "Kriterler", "Danışman" }, acikDuz));
        return Ui.Dikey(16,
            Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Aktif talep", talepler.Count.ToString(Inv), "hedef", "mor"),
                Ui.Istatistik("Uygun portföyü olan", (talepler.Count - acikTalepler.Count).ToString(Inv), "onay", "yesil"),
                Ui.Istatistik("Karşılanmayan talep", acikTalepler.Count.ToString(Inv), "uyari", "kirmizi", "Eşleşme eşiği: " + Pp.Esik(app) + " puan"),
            }, 3, 16, 200),
            dokum,
            Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Talep"), new TabloSutunu("Kişi"), new TabloSutunu("Kriterler", false, "2.4*"), new TabloSutunu("Danışman") },
                satirlar, emptyText: "Tüm aktif taleplerin en az bir uygun portföyü var."), "Uygun portföyü olmayan talepler (" + satirlar.Count + ")", excel));
        // The share column is count / active requests × 100. The guard gives 0 when there are no
        // active requests.
        UIElement DokumTablosu(IEnumerable<KeyValuePair<string, int>> veri, string baslik)
        {
            var dokumSatirlari = veri.Select(kv => new object[] { kv.Key, kv.Value.ToString(Inv), "%" + Tr.SayiKisa(talepler.Count > 0 ? (decimal)kv.Value / talepler.Count * 100 : 0) }).ToList();
            return Ui.Kart(Ui.Tablo(new[] { new TabloSutunu(baslik), new TabloSutunu("Talep", true), new TabloSutunu("Pay", true) }, dokumSatirlari, emptyText: "Aktif talep yok."), baslik);
        }
        // Adds one to the key's count, starting from 0 for a new key.
        static void Arttir(IDictionary<string, int> dict, string k) => dict[k] = (dict.TryGetValue(k, out var n) ? n : 0) + 1;
    }

    // ═══════════ Müşteri kaynak dönüşümü ═══════════
    public static object Kaynak(Uygulama app, SayfaBaglami b)
    {
        // The default period starts on 1 January of the previous year, wider than the other
        // reports.
        var (bas, bit) = TarihAraligi(b, (Saat.Bugun.Year - 1).ToString(Inv) + "-01-01");
        var db = app.Db;
        var basZamani = bas + " 00:00:00"; var bitZamani = bit + " 23:59:59";
        var basliklar = new[] { "Kaynak", "Kişi", "Talep", "Gösterim", "Kapanış", "Hizmet bedeli", "Dönüşüm" };
        var satirlar = new List<object[]>();
        var duz = new List<IReadOnlyList<object>>();
        var grafik = new List<(string Ad, double Deger)>();
        // A final entry with an empty code covers customers whose source is NULL.
        foreach (var (kod, etiket) in Pp.Kaynaklar.Append(new KeyValuePair<string, string>(string.Empty, "(Belirtilmemiş)")))
        {
            // The empty code uses IS NULL with no parameter. Every other source binds its code as
            // the first placeholder.
            var kosul = kod.Length == 0 ? "`kaynak` IS NULL" : "`kaynak` = ?";
            var p = kod.Length == 0 ? new List<object>() : new List<object> { kod };
            // Puts the source parameter ahead of the dates, matching placeholder order, since the
            // source condition appears before the BETWEEN in each query.
            List<object> Ek(params object[] baska) { var l = new List<object>(p); l.AddRange(baska); return l; }
            var musteri = (int)db.DegerTam("SELECT COUNT(*) FROM `musteri` WHERE " + kosul + " AND `olusturma` BETWEEN ? AND ?", Ek(basZamani, bitZamani));
            var altsorgu = "SELECT `id` FROM `musteri` WHERE " + kosul;
            // Requests and showings are counted for customers from this source whatever their own
            // creation date. Only the request or showing must fall in the period.
            var talep = (int)db.DegerTam("SELECT COUNT(*) FROM `talep` WHERE `musteri_id` IN (" + altsorgu + ") AND `olusturma` BETWEEN ? AND ?", Ek(basZamani, bitZamani));
            var gosterim = (int)db.DegerTam("SELECT COUNT(*) FROM `yer_gosterme` WHERE `musteri_id` IN (" + altsorgu + ") AND `tarih` BETWEEN ? AND ?", Ek(basZamani, bitZamani));
            // Kapanış: alıcı ya da satıcı tarafı bu kaynaktan gelen tamamlanmış işlem.
            var kosulIslem = "FROM `islem` WHERE `durum` = 'tamamlandi' AND `islem_tarihi` BETWEEN ? AND ? AND (`alici_id` IN (" + altsorgu + ") OR `satici_id` IN (" + altsorgu + "))";
            // The transaction SQL has the dates first and then two copies of the source subquery,
            // so the parameters are bas, bit, source, source. For the NULL source only the dates
            // remain.
            var islemParametreleri = new List<object> { bas, bit }; islemParametreleri.AddRange(p); islemParametreleri.AddRange(p);
            var kapanis = (int)db.DegerTam("SELECT COUNT(*) " + kosulIslem, islemParametreleri);
            var hizmet = db.DegerOndalik("SELECT COALESCE(SUM(`toplam_hizmet_bedeli`),0) " + kosulIslem, islemParametreleri);
            // Sources with no customers, requests, showings or closings in the period are left out
            // of the table and chart.
            if (musteri + talep + gosterim + kapanis == 0) continue;
            // Closings count transactions from this source's customers of any age, while the
            // customer count covers only the period, so conversion can exceed 100%. For example, 4
            // closings against 20 customers gives %20.
            var donusum = musteri > 0 ? "%" + Tr.SayiKisa((decimal)kapanis / musteri * 100) : "—";
            satirlar.Add(new object[] { etiket, musteri.ToString(Inv), talep.ToString(Inv), gosterim.ToString(Inv), PpArayuz.Kalin(kapanis.ToString(Inv)), Tr.ParaBicim(hizmet), donusum });
            duz.Add(new object[] { etiket, musteri, talep, gosterim, kapanis, hizmet, donusum });
            // The bar chart plots new customers per source, not closings.
            grafik.Add((etiket, musteri));
        }
        var ust = Ui.Dikey(14, Filtre(b, bas, bit, () => DisaAktar.Tablo(app, "musteri-kaynak-donusumu-" + Tr.Bugun(), "Kaynak dönüşümü", basliklar, duz)));
        if (grafik.Count > 0) ust.Children.Add(Ui.CubukGrafik(grafik, "sayi", 180));
        ust.Children.Add(Ui.Tablo(new[] { new TabloSutunu("Kaynak", false, "1.6*"), new TabloSutunu("Kişi", true), new TabloSutunu("Talep", true), new TabloSutunu("Gösterim", true), new TabloSutunu("Kapanış", true), new TabloSutunu("Hizmet bedeli", true), new TabloSutunu("Dönüşüm", true) },
            satirlar, null, null, "Seçilen dönemde kayıt yok.", true, null, true));
        return Ui.Dikey(12,
            Ui.Kart(ust),
            Ui.Ipucu("Kişi ve talep: kayıt tarihine göre. Kapanış: alıcı ya da satıcı tarafı bu kaynaktan gelen tamamlanmış işlemler. Dönüşüm = kapanış / kişi."));
    }
    // ═══════════ Kira tahsilat özeti ═══════════
    public static object KiraTahsilat(Uygulama app, SayfaBaglami b)
    {
        // The selected dates are compared by month only: bas[..7] and bit[..7] give yyyy-MM. A
        // range starting 2024-03-15 therefore includes all of March.
        var (bas, bit) = TarihAraligi(b);
        var basliklar = new[] { "Sözleşme", "Kiracı", "Kiraya veren", "Dönem", "Tahakkuk", "Ödenen", "Kalan", "Yönetim bedeli", "Aktarılacak" };
        var satirlar = new List<object[]>();
        var duz = new List<IReadOnlyList<object>>();
        decimal tToplam = 0, tOdenen = 0, tKalan = 0, tYonetim = 0, tAktar = 0;
        foreach (var s in app.Listele("kira_sozlesmesi", new Kosul(), "sozlesme_no ASC"))
        {
            var tahakkuklar = app.Listele("kira_tahakkuk", new Kosul { ["kira_sozlesmesi_id"] = s.Id, ["donem >="] = bas[..7], ["donem <="] = bit[..7] }, "donem ASC");
            // Contracts with no accrual in the period are skipped and add nothing to the totals.
            if (tahakkuklar.Count == 0) continue;
            decimal toplam = tahakkuklar.Sum(t => t.Ondalik("toplam")), odenen = tahakkuklar.Sum(t => t.Ondalik("odenen")), kalan = tahakkuklar.Sum(t => t.Ondalik("kalan"));
            decimal yonetim = tahakkuklar.Sum(t => t.Ondalik("yonetim_bedeli")), aktar = tahakkuklar.Sum(t => t.Ondalik("aktarilacak"));
            // The grand totals grow only from contracts that produced a row, so they match the
            // table.
            tToplam += toplam; tOdenen += odenen; tKalan += kalan; tYonetim += yonetim; tAktar += aktar;
            var sid = s.Id;
            var kiraci = app.GorunumAdi("musteri", s.Tam("kiraci_id"));
            var veren = app.GorunumAdi("musteri", s.Tam("kiraya_veren_id"));
            // Accruals are sorted by period, so the first and last give the covered range. A
            // single period shows one name.
            var donem = Pp.DonemAdi(tahakkuklar[0]["donem"]) + (tahakkuklar.Count > 1 ? " – " + Pp.DonemAdi(tahakkuklar[^1]["donem"]) : string.Empty);
            // The remainder is bolded only above 0.009, so sub-kuruş leftovers from rounding are
            // not highlighted.
            satirlar.Add(new object[] { Ui.Baglanti(s.Metin("sozlesme_no"), () => Gezgin.Ac("kira_sozlesmesi", sid)), kiraci, veren, donem,
                Tr.ParaBicim(toplam), Tr.ParaBicim(odenen), kalan > 0.009m ? PpArayuz.Kalin(Tr.ParaBicim(kalan)) : Tr.ParaBicim(kalan), Tr.ParaBicim(yonetim), Tr.ParaBicim(aktar) });
            duz.Add(new object[] { s.Metin("sozlesme_no"), kiraci, veren, donem, toplam, odenen, kalan, yonetim, aktar });
        }
        // The totals row appears only when at least one contract row exists.
        object[]? toplamSatiri = satirlar.Count > 0
            ? new object[] { PpArayuz.Kalin("Toplam"), string.Empty, string.Empty, string.Empty, Tr.ParaBicim(tToplam), Tr.ParaBicim(tOdenen), PpArayuz.Kalin(Tr.ParaBicim(tKalan)), Tr.ParaBicim(tYonetim), PpArayuz.Kalin(Tr.ParaBicim(tAktar)) }
            : null;
        var sutunlar = new[]
        {
            new TabloSutunu("Sözleşme"), new TabloSutunu("Kiracı", false, "1.4*"), new TabloSutunu("Kiraya veren", false, "1.4*"), new TabloSutunu("Dönem"),
            new TabloSutunu("Tahakkuk", true), new TabloSutunu("Ödenen", true), new TabloSutunu("Kalan", true), new TabloSutunu("Yönetim bedeli", true), new TabloSutunu("Aktarılacak", true),
        };
        var ust = Ui.Dikey(14, Filtre(b, bas, bit, () => DisaAktar.Tablo(app, "kira-tahsilat-" + Tr.Bugun(), "Kira tahsilat", basliklar, duz)));
        ust.Children.Add(Ui.GenisTablo(Ui.Tablo(sutunlar, satirlar, toplamSatiri, emptyText: "Seçilen dönemde kira tahakkuku yok."), 1000));
        return Ui.Dikey(12,
            Ui.Kart(ust),
            Ui.Ipucu("Dönemi seçilen aralığa düşen tahakkuklar. Aktarılacak: ödenen tutardan yönetim bedeli düşülerek mal sahibine geçecek tutar (en az 0)."));
    }
}
