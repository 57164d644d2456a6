/*
 * Provides the layout panels and labelled input controls that forms and list screens are built
 * from. EtiketliGirdi keeps a vertical stack of label, body and error line, and each derived
 * control inserts its own body through Govde and exposes the entered value through its own
 * property. Yigin and IzgaraPaneli do their own measure and arrange passes that skip collapsed
 * children. IzgaraPaneli also drops columns when each column would fall below its minimum width.
 * TabloSutunu turns a width string into a GridLength once, when the column is constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>Açılır liste öğesi: saklanan değer ve görünen etiket.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>Form satırındaki genişlik, 12'de kaç birim.</summary>
public enum AlanGenisligi { UcteBir = 4, Yarim = 6, Tam = 12 }

/// <summary>Tablo sütunu: başlık, sağa yaslı (sayılar), genişlik ("Auto", "*", "2*", "120"), en az genişlik.</summary>
public sealed class TabloSutunu(string baslik, bool sagaYasli = false, string? genislik = null, double enAzGenislik = 0)
{
    public string Baslik { get; } = baslik;
    public bool SagaYasli { get; } = sagaYasli;
    public double EnAzGenislik { get; } = enAzGenislik;

    /// <summary>
    /// A null width becomes one star; any other string goes through GridLengthConverter with the
    /// invariant culture, so "120" is 120 pixels, "2*" is two stars and "Auto" sizes to content.
    /// </summary>
    internal GridLength Uzunluk { get; } = genislik is null
        ? new GridLength(1, GridUnitType.Star)
        : (GridLength)new GridLengthConverter().ConvertFromInvariantString(genislik)!;

    /// <summary>
    /// Lets a plain header string stand in for a column with the defaults: left-aligned, one-star
    /// width and no minimum.
    /// </summary>
    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

/// <summary>Bir sayfanın sonucu: içerik, başlık, alt başlık ve araç çubuğu düğmeleri.</summary>
public sealed class SayfaIcerigi(UIElement icerik, string? baslik = null)
{
    public UIElement Icerik { get; } = icerik;
    public string? Baslik { get; } = baslik;
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>Öğeleri aralıklı dizen yığın (dikey ya da yatay); gizli öğeler yer kaplamaz.</summary>
public class Yigin : StackPanel
{
    public double Aralik { get; init; }

    protected override Size MeasureOverride(Size sinir)
    {
        bool yatay = Orientation == Orientation.Horizontal;
        // Children get unlimited room along the stacking direction and the panel's own limit
        // across it.
        var cocukSiniri = yatay ? new Size(double.PositiveInfinity, sinir.Height) : new Size(sinir.Width, double.PositiveInfinity);
        double ana = 0, capraz = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Collapsed children are still measured, but they add neither size nor spacing.
            c.Measure(cocukSiniri);
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            ana += yatay ? d.Width : d.Height;
            capraz = Math.Max(capraz, yatay ? d.Height : d.Width);
            n++;
        }
        // Spacing goes only between visible children: three visible children 20 high with Aralik 8
        // give 20*3 + 8*2 = 76.
        if (n > 1) ana += Aralik * (n - 1);
        return yatay ? new Size(ana, capraz) : new Size(capraz, ana);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        bool yatay = Orientation == Orientation.Horizontal;
        double konum = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            // Each child gets its desired size along the stack and the full panel size across it;
            // the gap is added after every child.
            if (yatay) { c.Arrange(new Rect(konum, 0, d.Width, boyut.Height)); konum += d.Width + Aralik; }
            else { c.Arrange(new Rect(0, konum, boyut.Width, d.Height)); konum += d.Height + Aralik; }
        }
        // The panel always takes the whole size it is given.
        return boyut;
    }
}

/// <summary>Eşit sütunlu ızgara; sütun başına en az genişlik verilirse dar alanda sütun sayısını azaltır.</summary>
public sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; init; }
    public double Aralik { get; init; }
    public double EnAzGenislik { get; init; }

    /// <summary>
    /// With width 500, Aralik 10 and EnAzGenislik 150, (500+10)/(150+10) = 3.18 gives 3 columns,
    /// clamped to 1..Sutun; with no minimum or an infinite width, Sutun is used unchanged.
    /// </summary>
    private int KolonSayisi(double genislik) => EnAzGenislik > 0 && !double.IsInfinity(genislik)
        ? Math.Clamp((int)((genislik + Aralik) / (EnAzGenislik + Aralik)), 1, Sutun)
        : Sutun;

    /// <summary>Görünen öğeler, k'şar k'şar satırlara bölünmüş.</summary>
    private List<UIElement[]> Satirlar(int k) =>
        InternalChildren.OfType<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).Chunk(k).ToList();

    protected override Size MeasureOverride(Size sinir)
    {
        int k = KolonSayisi(sinir.Width);
        bool sonsuz = double.IsInfinity(sinir.Width);
        // Width 500, 3 columns and Aralik 10 give (500 - 20) / 3 = 160 per column; under an
        // infinite width, children are offered infinity.
        double sutunGenisligi = sonsuz ? sinir.Width : Math.Max(0, (sinir.Width - Aralik * (k - 1)) / k);
        // Every child is measured, collapsed ones included, although Satirlar leaves the collapsed
        // ones out of the rows.
        foreach (UIElement c in InternalChildren) c.Measure(new Size(sutunGenisligi, double.PositiveInfinity));
        var satirlar = Satirlar(k);
        // Height is the sum of each row's tallest child plus one gap between each pair of rows.
        double yukseklik = satirlar.Sum(s => s.Max(c => c.DesiredSize.Height)) + Aralik * Math.Max(0, satirlar.Count - 1);
        // With a finite width the panel claims all of it; with an infinite width and no visible
        // children, it asks for width 0.
        if (!sonsuz || satirlar.Count == 0) return new Size(sonsuz ? 0 : sinir.Width, yukseklik);
        // Chunk fills earlier rows completely, so the first row holds the most cells and sets the
        // column count used for the width.
        int ilk = satirlar[0].Length;
        // Under an infinite width, the desired width is the widest child times the first row's
        // cell count, plus the gaps between those cells.
        return new Size(satirlar.Max(s => s.Max(c => c.DesiredSize.Width)) * ilk + Aralik * (ilk - 1), yukseklik);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        int k = KolonSayisi(boyut.Width);
        // Uses the same column formula as MeasureOverride, but with the final width, so the column
        // count can differ from the one used while measuring.
        double sutunGenisligi = Math.Max(0, (boyut.Width - Aralik * (k - 1)) / k), y = 0;
        foreach (var satir in Satirlar(k))
        {
            // All cells in a row get the height of that row's tallest child.
            double h = satir.Max(c => c.DesiredSize.Height);
            // Cell j starts at j*(sutunGenisligi + Aralik); with 160-wide columns and a gap of 10,
            // the third cell starts at 340.
            for (int j = 0; j < satir.Length; j++) satir[j].Arrange(new Rect(j * (sutunGenisligi + Aralik), y, sutunGenisligi, h));
            y += h + Aralik;
        }
        return boyut;
    }
}

/// <summary>Etiketli girdilerin ortak kabuğu: üstte etiket, altta hata satırı.</summary>
public abstract class EtiketliGirdi : UserControl
{
    /// <summary>
    /// Label line, hidden by Guncelle while the label text is empty.
    /// </summary>
    private readonly TextBlock _etiket = new() { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), Foreground = Tema.Yazi };
    /// <summary>
    /// Error line under the body, hidden while there is no message.
    /// </summary>
    private readonly TextBlock _hata = new() { FontSize = 11.5, Foreground = Tema.HataRengi, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
    private readonly StackPanel _yigin = new();
    private string? _etiketMetni, _hataMetni;
    private bool _zorunlu;
    /// <summary>
    /// Control whose border the Hata setter switches between the line and error colours; it stays
    /// null when Govde gets none.
    /// </summary>
    private Control? _cerceveli;

    protected EtiketliGirdi()
    {
        // The label goes in first and the error line second, so Govde's insert at index 1 always
        // puts the body between them.
        _yigin.Children.Add(_etiket);
        _yigin.Children.Add(_hata);
        Content = _yigin;
        // Both texts are null at this point, so both lines start collapsed.
        Guncelle();
    }

    /// <summary>Girdinin kendisini etiketle hata satırı arasına koyar; cerceveli verilirse hatada çerçevesi kırmızı olur.</summary>
    protected void Govde(UIElement govde, Control? cerceveli = null) { _yigin.Children.Insert(1, govde); _cerceveli = cerceveli; }

    /// <summary>
    /// Each setter redraws both lines through Guncelle.
    /// </summary>
    public string? Etiket { get => _etiketMetni; set { _etiketMetni = value; Guncelle(); } }
    public bool Zorunlu { get => _zorunlu; set { _zorunlu = value; Guncelle(); } }

    /// <summary>Doğrulama mesajı; null ya da boş metin gizler.</summary>
    public string? Hata { get => _hataMetni; set { _hataMetni = value; Guncelle(); if (_cerceveli is not null) _cerceveli.BorderBrush = string.IsNullOrEmpty(value) ? Tema.Cizgi : Tema.HataRengi; } }

    private void Guncelle()
    {
        // " *" is appended when Zorunlu, but the whole label is still collapsed if its own text is
        // empty.
        _etiket.Text = (_etiketMetni ?? "") + (_zorunlu ? " *" : "");
        _etiket.Visibility = string.IsNullOrEmpty(_etiketMetni) ? Visibility.Collapsed : Visibility.Visible;
        _hata.Text = _hataMetni ?? "";
        _hata.Visibility = string.IsNullOrEmpty(_hataMetni) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>Tek ya da çok satırlı metin girdisi; yer tutucu kutu boşken görünür.</summary>
public sealed class MetinAlani : EtiketliGirdi
{
    public MetinAlani(string? etiket = null, string? deger = null, string? yerTutucu = null, bool uzun = false)
    {
        // A null value shows as an empty box.
        Kutu = new TextBox { Text = deger ?? "" };
        // Multi-line mode accepts Enter, wraps text, starts at 76 high, aligns text to the top and
        // scrolls vertically when needed.
        if (uzun)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 76;
            Kutu.VerticalContentAlignment = VerticalAlignment.Top;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        var g = new Grid();
        g.Children.Add(Kutu);
        if (!string.IsNullOrEmpty(yerTutucu))
        {
            // The placeholder sits in the same Grid cell over the box; IsHitTestVisible false lets
            // clicks pass through to the TextBox.
            var yazi = new TextBlock
            {
                Text = yerTutucu,
                Foreground = Tema.Soluk,
                IsHitTestVisible = false,
                Margin = new Thickness(9, uzun ? 6 : 0, 9, 0),
                VerticalAlignment = uzun ? VerticalAlignment.Top : VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Local helper, separate from the base class's private Guncelle; the placeholder shows
            // only while the box text is empty.
            void Guncelle() => yazi.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Kutu.TextChanged += (_, _) => Guncelle();
            Guncelle();
            g.Children.Add(yazi);
        }
        // Kutu is passed as the framed control, so a Hata message turns this box's border red.
        Govde(g, Kutu);
        Etiket = etiket;
    }

    public TextBox Kutu { get; }

    /// <summary>
    /// Never returns null, and a null assignment stores an empty string.
    /// </summary>
    public string Deger { get => Kutu.Text ?? ""; set => Kutu.Text = value ?? ""; }
}

/// <summary>Açılır liste; SeciliDeger seçili öğenin değeri (boş öğede null).</summary>
public sealed class SecimAlani : EtiketliGirdi
{
    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? yerTutucu = null)
    {
        // Items are laid out in a VirtualizingStackPanel instead of the default panel.
        Kutu = new ComboBox { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel))) };
        // Boş öğe: yer tutucu ya da (ön seçim yoksa) seçimi kaldırmak için.
        if (yerTutucu is not null || secili is null)
            Kutu.Items.Add(new ComboBoxItem { Content = yerTutucu ?? "", Foreground = Tema.Soluk, MinHeight = 22 });
        // Tag carries the stored value; the empty item has no Tag, which is how it is recognised
        // below.
        foreach (var s in secenekler) Kutu.Items.Add(new ComboBoxItem { Content = s.Etiket, Tag = s.Deger });
        var ogeler = Kutu.Items.Cast<ComboBoxItem>();
        // The item whose Tag equals secili is selected, otherwise the empty item; when secili
        // matches nothing and no placeholder was given, there is no empty item and nothing is
        // selected.
        Kutu.SelectedItem = ogeler.FirstOrDefault(o => o.Tag as string == secili) ?? ogeler.FirstOrDefault(o => o.Tag is null);
        Kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Govde(Kutu, Kutu);
        Etiket = etiket;
    }

    public ComboBox Kutu { get; }

    /// <summary>
    /// Null when the empty item is selected or nothing is selected.
    /// </summary>
    public string? SeciliDeger => (Kutu.SelectedItem as ComboBoxItem)?.Tag as string;

    public event EventHandler? Degisti;
}

/// <summary>Açık/kapalı anahtarı (onay kutusu).</summary>
public sealed class AnahtarAlani : EtiketliGirdi
{
    public AnahtarAlani(string? etiket, bool deger = false)
    {
        // The label text becomes the check box's own wrapping content, and Etiket is never set, so
        // the base label line stays hidden.
        Kutu = new CheckBox
        {
            Content = new TextBlock { Text = etiket ?? "", TextWrapping = TextWrapping.Wrap },
            IsChecked = deger,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 6),
        };
        // No framed control is passed, so an error message does not recolour any border here.
        Govde(Kutu);
        // Bottom alignment keeps the check box level with neighbouring inputs in the same row
        // whose labels take the top.
        VerticalAlignment = VerticalAlignment.Bottom;
    }

    public CheckBox Kutu { get; }
    /// <summary>
    /// An unset (indeterminate) state reads as false.
    /// </summary>
    public bool Deger => Kutu.IsChecked == true;
}

/// <summary>Tarih (isteğe bağlı saatle) seçici; Deger boşsa null.</summary>
public sealed class TarihAlani : EtiketliGirdi
{
    private readonly TextBox? _saat;

    public TarihAlani(string? etiket, DateTime? deger, bool saatli = false)
    {
        // Only the date part goes into the picker; the time goes to the separate box.
        Kutu = new DatePicker { SelectedDate = deger?.Date };
        if (saatli)
        {
            // The time box shows the value as invariant "HH:mm" and accepts at most five
            // characters.
            _saat = new TextBox { Text = deger?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "", Width = 64, MaxLength = 5, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Saat (SS:DD)" };
            var d = new DockPanel();
            // The time box is docked right and added before the picker, because a DockPanel's last
            // child fills the remaining space.
            DockPanel.SetDock(_saat, Dock.Right);
            d.Children.Add(_saat);
            d.Children.Add(Kutu);
            Govde(d, Kutu);
        }
        else Govde(Kutu, Kutu);
        Etiket = etiket;
    }

    public DatePicker Kutu { get; }

    public DateTime? Deger
    {
        get
        {
            if (Kutu.SelectedDate is not { } g) return null;
            // The time is added only if it parses and lies within one day: "9:05" gives the date
            // at 09:05, while an empty or unparseable box gives the date at midnight.
            if (_saat is not null && TimeSpan.TryParse(_saat.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var s) && s >= TimeSpan.Zero && s < TimeSpan.FromDays(1))
                return g.Date + s;
            return g.Date;
        }
    }
}

/// <summary>Serbest metin; yazarken listedeki önerileri tamamlar ve açılır listede gösterir.</summary>
public sealed class OneriliMetinAlani : EtiketliGirdi
{
    private readonly ComboBox _kutu;

    public OneriliMetinAlani(IEnumerable<string> oneriler)
    {
        // An editable combo box: free text can be typed, and the suggestions fill its drop-down.
        _kutu = new ComboBox { IsEditable = true, StaysOpenOnEdit = true, ItemsSource = oneriler };
        Govde(_kutu);
    }

    /// <summary>Kırpılmış metin; boşsa null.</summary>
    public object? DegerNesnesi => string.IsNullOrWhiteSpace(_kutu.Text) ? null : _kutu.Text.Trim();
}

/// <summary>Çoklu seçim: seçenek başına bir onay kutusu; Deger virgülle birleştirilmiş kodlar.</summary>
public sealed class CokluSecimAlani : EtiketliGirdi
{
    private readonly List<(CheckBox Kutu, string Kod)> _kutular = new();

    public CokluSecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili)
    {
        // The stored list is split at commas, with entries trimmed and empty ones dropped, so "a,
        // b,," gives a and b.
        var secilenler = (secili ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var p = new WrapPanel();
        foreach (var s in secenekler)
        {
            // A box starts ticked only when its exact code is in the stored list.
            var k = new CheckBox { Content = s.Etiket, IsChecked = secilenler.Contains(s.Deger), Margin = new Thickness(0, 4, 14, 4) };
            _kutular.Add((k, s.Deger));
            p.Children.Add(k);
        }
        Govde(p);
        Etiket = etiket;
    }

    public string? Deger
    {
        get
        {
            var s = _kutular.Where(k => k.Kutu.IsChecked == true).Select(k => k.Kod).ToList();
            // Codes are joined in the order of the options, not the order they were ticked; with
            // none ticked, the value is null.
            return s.Count == 0 ? null : string.Join(",", s);
        }
    }
}
