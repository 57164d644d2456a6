/*
 * Factory methods that build WPF elements in code: text, badges, buttons, layout containers,
 * cards, alert strips, definition lists and stat tiles. Colors come from Tema and icons from
 * Ikonlar. Most helpers build text through Yazi, and cards, tables, segments and tiles share the
 * white rounded Cerceve frame. All buttons reuse one lazily created, sealed ControlTemplate. Each
 * call returns a fresh element tree whose events invoke the caller's actions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kodla kurulan WPF yapı taşları: yazı, rozet, düğme, yerleşim, kart, tablo, girdi.</summary>
public static partial class Ui
{
    // ========== Yazı ==========

    /// <summary>Düz yazı; soluk = ikincil renk, sar = satır kaydırma.</summary>
    public static TextBlock Yazi(string? metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false)
    {
        // Unwrapped text is trimmed with an ellipsis, while wrapped text is never trimmed.
        var t = new TextBlock
        {
            Text = metin ?? "",
            FontSize = boyut,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = sar ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        // Weight and foreground are set only when requested, so otherwise inherited values apply.
        if (kalin) t.FontWeight = FontWeights.SemiBold;
        if (soluk) t.Foreground = Tema.Soluk;
        return t;
    }

    /// <summary>Kalın yazı. (İkinci parametre, PpArayuz.Kalin(string?) ile aynı imzayı önler.)</summary>
    public static TextBlock Kalin(string? metin, double boyut = 13) => Yazi(metin, false, boyut, true);

    /// <summary>Ana satır ve altında küçük ikincil satır (alt boşsa yalnız ana satır).</summary>
    public static StackPanel IkiSatir(string ust, string? alt, bool kalin, string? altRengi)
    {
        var y = new Yigin { Aralik = 1 };
        y.Children.Add(Yazi(ust, false, 13, kalin, true));
        // When alt is null or empty, only the main line is added.
        if (!string.IsNullOrEmpty(alt))
        {
            var a = Yazi(alt, true, 11.5, false, true);
            // A given altRengi replaces the dim secondary color.
            if (!string.IsNullOrEmpty(altRengi)) a.Foreground = Tema.Renk(altRengi);
            y.Children.Add(a);
        }
        return y;
    }

    /// <summary>Parçalardan tek yazı: düz metin ya da (metin, kalın) ikilisi.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (var p in parcalar)
            t.Inlines.Add(p is ValueTuple<string, bool> (var metin, var kalin)
                ? new Run(metin) { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal }
                : new Run((string)p));
        return t;
    }

    /// <summary>Küçük soluk açıklama satırı.</summary>
    public static UIElement Ipucu(string metin)
    {
        var y = Yazi(metin, true, 12, false, true);
        y.Margin = new Thickness(2, 0, 2, 0);
        return y;
    }

    // ========== Rozet ==========

    /// <summary>Renkli etiket; cerceveli = zeminsiz, yalnız çerçeveli.</summary>
    public static FrameworkElement Rozet(string metin, string? renk = null, bool cerceveli = false)
    {
        // The same color name supplies the text and border brush through Tema.Renk and the fill
        // through Tema.Zemin; the outlined variant keeps a transparent fill.
        var on = Tema.Renk(renk);
        return new Border
        {
            Background = cerceveli ? Brushes.Transparent : Tema.Zemin(renk),
            BorderBrush = cerceveli ? on : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 1, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = metin, Foreground = on, FontSize = 11.5, FontWeight = FontWeights.SemiBold },
        };
    }

    /// <summary>Seçim alanı değerinin şemadaki etiketi ve rengiyle rozeti (çoklu seçimde birden çok).</summary>
    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger)
    {
        // An empty value yields a blank dim TextBlock, so the caller still gets an element.
        var metin = Cevir.Metin(deger).Trim();
        if (metin.Length == 0) return Yazi("", true);
        // An unknown field leaves tanim null, and each badge then shows the raw code in "gri".
        app.Varlik(varlik).Alanlar.TryGetValue(alan, out var tanim);
        FrameworkElement Tek(string kod)
        {
            var s = tanim?.SecenekBul(kod);
            return Rozet(s?.Etiket ?? kod, s?.Renk ?? "gri");
        }
        var kodlar = metin.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // One badge is shown when there is a single code, or when the whole text is itself an
        // option code; "a,b" with no option named "a,b" becomes two badges.
        if (kodlar.Length <= 1 || tanim?.SecenekBul(metin) is not null) return Tek(metin);
        var p = new WrapPanel();
        // Right and bottom margins space the badges when the WrapPanel moves them to a new line.
        foreach (var k in kodlar) { var r = Tek(k); r.Margin = new Thickness(0, 0, 4, 2); p.Children.Add(r); }
        return p;
    }

    // ========== Düğmeler ==========

    /// <summary>Düğme; stil: ana, ikincil, hayalet, basari (bilinmeyen → ikincil).</summary>
    public static Button Buton(string metin, string stil, string? ikon, Action tiklandi, string? ipucu = null)
    {
        // The shared template replaces the default button chrome, so the brushes set below show
        // directly.
        var b = new Button { Template = DugmeSablonu, Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, FontSize = 13 };
        // Any unrecognized style falls to the default white, bordered look.
        switch (stil)
        {
            case "ana":
                b.Background = Tema.Vurgu;
                b.Foreground = Brushes.White;
                b.BorderBrush = Brushes.Transparent;
                break;
            case "basari":
                b.Background = Tema.Tamam;
                b.Foreground = Brushes.White;
                b.BorderBrush = Brushes.Transparent;
                break;
            case "hayalet":
                b.Background = Brushes.Transparent;
                b.Foreground = Tema.Vurgu;
                b.BorderBrush = Brushes.Transparent;
                break;
            default:
                b.Background = Brushes.White;
                b.Foreground = Tema.Yazi;
                b.BorderBrush = Tema.Cizgi;
                break;
        }
        var icerik = new StackPanel { Orientation = Orientation.Horizontal };
        if (!string.IsNullOrEmpty(ikon))
        {
            var i = Ikonlar.Olustur(ikon, 14);
            // The gap after the icon is added only when text follows it.
            i.Margin = new Thickness(0, 0, string.IsNullOrEmpty(metin) ? 0 : 7, 0);
            icerik.Children.Add(i);
        }
        if (!string.IsNullOrEmpty(metin))
            icerik.Children.Add(new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center, FontWeight = stil == "ana" || stil == "basari" ? FontWeights.SemiBold : FontWeights.Normal });
        b.Content = icerik;
        if (!string.IsNullOrEmpty(ipucu)) b.ToolTip = ipucu;
        b.Click += (_, _) => tiklandi();
        return b;
    }

    /// <summary>Bağlantı görünümlü düğme (vurgu renginde, üzerine gelince altı çizili).</summary>
    public static Button Baglanti(string metin, Action tiklandi)
    {
        var t = new TextBlock { Text = metin, TextTrimming = TextTrimming.CharacterEllipsis };
        var b = new Button
        {
            Template = DugmeSablonu,
            Content = t,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            Padding = new Thickness(0),
            Foreground = Tema.Vurgu,
        };
        // Underlining is toggled with the hover state to imitate a hyperlink.
        b.MouseEnter += (_, _) => t.TextDecorations = TextDecorations.Underline;
        b.MouseLeave += (_, _) => t.TextDecorations = null;
        b.Click += (_, _) => tiklandi();
        return b;
    }

    /// <summary>Sekme benzeri bölümlü seçici; seçili parça vurgulu.</summary>
    public static FrameworkElement Segment(params (string Etiket, bool Secili, Action Tiklandi)[] secenekler)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (etiket, secili, tiklandi) in secenekler)
        {
            // Each option becomes a button; the selected one gets the accent fill, white bold text
            // and is still clickable.
            var b = new Button
            {
                Template = DugmeSablonu,
                Content = new TextBlock { Text = etiket, FontWeight = secili ? FontWeights.SemiBold : FontWeights.Normal },
                Padding = new Thickness(14, 6, 14, 6),
                Cursor = Cursors.Hand,
                BorderBrush = Brushes.Transparent,
                Margin = new Thickness(2),
                Background = secili ? Tema.Vurgu : Brushes.Transparent,
                Foreground = secili ? Brushes.White : Tema.Yazi,
            };
            b.Click += (_, _) => tiklandi();
            p.Children.Add(b);
        }
        // The segments share one thin frame, left-aligned so it does not stretch to its container.
        var c = Cerceve(p, new Thickness(1));
        c.HorizontalAlignment = HorizontalAlignment.Left;
        return c;
    }

    /// <summary>
    /// Holds the template once built, so every button shares one instance.
    /// </summary>
    private static ControlTemplate? _dugmeSablonu;

    /// <summary>Düz düğme şablonu: köşeleri yuvarlak zemin + ortalanmış içerik; üstünde/basılıyken hafif soluklaşır.</summary>
    private static ControlTemplate DugmeSablonu => _dugmeSablonu ??= DugmeSablonuKur();

    private static ControlTemplate DugmeSablonuKur()
    {
        var zemin = new FrameworkElementFactory(typeof(Border));
        zemin.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // Template bindings route each Button's own Background, BorderBrush and Padding into the
        // border, which is how Buton's styles become visible.
        zemin.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        zemin.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        zemin.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        zemin.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        zemin.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        zemin.AppendChild(icerik);
        var s = new ControlTemplate(typeof(Button)) { VisualTree = zemin };
        // Opacity feedback: 0.86 on hover, 0.72 when pressed, 0.45 when disabled. When several
        // triggers are active, the later one in the collection wins, so pressing while hovering
        // gives 0.72.
        s.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.86) } });
        s.Triggers.Add(new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.72) } });
        s.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.45) } });
        s.Seal(); // mühürlü şablon iş parçacıkları arasında paylaşılabilir
        return s;
    }

    // ========== Yerleşim ==========

    /// <summary>Dikey yığın (null öğeler atlanır).</summary>
    public static Yigin Dikey(double aralik, params UIElement?[] ogeler)
    {
        var y = new Yigin { Orientation = Orientation.Vertical, Aralik = aralik };
        // Skipping nulls lets callers pass optional elements inline.
        foreach (var o in ogeler) if (o is not null) y.Children.Add(o);
        return y;
    }

    /// <summary>Yatay yığın; dikey hizası verilmemiş öğeler ortalanır.</summary>
    public static Yigin Yatay(double aralik, params UIElement?[] ogeler)
    {
        var y = new Yigin { Orientation = Orientation.Horizontal, Aralik = aralik };
        foreach (var o in ogeler)
        {
            if (o is null) continue;
            // Only alignments set locally on the element are respected; anything else, including
            // values from a style, is overridden with Center.
            if (o is FrameworkElement fe && fe.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
                fe.VerticalAlignment = VerticalAlignment.Center;
            y.Children.Add(o);
        }
        return y;
    }

    /// <summary>Eşit sütunlu ızgara; enAzGenislik &gt; 0 ise dar alanda sütun sayısı azalır.</summary>
    public static UIElement Izgara(UIElement?[] ogeler, int sutun, double aralik, double enAzGenislik)
    {
        var p = new IzgaraPaneli { Sutun = sutun, Aralik = aralik, EnAzGenislik = enAzGenislik };
        foreach (var o in ogeler) if (o is not null) p.Children.Add(o);
        return p;
    }

    /// <summary>Öğeleri tek satırda eşit genişlikte dizer (dar alanda alta kayar).</summary>
    public static UIElement DengeliIzgara(params UIElement[] ogeler) =>
        Izgara(ogeler, ogeler.Length, 12, 170);

    /// <summary>Geniş tablo: alan genişse doldurur, enAzGenislik'ten darsa yatay kaydırılır.</summary>
    public static UIElement GenisTablo(UIElement tablo, double enAzGenislik)
    {
        // The MinWidth on the wrapper is what makes the horizontal scrollbar appear when the
        // viewport is narrower.
        var sarici = new Border { Child = tablo, MinWidth = enAzGenislik };
        var sv = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = sarici,
        };
        // Sonsuz genişlikte yıldız sütunlar daralır; içeriğe görünen genişliği veriyoruz.
        sv.SizeChanged += (_, e) => { if (e.WidthChanged) sarici.Width = Math.Max(enAzGenislik, e.NewSize.Width); };
        // Dikey tekerlek kaydırmasını üstteki sayfaya bırak.
        sv.PreviewMouseWheel += (_, e) =>
        {
            // Events already handled, or with no UIElement parent to receive them, are left alone.
            if (e.Handled || sv.Parent is not UIElement ust) return;
            // The wheel is marked handled so this horizontal viewer does not consume it, then
            // re-raised on the parent with the same delta so an outer scroller moves the page.
            e.Handled = true;
            ust.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sv });
        };
        return sv;
    }

    /// <summary>Beyaz, çerçeveli kart; isteğe bağlı başlık ve sağ üstte bir öğe.</summary>
    public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? sag = null)
    {
        // The header row is built only when there is a title or a right-side element.
        var y = new Yigin { Aralik = 12 };
        if (!string.IsNullOrEmpty(baslik) || sag is not null)
        {
            var ust = new DockPanel { LastChildFill = true };
            if (sag is not null)
            {
                // The right element is docked before the title is added, because the DockPanel's
                // last child fills the remaining width.
                DockPanel.SetDock(sag, Dock.Right);
                if (sag is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; fe.Margin = new Thickness(12, 0, 0, 0); }
                ust.Children.Add(sag);
            }
            // A null title becomes empty text through Yazi, so a card with only a right element
            // still gets a header row.
            var t = Yazi(baslik, false, 15, true, true);
            t.VerticalAlignment = VerticalAlignment.Center;
            ust.Children.Add(t);
            y.Children.Add(ust);
        }
        y.Children.Add(icerik);
        return Cerceve(y, new Thickness(16));
    }

    /// <summary>Beyaz zeminli, ince çerçeveli, köşeleri yuvarlak kutu (kart, kutucuk, tablo, segment).</summary>
    private static Border Cerceve(UIElement icerik, Thickness dolgu) => new()
    {
        Child = icerik,
        Background = Tema.Yuzey,
        BorderBrush = Tema.Cizgi,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = dolgu,
        SnapsToDevicePixels = true,
    };

    /// <summary>Başlıklı bölüm (kartsız).</summary>
    public static UIElement Bolum(string baslik, UIElement icerik)
    {
        var t = Yazi(baslik, false, 14, true, true);
        t.Margin = new Thickness(0, 2, 0, 0);
        return Dikey(8, t, icerik);
    }

    /// <summary>Uyarı şeridi; tur: hata, uyari, bilgi (varsayılan), basari.</summary>
    public static UIElement Uyari(string mesaj, string tur = "bilgi")
    {
        // Any unknown tur falls back to blue with the info icon.
        var (renk, ikon) = tur switch
        {
            "hata" => ("kirmizi", "hata"),
            "uyari" => ("turuncu", "uyari"),
            "basari" => ("yesil", "basari"),
            _ => ("mavi", "bilgi"),
        };
        var on = Tema.Renk(renk);
        var i = Ikonlar.Olustur(ikon, 16, on);
        i.VerticalAlignment = VerticalAlignment.Top;
        i.Margin = new Thickness(0, 1, 10, 0);
        var d = new DockPanel();
        // The icon is docked left and the message fills the rest and wraps; the colored 3-pixel
        // left border marks the kind.
        DockPanel.SetDock(i, Dock.Left);
        d.Children.Add(i);
        d.Children.Add(new TextBlock { Text = mesaj, TextWrapping = TextWrapping.Wrap, Foreground = Tema.Yazi });
        return new Border
        {
            Child = d,
            Background = Tema.Zemin(renk),
            BorderBrush = on,
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 9, 12, 9),
        };
    }

    /// <summary>Boş durum: büyük soluk ikon, açıklama ve isteğe bağlı bir düğme.</summary>
    public static UIElement Bos(string mesaj, string ikon, UIElement? eylem = null)
    {
        var i = Ikonlar.Olustur(ikon, 32, Tema.Soluk);
        i.HorizontalAlignment = HorizontalAlignment.Center;
        var t = Yazi(mesaj, true, 13, false, true);
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.MaxWidth = 560;
        // Icon and message are stacked with a 10-pixel gap; an action element, if given, is
        // appended beneath them and centered.
        var y = Dikey(10, i, t);
        if (eylem is not null)
        {
            if (eylem is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
            y.Children.Add(eylem);
        }
        y.Margin = new Thickness(16, 24, 16, 24);
        y.HorizontalAlignment = HorizontalAlignment.Center;
        return y;
    }

    /// <summary>Etiket / değer listesi; değer metin ya da UIElement.</summary>
    public static UIElement TanimListesi(params (string Etiket, object? Deger)[] satirlar) =>
        TanimIzgarasi(satirlar, 1);

    /// <summary>Etiket / değer listesi, yan yana sutun çift halinde.</summary>
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object>> satirlar, int sutun) =>
        TanimIzgarasi(satirlar.Select(kv => (kv.Key, (object?)kv.Value)).ToList(), sutun);

    private static UIElement TanimIzgarasi(IReadOnlyList<(string Etiket, object? Deger)> satirlar, int sutun)
    {
        var g = new Grid();
        for (int c = 0; c < sutun; c++)
        {
            // Each pair uses two grid columns: an auto-width label followed by a star-width value.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // Ceiling division: 5 pairs in 2 columns need (5+1)/2 = 3 rows; sutun must be at least 1.
        int satirSayisi = (satirlar.Count + sutun - 1) / sutun;
        for (int r = 0; r < satirSayisi; r++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < satirlar.Count; i++)
        {
            // Pair i goes to row i/sutun and label column (i%sutun)*2; with sutun 2, pair 3 lands
            // in row 1 with its label in column 2 and its value in column 3.
            int r = i / sutun, c = (i % sutun) * 2;
            var e = Yazi(satirlar[i].Etiket, true, 12.5);
            // Pairs after the first in a row get a 16-pixel left gap to separate them from the
            // previous value.
            e.Margin = new Thickness(c == 0 ? 0 : 16, 4, 14, 4);
            e.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(e, r); Grid.SetColumn(e, c);
            g.Children.Add(e);
            // A FrameworkElement value is placed as-is; any other value is converted to text and
            // shown wrapped.
            var d = satirlar[i].Deger as FrameworkElement ?? Yazi(Convert.ToString(satirlar[i].Deger), false, 13, false, true);
            d.Margin = new Thickness(0, 4, 0, 4);
            d.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(d, r); Grid.SetColumn(d, c + 1);
            g.Children.Add(d);
        }
        return g;
    }

    /// <summary>Kutucuk: renkli ikon, başlık, büyük değer, alt not; tıklanırsa eylem.</summary>
    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null, Action? tiklandi = null)
    {
        // A tinted 40×40 box holds the icon in the stronger color of the same name.
        var ikonKutusu = new Border
        {
            Width = 40, Height = 40,
            CornerRadius = new CornerRadius(8),
            Background = Tema.Zemin(renk),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 12, 0),
            Child = Ikonlar.Olustur(ikon, 18, Tema.Renk(renk)),
        };
        // The title is dim and small above a large bold value; the optional note goes below.
        var metin = Dikey(1, Yazi(baslik, true, 12, false, true), Yazi(deger, false, 20, true));
        if (!string.IsNullOrEmpty(alt)) metin.Children.Add(Yazi(alt, true, 11.5, false, true));
        var d = new DockPanel();
        DockPanel.SetDock(ikonKutusu, Dock.Left);
        d.Children.Add(ikonKutusu);
        d.Children.Add(metin);
        var k = Cerceve(d, new Thickness(14, 12, 14, 12));
        // The whole tile becomes clickable, with a hand cursor, only when an action is given.
        if (tiklandi is not null)
        {
            k.Cursor = Cursors.Hand;
            k.MouseLeftButtonUp += (_, _) => tiklandi();
        }
        return k;
    }
}
