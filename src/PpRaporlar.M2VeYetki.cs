/*
 * Builds two report pages. The first is a price-per-m² index broken down by district,
 * neighbourhood and property type, which sets listing prices of sale or rental portfolios against
 * the realised prices of completed transactions. The second tracks signed authorisation contracts,
 * grouped into expiry and missing-document sections. Both pages read records through app.Listele
 * and raw SQL on app.Db. Each builds display rows with links and badges, and a parallel list of
 * plain rows that the Excel button passes to DisaAktar.Tablo. Choosing sale or rental on the index
 * writes the "islem" parameter and refreshes the page, which runs M2Endeksi again with the new
 * value.
 */
namespace PortfoyPusula;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
public static partial class PpRaporlar
{
    /// <summary>
    /// Holds the per-m² values of one district|neighbourhood|type key: Ilan gets fiyat/m² of active
    /// or optioned portfolios, Gercek gets transaction amount/m², and Pazarlik gets one discount
    /// percentage per completed transaction.
    /// </summary>
    sealed class M2Grubu
    {
        public List<decimal> Ilan { get; } = new();
        public List<decimal> Gercek { get; } = new();
        public List<decimal> Pazarlik { get; } = new();
    }
    public static object M2Endeksi(Uygulama app, SayfaBaglami b)
    {
        // İlçe › mahalle › emlak tipi kırılımı; aktif ilanlar ilan fiyatı/m²'si, tamamlanan işlemler bedel/m².
        var tur = b.Al("islem") == "kiralik" ? "kiralik" : "satilik";
        // Returns null for an empty list, so the cell shows "—" and the export gets null instead
        // of dividing by zero.
        decimal? Ort(List<decimal> x) => x.Count > 0 ? x.Sum() / x.Count : null;
        var basliklar = new[] { "İlçe", "Mahalle", "Tip", "Aktif ilan", "İlan m² fiyatı", "Gerçekleşen", "Gerçekleşen m² fiyatı", "Pazarlık payı" };
        // The ordinal sorted dictionary makes the table rows come out ordered by the key string:
        // district first, then neighbourhood, then type code.
        var grup = new SortedDictionary<string, M2Grubu>(StringComparer.Ordinal);
        M2Grubu GrupAl(Kayit p)
        {
            // Empty district or neighbourhood becomes "—". Splitting on '|' when the rows are
            // built recovers the three parts in this same order.
            var anahtar = (Pp.Dolu(p["ilce"]) ? p.Metin("ilce") : "—") + "|" + (Pp.Dolu(p["mahalle"]) ? p.Metin("mahalle") : "—") + "|" + p.Metin("emlak_tipi");
            if (!grup.TryGetValue(anahtar, out var g)) grup[anahtar] = g = new M2Grubu();
            return g;
        }
        // The devren variants are counted together with the plain sale or rental type.
        var turler = tur == "kiralik" ? new[] { "kiralik", "devren_kiralik" } : new[] { "satilik", "devren_satilik" };
        foreach (var p in app.Listele("portfoy", new Kosul { ["islem_turu"] = turler }))
        {
            var m2 = Pp.M2(p);
            if (m2 <= 0 || p.Ondalik("fiyat") <= 0) continue;
            // The group is created before the status check, so a portfolio in another status still
            // produces a row, with 0 active listings and "—" as its listing price.
            var g = GrupAl(p);
            if (p.Metin("durum") is "aktif" or "opsiyonlu") g.Ilan.Add(p.Ondalik("fiyat") / m2);
        }
        // Gerçekleşen fiyat: işlem bedeli / portföyün m²'si.
        foreach (var z in app.Db.Satirlar(
                     "SELECT i.`islem_bedeli`, p.* FROM `islem` i JOIN `portfoy` p ON p.`id` = i.`portfoy_id` " +
                     "WHERE i.`durum` = 'tamamlandi' AND i.`islem_turu` = ?", tur == "kiralik" ? "kiralama" : "satis"))
        {
            // Each joined row carries the portfolio's own columns through p.*, so Pp.M2 and GrupAl
            // read it like a portfolio. Rows whose m² is not positive are skipped to avoid
            // dividing by zero.
            var m2 = Pp.M2(z);
            if (m2 <= 0) continue;
            var g = GrupAl(z);
            g.Gercek.Add(z.Ondalik("islem_bedeli") / m2);
            // The listing price is onceki_fiyat when it is filled, otherwise the current fiyat.
            // For a listing of 1,000,000 and a transaction of 950,000 the discount is 50,000 /
            // 1,000,000 × 100 = 5. A sale above the listing price gives a negative value.
            var ilan = Pp.Dolu(z["onceki_fiyat"]) ? z.Ondalik("onceki_fiyat") : z.Ondalik("fiyat");
            if (ilan > 0) g.Pazarlik.Add((ilan - z.Ondalik("islem_bedeli")) / ilan * 100);
        }
        // satirlar holds formatted cells for the screen and duz holds raw values for the export.
        // The next three collections build the bar chart.
        var satirlar = new List<object[]>();
        var duz = new List<IReadOnlyList<object>>();
        var grafik = new List<(string Ad, double Deger)>();
        var gorulenGrafik = new HashSet<string>(StringComparer.Ordinal);
        var grafikIlan = new Dictionary<string, List<decimal>>(StringComparer.Ordinal);
        foreach (var (anahtar, g) in grup)
        {
            var p = anahtar.Split('|');
            var ilce = p[0]; var mahalle = p[1]; var emlakTipi = p[2];
            var ilanOrt = Ort(g.Ilan); var gercekOrt = Ort(g.Gercek); var pazarlikOrt = Ort(g.Pazarlik);
            // The type code is shown by its display name when Pp.EmlakTipleri knows it, otherwise
            // as the raw code.
            string tipAdi = Pp.EmlakTipleri.TryGetValue(emlakTipi, out var ad) ? ad : emlakTipi;
            satirlar.Add(new object[] { ilce, mahalle, tipAdi, g.Ilan.Count.ToString(Inv), ilanOrt is { } ilanM2 ? Tr.ParaBicim(ilanM2) : "—",
                g.Gercek.Count.ToString(Inv), gercekOrt is { } gercekM2 ? PpArayuz.Kalin(Tr.ParaBicim(gercekM2)) : "—", pazarlikOrt is { } pazarlik ? "%" + Tr.SayiKisa(pazarlik) : "—" });
            // The export gets unformatted numbers, with m² prices rounded to 2 decimals and the
            // discount to 1.
            duz.Add(new object[] { ilce, mahalle, tipAdi, g.Ilan.Count, ilanOrt is { } ilanYuvarlak ? Pp.Yuvarla(ilanYuvarlak, 2) : null, g.Gercek.Count, gercekOrt is { } gercekYuvarlak ? Pp.Yuvarla(gercekYuvarlak, 2) : null,
                pazarlikOrt is { } pazarlikYuvarlak ? Pp.Yuvarla(pazarlikYuvarlak, 1) : null });
            // Only groups that have active listings feed the chart. Realised prices appear in the
            // table alone.
            if (ilanOrt is { } orta)
            {
                // The bar label is the neighbourhood, or the district when the neighbourhood is
                // "—", shortened to 14 characters.
                var etiket = Tr.Kisalt(!"—".Equals(mahalle) ? mahalle : ilce!, 14);
                // Gruplar aynı etikete düşerse çubuk, hepsinin ilanlarının ortalamasını gösterir.
                if (!grafikIlan.TryGetValue(etiket, out var ilanlar)) grafikIlan[etiket] = ilanlar = new List<decimal>();
                ilanlar.AddRange(g.Ilan);
                // The average is taken over the pooled listings, not over group averages. Groups
                // with [10, 20] and [40] under one label give 70 / 3 ≈ 23.33 rather than 27.5.
                orta = Ort(ilanlar)!.Value;
                // The first group with a label appends a bar. Later groups replace that bar in
                // place, so it keeps its first position.
                if (gorulenGrafik.Add(etiket)) grafik.Add((etiket, (double)Pp.Yuvarla(orta))); else grafik[grafik.FindIndex(x => x.Ad == etiket)] = (etiket, (double)Pp.Yuvarla(orta));
            }
        }
        var ust = Ui.Dikey(14);
        // At most the first 16 bars in key order are drawn.
        if (grafik.Count > 0) ust.Children.Add(Ui.CubukGrafik(grafik.Take(16), "para", 180));
        ust.Children.Add(Ui.Tablo(new[] { (TabloSutunu)"İlçe", (TabloSutunu)"Mahalle", (TabloSutunu)"Tip", new TabloSutunu("Aktif ilan", true), new TabloSutunu("İlan m² fiyatı", true), new TabloSutunu("Gerçekleşen", true), new TabloSutunu("Gerçekleşen m² fiyatı", true), new TabloSutunu("Pazarlık payı", true) },
                satirlar, null, null, "m² bilgisi girilmiş portföy yok.", true, null, true));
        ust.Children.Add(PpArayuz.Dugmeler(
            Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "m2-fiyat-endeksi-" + tur + "-" + Tr.Bugun(), "m² endeksi", basliklar, duz))));
        // Each segment writes the "islem" parameter and refreshes. The current choice is marked as
        // selected.
        var segment = Ui.Segment(new (string, bool, Action)[] { ("Satılık (₺/m²)", tur == "satilik", () => b.Parametre("islem", "satilik").Yenile()),
                               ("Kiralık (₺/m² aylık)", tur == "kiralik", () => b.Parametre("islem", "kiralik").Yenile()) });
        segment.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Dikey(14,
            segment,
            Ui.Kart(ust),
            Ui.Ipucu("Ofisin kendi verisinden: ilan m² fiyatı aktif portföylerin fiyat / net m² (yoksa brüt) ortalamasıdır; gerçekleşen, tamamlanan işlemlerin bedeli / m² ortalamasıdır. Pazarlık payı = (son ilan fiyatı − işlem bedeli) / ilan fiyatı. Az veride tahmin amaçlı kullanmayın."));
    }

    // ═══════════ Yetki sözleşmesi takibi ═══════════
    public static object Yetki(Uygulama app, SayfaBaglami b)
    {
        // Today's date is the base for all the expiry windows and the remaining-day counts below.
        var bugun = Tr.Bugun();
        var basliklar = new[] { "Sözleşme", "Portföy", "Mal sahibi", "Yetki", "Bitiş", "EİDS", "İmzalı tarama", "Danışman" };
        // There are five sections with overlapping conditions. A signed contract expiring soon
        // that also lacks a scan or EİDS appears in several cards and several export rows. The
        // first two windows do not overlap: 0–30 days is inclusive at both ends, and 31–60 starts
        // strictly after day 30.
        var bolumler = new List<(string Baslik, List<Kayit> Liste)>
        {
            ("30 gün içinde bitecek", app.Listele("yetki_sozlesmesi",
                new Kosul { ["durum"] = "imzali", ["bitis >="] = bugun, ["bitis <="] = Tr.TarihEkle(bugun, 30, "day") }, "bitis ASC")),
            ("31 – 60 gün içinde bitecek", app.Listele("yetki_sozlesmesi",
                new Kosul { ["durum"] = "imzali", ["bitis >"] = Tr.TarihEkle(bugun, 30, "day"), ["bitis <="] = Tr.TarihEkle(bugun, 60, "day") }, "bitis ASC")),
            ("Süresi dolmuş (portföy hâlâ aktif)", app.Listele("yetki_sozlesmesi", new Kosul { ["durum"] = "suresi_doldu" }, "bitis DESC")
                .Where(y =>
                {
                    // An expired contract is kept only while its portfolio is active or optioned
                    // and Pp.GecerliYetki finds no valid contract for it, so renewed portfolios
                    // drop out. This costs one query per expired contract.
                    var d = app.Db.DegerMetin("SELECT `durum` FROM `portfoy` WHERE `id` = ?", y.Tam("portfoy_id"));
                    return d is "aktif" or "opsiyonlu" && Pp.GecerliYetki(app, y.Tam("portfoy_id")) is null;
                }).ToList()),
            ("İmzalı taraması yüklenmemiş", app.Listele("yetki_sozlesmesi", new Kosul { ["durum"] = "imzali", ["imzali_belge"] = null }, "bitis ASC")),
            ("EİDS yetkisi verilmemiş", app.Listele("yetki_sozlesmesi", new Kosul { ["durum"] = "imzali", ["eids_yetkisi_verildi"] = 0 }, "bitis ASC")),
        };
        var sutunlar = new[]
        {
            new TabloSutunu("Sözleşme"), new TabloSutunu("Portföy", false, "2*"), new TabloSutunu("Mal sahibi"),
            new TabloSutunu("Yetki"), new TabloSutunu("Bitiş"), new TabloSutunu("EİDS"), new TabloSutunu("İmzalı tarama"), new TabloSutunu("Danışman"),
        };
        // Collects export rows from every section. The section title goes in the first column.
        var hepsi = new List<IReadOnlyList<object>>();
        var ust = Ui.Dikey(16, Ui.Uyari("Yazılı yetki sözleşmesi olmayan ya da EİDS doğrulaması bulunmayan portföy, ilan portallarında yayınlanmamalıdır. Bitişi yaklaşan sözleşmeler için mal sahibiyle yenileme görüşmesi planlayın.", "bilgi"));
        foreach (var (baslik, liste) in bolumler)
        {
            var satirlar = liste.Select(y =>
            {
                // A negative value means the end date has already passed.
                var kalan = Tr.GunFarki(bugun, y["bitis"]);
                // When no portfolio row is found, the portfolio cell is left empty in both the
                // screen and the export.
                var portfoy = app.Db.Satir("SELECT `id`, `portfoy_no`, `baslik`, `durum` FROM `portfoy` WHERE `id` = ?", y.Tam("portfoy_id"));
                var sid = y.Id;
                var musteri = app.GorunumAdi("musteri", y.Tam("mal_sahibi_id"));
                // An overdue contract is shown as the absolute number of days with "gün geçti".
                var kalanYazi = kalan < 0 ? Math.Abs(kalan) + " gün geçti" : kalan + " gün";
                // The export row is added as a side effect inside Select. The ToList at the end
                // runs it immediately, so hepsi is complete before the Excel button can be
                // clicked.
                hepsi.Add(new object[] { baslik, y.Metin("sozlesme_no"), portfoy is not null ? portfoy.Metin("portfoy_no") + " " + portfoy.Metin("baslik") : string.Empty, musteri, app.Goster("yetki_sozlesmesi", "yetki_tipi", y["yetki_tipi"]), Tr.TarihBicim(y["bitis"]) + " (" + kalanYazi + ")", y.Tam("eids_yetkisi_verildi") != 0 ? "EİDS var" : "EİDS yok", Pp.Dolu(y["imzali_belge"]) ? "Yüklü" : "Yok", Pp.DanismanAdi(app, y["danisman_id"]) });
                // The end-date badge is red when overdue, orange within 30 days and yellow
                // otherwise.
                return new object[]
                {
                    Ui.Baglanti(y.Metin("sozlesme_no"), () => Gezgin.Ac("yetki_sozlesmesi", sid)),
                    portfoy is not null ? PpArayuz.PortfoyBaglanti(portfoy) : string.Empty,
                    musteri,
                    Ui.SecimRozeti(app, "yetki_sozlesmesi", "yetki_tipi", y["yetki_tipi"]),
                    Ui.Dikey(2, Ui.Yazi(Tr.TarihBicim(y["bitis"])), Ui.Rozet(kalanYazi, kalan < 0 ? "kirmizi" : kalan <= 30 ? "turuncu" : "sari")),
                    y.Tam("eids_yetkisi_verildi") != 0 ? Ui.Rozet("EİDS var", "yesil") : Ui.Rozet("EİDS yok", "kirmizi"),
                    Pp.Dolu(y["imzali_belge"]) ? Ui.Rozet("Yüklü", "yesil") : Ui.Rozet("Yok", "kirmizi"),
                    Pp.DanismanAdi(app, y["danisman_id"]),
                };
            }).ToList();
            // Each section becomes its own card, titled with its row count.
            ust.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(sutunlar, satirlar, emptyText: "Kayıt yok."), 980), baslik + " (" + liste.Count + ")"));
        }
        // The export's first column names the section, matching the first element of each hepsi
        // row.
        var exportSutunlari = new[] { "Bölüm" }.Concat(basliklar).ToList();
        ust.Children.Add(PpArayuz.Dugmeler(
            Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "yetki-sozlesmesi-takibi-" + Tr.Bugun(), "Yetki takibi", exportSutunlari, hepsi))));
        return ust;
    }
}
