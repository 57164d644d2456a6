/*
 * Builds table and bar-chart visuals as WPF element trees. Tablo fills a Grid in a fixed order:
 * the header row first, then one row per data item (or a single empty-message row), then an
 * optional total row. Its local functions Koy and Satir share the running row index r, so rows
 * must be added in that order for click indices to match data positions. CubukGrafik scales each
 * bar against the largest value and labels it through GrafikSayi, which shortens currency amounts
 * into thousands or millions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>Tablo (Grid ile): başlık satırı, satırlar, isteğe bağlı toplam satırı. Hücreler metin, UIElement
    /// ya da null. Satırlar dönüşümlü zeminli (cizgili yalnız konumsal çağrılar için durur); satirRengi(i) satırın renk adını verir (null = yok);
    /// satirTiklandi(i) satır tıklamasını alır; sik = daha sık satırlar.</summary>
    public static UIElement Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? toplam = null,
        Action<int>? satirTiklandi = null, string? emptyText = null, bool cizgili = true, Func<int, string?>? satirRengi = null, bool sik = false)
    {
        // Materialized once because the row count is read several times and rows are accessed by
        // index.
        var liste = satirlar.ToList();
        var g = new Grid { SnapsToDevicePixels = true };
        foreach (var s in sutunlar)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = s.Uzunluk, MinWidth = s.EnAzGenislik });
        // n is the column count used for full-width spans; r is the current grid row, read by Koy
        // and advanced only by Satir.
        int n = sutunlar.Count, r = 0;
        var dolgu = sik ? new Thickness(10, 4, 10, 4) : new Thickness(10, 7, 10, 7);

        // Öğeyi geçerli satıra koyar; veri satırlarında tıklama satırın sırasını verir (başlık 0. satırdır).
        void Koy(FrameworkElement e, int sutun, int yayilim)
        {
            Grid.SetRow(e, r); Grid.SetColumn(e, sutun); Grid.SetColumnSpan(e, yayilim);
            g.Children.Add(e);
            // The header sits in grid row 0 and data in rows 1..liste.Count, so only data rows get
            // a handler; the total row (liste.Count+1) and the empty-message row are skipped. With
            // 3 items, a click on grid row 2 reports index 1.
            if (satirTiklandi is null || r < 1 || r > liste.Count) return;
            int satir = r - 1;
            e.Cursor = Cursors.Hand;
            // The handler captures the local copy satir rather than r, which keeps changing as
            // later rows are added.
            e.MouseLeftButtonUp += (_, _) => satirTiklandi(satir);
        }

        void Satir(Brush? zemin, Thickness cizgi, object?[] hucreler, bool kalin, bool baslik)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A Border spanning all columns is added before the cells, so it draws beneath them
            // and gives the row its background and separator line. Because it also goes through
            // Koy, clicks on empty space in a data row count too.
            Koy(new Border { Background = zemin ?? Brushes.Transparent, BorderBrush = Tema.Cizgi, BorderThickness = cizgi }, 0, n);
            // Cells beyond the column count are ignored, and a shorter array leaves the trailing
            // columns empty.
            for (int c = 0; c < Math.Min(hucreler.Length, n); c++)
            {
                // Null cells add nothing, but the row background is still drawn.
                if (hucreler[c] is not { } deger) continue;
                bool sag = sutunlar[c].SagaYasli;
                if (deger is not UIElement icerik)
                {
                    // Non-string values are formatted with Tr.Kultur, and a null conversion result
                    // falls back to an empty string.
                    var metin = deger as string ?? Convert.ToString(deger, Tr.Kultur) ?? "";
                    // Header text is dim, size 12 and bold without wrapping; body text is size 13,
                    // wraps, and is bold only in the total row.
                    var t = baslik ? Yazi(metin, true, 12, true) : Yazi(metin, false, 13, kalin, true);
                    if (sag) t.TextAlignment = TextAlignment.Right;
                    icerik = t;
                }
                Koy(new Border
                {
                    Child = icerik,
                    Padding = dolgu,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = sag ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                }, c, 1);
            }
            // r advances only after every cell is placed, so all Koy calls for this row use the
            // same grid row.
            r++;
        }

        // The header uses only a bottom separator, and its cells come from each column's Baslik.
        Satir(Tema.Baslik, new Thickness(0, 0, 0, 1), sutunlar.Select(s => (object?)s.Baslik).ToArray(), false, true);

        if (liste.Count == 0)
        {
            // The empty-message row is added directly without Satir, so r is not advanced; nothing
            // later needs it because the total row requires data.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bos = Yazi(string.IsNullOrEmpty(emptyText) ? "Kayıt yok." : emptyText, true, 13, false, true);
            bos.FontStyle = FontStyles.Italic;
            bos.Margin = new Thickness(10, 12, 10, 12);
            Koy(bos, 0, n);
        }

        for (int i = 0; i < liste.Count; i++)
        {
            var renk = satirRengi?.Invoke(i);
            // A named row color wins over striping; otherwise odd indices (the 2nd, 4th, … rows)
            // get Tema.Cizgili and even ones stay transparent.
            var zemin = !string.IsNullOrEmpty(renk) ? Tema.Zemin(renk) : i % 2 == 1 ? Tema.Cizgili : null;
            Satir(zemin, new Thickness(0, 0, 0, 1), liste[i], false, false);
        }

        // The total row is drawn only when there is data, in bold, with a top separator instead of
        // a bottom one.
        if (toplam is not null && liste.Count > 0) Satir(Tema.Baslik, new Thickness(0, 1, 0, 0), toplam, true, false);

        var cerceve = Cerceve(g, new Thickness(0));
        cerceve.ClipToBounds = true;
        return cerceve;
    }

    /// <summary>Boş metni "bos" adıyla alan kısa biçim.</summary>
    public static UIElement Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, string bos)
        => Tablo(sutunlar, satirlar, emptyText: bos);

    /// <summary>Dikey çubuk grafiği; bicim "para" (₺, kısaltılmış) ya da "sayi".</summary>
    public static UIElement CubukGrafik(IEnumerable<(string Ad, double Deger)> veri, string bicim, double yukseklik)
    {
        var liste = veri.ToList();
        // With no data, a dim message is returned instead of a grid.
        if (liste.Count == 0) return Yazi("Grafik için veri yok.", true);
        double enBuyuk = liste.Max(x => x.Deger);
        // If every value is zero or negative, the divisor becomes 1, so bars fall back to their
        // 2-pixel minimum instead of dividing by zero.
        if (enBuyuk <= 0) enBuyuk = 1;
        // Keeps 18 pixels of the row for the value label above the bar, with a floor of 40; for a
        // height of 200 the bars can reach 182.
        double cubukAlani = Math.Max(40, yukseklik - 18);
        var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(yukseklik) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Taban çizgisi
        var taban = new Border { BorderBrush = Tema.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1), IsHitTestVisible = false };
        // The baseline spans the chart row across all item columns, which are added in the loop
        // below.
        Grid.SetColumnSpan(taban, liste.Count);
        g.Children.Add(taban);
        for (int i = 0; i < liste.Count; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 28 });
            var (ad, deger) = liste[i];
            var metin = GrafikSayi(deger, bicim);
            // Bar height is max(0, value) / maximum × bar area, with a floor of 2 pixels; for a
            // value of 250, a maximum of 500 and an area of 182, the bar is 91 pixels.
            var cubuk = new Border
            {
                Height = Math.Max(2, Math.Max(0, deger) / enBuyuk * cubukAlani),
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                Margin = new Thickness(4, 0, 4, 0),
                MaxWidth = 56,
                ToolTip = ad + ": " + metin,
                Background = Tema.Vurgu,
            };
            var deg = Yazi(metin, true, 11);
            deg.HorizontalAlignment = HorizontalAlignment.Center;
            deg.Margin = new Thickness(0, 0, 0, 2);
            // Aligned to the bottom so each bar rises from the baseline, with its value label
            // stacked on top.
            var y = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            y.Children.Add(deg);
            y.Children.Add(cubuk);
            Grid.SetColumn(y, i);
            g.Children.Add(y);
            var etiket = Yazi(ad, true, 11);
            etiket.HorizontalAlignment = HorizontalAlignment.Center;
            etiket.Margin = new Thickness(2, 4, 2, 0);
            etiket.ToolTip = ad;
            // Item names go in the second grid row, under their bars.
            Grid.SetRow(etiket, 1); Grid.SetColumn(etiket, i);
            g.Children.Add(etiket);
        }
        return g;
    }

    private static string GrafikSayi(double deger, string bicim)
    {
        // Any format other than "para" is delegated to Tr.SayiKisa.
        if (bicim != "para") return Tr.SayiKisa(deger);
        double m = Math.Abs(deger);
        // The absolute value selects the unit, so negatives shorten the same way. 1,250,000
        // becomes 1.25 and is shown with at most one decimal plus " mn ₺"; 45,000 becomes "45 bin
        // ₺"; 9,500 stays in full.
        if (m >= 1_000_000) return (deger / 1_000_000).ToString("#,##0.#", Tr.Kultur) + " mn ₺";
        if (m >= 10_000) return (deger / 1_000).ToString("#,##0", Tr.Kultur) + " bin ₺";
        return deger.ToString("#,##0", Tr.Kultur) + " ₺";
    }
}
