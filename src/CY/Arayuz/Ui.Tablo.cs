using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

public static partial class Ui
{
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Tablo (Grid ile): başlık satırı, satırlar, isteğe bağlı toplam satırı. Hücreler metin, UIElement
    /// ya da null. cizgili = satırlar dönüşümlü zeminli; satirRengi(i) satırın renk adını verir (null = yok);
    /// satirTiklandi(i) satır tıklamasını alır; sik = daha sık satırlar.</summary>
    public static UIElement Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? toplam = null,
        Action<int>? satirTiklandi = null, string? emptyText = null, bool cizgili = true, Func<int, string?>? satirRengi = null, bool sik = false)
        => TabloKur(sutunlar, satirlar.ToList(), toplam, satirTiklandi, emptyText, cizgili, satirRengi, sik);

    /// <summary>Boş metni "bos" adıyla alan kısa biçim.</summary>
    public static UIElement Tablo(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, string bos)
        => TabloKur(sutunlar, satirlar.ToList(), null, null, bos, true, null, false);

    private static UIElement TabloKur(IReadOnlyList<TabloSutunu> sutunlar, List<object?[]> satirlar, object?[]? toplam,
        Action<int>? satirTiklandi, string? bosMetin, bool cizgili, Func<int, string?>? satirRengi, bool sik)
    {
        var g = new Grid { SnapsToDevicePixels = true };
        int n = Math.Max(1, sutunlar.Count);
        foreach (var s in sutunlar)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = s.Uzunluk(), MinWidth = s.EnAzGenislik });
        if (sutunlar.Count == 0) g.ColumnDefinitions.Add(new ColumnDefinition());
        var dolgu = sik ? new Thickness(10, 4, 10, 4) : new Thickness(10, 7, 10, 7);
        int r = 0;

        void SatirEkle(Brush? zemin, Brush cizgi, Thickness cizgiKalinligi, Cursor? imlec)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var arka = new Border { Background = zemin ?? Brushes.Transparent, BorderBrush = cizgi, BorderThickness = cizgiKalinligi, Cursor = imlec };
            Grid.SetRow(arka, r); Grid.SetColumnSpan(arka, n);
            g.Children.Add(arka);
        }

        void HucreKoy(object? deger, int sutun, bool kalin, bool baslik)
        {
            bool sag = sutun < sutunlar.Count && sutunlar[sutun].SagaYasli;
            UIElement icerik;
            if (deger is UIElement e) icerik = e;
            else
            {
                var metin = deger is null ? "" : deger as string ?? Convert.ToString(deger, TrKultur) ?? "";
                var t = baslik ? Yazi(metin, true, 12, true) : Yazi(metin, false, 13, kalin, true);
                if (sag) t.TextAlignment = TextAlignment.Right;
                icerik = t;
            }
            var kutu = new Border
            {
                Child = icerik,
                Padding = dolgu,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = sag ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
            };
            Grid.SetRow(kutu, r); Grid.SetColumn(kutu, sutun);
            g.Children.Add(kutu);
        }

        // Başlık
        SatirEkle(Tema.Baslik, Tema.Cizgi, new Thickness(0, 0, 0, 1), null);
        for (int c = 0; c < sutunlar.Count; c++) HucreKoy(sutunlar[c].Baslik, c, false, true);
        r++;

        if (satirlar.Count == 0)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bos = Yazi(string.IsNullOrEmpty(bosMetin) ? "Kayıt yok." : bosMetin, true, 13, false, true);
            bos.FontStyle = FontStyles.Italic;
            bos.Margin = new Thickness(10, 12, 10, 12);
            Grid.SetRow(bos, r); Grid.SetColumnSpan(bos, n);
            g.Children.Add(bos);
            r++;
        }

        for (int i = 0; i < satirlar.Count; i++)
        {
            Brush? zemin = null;
            var renk = satirRengi?.Invoke(i);
            if (!string.IsNullOrEmpty(renk)) zemin = Tema.Zemin(renk);
            else if (cizgili && i % 2 == 1) zemin = Tema.Cizgili;
            SatirEkle(zemin, Tema.Cizgi, new Thickness(0, 0, 0, 1), satirTiklandi is null ? null : Cursors.Hand);
            var hucreler = satirlar[i] ?? Array.Empty<object?>();
            for (int c = 0; c < Math.Min(hucreler.Length, n); c++)
                if (hucreler[c] is not null) HucreKoy(hucreler[c], c, false, false);
            r++;
        }

        if (toplam is not null && satirlar.Count > 0)
        {
            SatirEkle(Tema.Baslik, Tema.Cizgi, new Thickness(0, 1, 0, 0), null);
            for (int c = 0; c < Math.Min(toplam.Length, n); c++)
                if (toplam[c] is not null) HucreKoy(toplam[c], c, true, false);
            r++;
        }

        if (satirTiklandi is not null)
        {
            // Tıklanan öğeden ızgaranın doğrudan çocuğuna çıkıp satır numarasını bul; başlık 0. satırdır.
            g.MouseLeftButtonUp += (_, e) =>
            {
                if (e.Handled) return;
                DependencyObject? o = e.OriginalSource as DependencyObject;
                while (o is not null and not Visual) o = LogicalTreeHelper.GetParent(o); // ör. TextBlock içindeki Run
                while (o is not null && VisualTreeHelper.GetParent(o) is { } ust && !ReferenceEquals(ust, g)) o = ust;
                if (o is not UIElement cocuk || !ReferenceEquals(VisualTreeHelper.GetParent(cocuk), g)) return;
                int satir = Grid.GetRow(cocuk) - 1;
                if (satir >= 0 && satir < satirlar.Count) satirTiklandi(satir);
            };
        }

        return new Border
        {
            Child = g,
            BorderBrush = Tema.Cizgi,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Background = Tema.Yuzey,
            ClipToBounds = true,
        };
    }

    /// <summary>Dikey çubuk grafiği; bicim "para" (₺, kısaltılmış) ya da "sayi".</summary>
    public static UIElement CubukGrafik(IEnumerable<(string Ad, double Deger)> veri, string bicim, double yukseklik)
    {
        var liste = veri.ToList();
        if (liste.Count == 0) return Yazi("Grafik için veri yok.", true);
        double enBuyuk = liste.Max(x => x.Deger);
        if (enBuyuk <= 0) enBuyuk = 1;
        double cubukAlani = Math.Max(40, yukseklik - 18);
        var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(yukseklik) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < liste.Count; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 28 });
            var (ad, deger) = liste[i];
            var metin = GrafikSayi(deger, bicim);
            var cubuk = new Border
            {
                Height = Math.Max(2, Math.Max(0, deger) / enBuyuk * cubukAlani),
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                Margin = new Thickness(4, 0, 4, 0),
                MaxWidth = 56,
                ToolTip = ad + ": " + metin,
            };
            cubuk.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            var deg = Yazi(metin, true, 11);
            deg.HorizontalAlignment = HorizontalAlignment.Center;
            deg.Margin = new Thickness(0, 0, 0, 2);
            var y = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            y.Children.Add(deg);
            y.Children.Add(cubuk);
            Grid.SetColumn(y, i);
            g.Children.Add(y);
            var etiket = Yazi(ad, true, 11);
            etiket.HorizontalAlignment = HorizontalAlignment.Center;
            etiket.Margin = new Thickness(2, 4, 2, 0);
            etiket.ToolTip = ad;
            Grid.SetRow(etiket, 1); Grid.SetColumn(etiket, i);
            g.Children.Add(etiket);
        }
        // Taban çizgisi
        var taban = new Border { BorderBrush = Tema.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1), IsHitTestVisible = false };
        Grid.SetColumnSpan(taban, liste.Count);
        g.Children.Insert(0, taban);
        return g;
    }

    private static string GrafikSayi(double deger, string bicim)
    {
        if (bicim != "para") return deger.ToString("#,##0.##", TrKultur);
        double m = Math.Abs(deger);
        if (m >= 1_000_000) return (deger / 1_000_000).ToString("#,##0.#", TrKultur) + " mn ₺";
        if (m >= 10_000) return (deger / 1_000).ToString("#,##0", TrKultur) + " bin ₺";
        return deger.ToString("#,##0", TrKultur) + " ₺";
    }
}
