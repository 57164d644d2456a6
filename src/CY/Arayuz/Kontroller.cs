using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Açılır liste öğesi: saklanan değer ve görünen etiket.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>Form satırındaki genişlik, 12'de kaç birim.</summary>
public enum AlanGenisligi { Ceyrek = 3, UcteBir = 4, Yarim = 6, IkiUcte = 8, Tam = 12 }

/// <summary>Tablo sütunu: başlık, sağa yaslı (sayılar), genişlik ("Auto", "*", "2*", "120"), en az genişlik.</summary>
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sagaYasli = false, string? genislik = null, double enAzGenislik = 0)
    {
        Baslik = baslik;
        SagaYasli = sagaYasli;
        Genislik = genislik;
        EnAzGenislik = enAzGenislik;
    }

    public string Baslik { get; }
    public bool SagaYasli { get; }
    public string? Genislik { get; }
    public double EnAzGenislik { get; }

    public static implicit operator TabloSutunu(string baslik) => new(baslik);

    internal GridLength Uzunluk()
    {
        var g = Genislik?.Trim();
        if (string.IsNullOrEmpty(g) || g == "*") return new GridLength(1, GridUnitType.Star);
        if (g.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (g.EndsWith('*'))
            return double.TryParse(g[..^1], System.Globalization.NumberStyles.Float, inv, out var y) && y > 0
                ? new GridLength(y, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        return double.TryParse(g, System.Globalization.NumberStyles.Float, inv, out var p) && p > 0
            ? new GridLength(p) : new GridLength(1, GridUnitType.Star);
    }
}

/// <summary>Bir sayfanın sonucu: içerik, başlık, alt başlık ve araç çubuğu düğmeleri.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public UIElement Icerik { get; }
    public string? Baslik { get; set; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>Öğeleri aralıklı dizen yığın (dikey ya da yatay); gizli öğeler yer kaplamaz.</summary>
public class Yigin : StackPanel
{
    private double _aralik;

    public double Aralik
    {
        get => _aralik;
        set { _aralik = Math.Max(0, value); InvalidateMeasure(); }
    }

    protected override Size MeasureOverride(Size sinir)
    {
        bool yatay = Orientation == Orientation.Horizontal;
        var cocukSiniri = yatay ? new Size(double.PositiveInfinity, sinir.Height) : new Size(sinir.Width, double.PositiveInfinity);
        double ana = 0, capraz = 0;
        int n = 0;
        foreach (UIElement? c in InternalChildren)
        {
            if (c is null) continue;
            c.Measure(cocukSiniri);
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            ana += yatay ? d.Width : d.Height;
            capraz = Math.Max(capraz, yatay ? d.Height : d.Width);
            n++;
        }
        if (n > 1) ana += _aralik * (n - 1);
        return yatay ? new Size(ana, capraz) : new Size(capraz, ana);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        bool yatay = Orientation == Orientation.Horizontal;
        double konum = 0;
        bool ilk = true;
        foreach (UIElement? c in InternalChildren)
        {
            if (c is null || c.Visibility == Visibility.Collapsed) continue;
            if (!ilk) konum += _aralik;
            ilk = false;
            var d = c.DesiredSize;
            if (yatay) { c.Arrange(new Rect(konum, 0, d.Width, boyut.Height)); konum += d.Width; }
            else { c.Arrange(new Rect(0, konum, boyut.Width, d.Height)); konum += d.Height; }
        }
        return boyut;
    }
}

/// <summary>Eşit sütunlu ızgara; sütun başına en az genişlik verilirse dar alanda sütun sayısını azaltır.</summary>
public sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; set; } = 2;
    public double Aralik { get; set; } = 12;
    public double EnAzGenislik { get; set; }

    private int KolonSayisi(double genislik)
    {
        int k = Math.Max(1, Sutun);
        if (EnAzGenislik > 0 && !double.IsInfinity(genislik))
            k = Math.Clamp((int)Math.Floor((genislik + Aralik) / (EnAzGenislik + Aralik)), 1, k);
        return k;
    }

    private List<UIElement> Gorunenler() =>
        InternalChildren.OfType<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    protected override Size MeasureOverride(Size sinir)
    {
        int k = KolonSayisi(sinir.Width);
        double kw = double.IsInfinity(sinir.Width) ? double.PositiveInfinity : Math.Max(0, (sinir.Width - Aralik * (k - 1)) / k);
        double enGenis = 0, yukseklik = 0, satir = 0;
        var ogeler = Gorunenler();
        foreach (UIElement c in InternalChildren) c.Measure(new Size(kw, double.PositiveInfinity));
        for (int i = 0; i < ogeler.Count; i++)
        {
            var d = ogeler[i].DesiredSize;
            enGenis = Math.Max(enGenis, d.Width);
            satir = Math.Max(satir, d.Height);
            if (i % k == k - 1 || i == ogeler.Count - 1)
            {
                yukseklik += satir + (i >= k ? Aralik : 0);
                satir = 0;
            }
        }
        double w = double.IsInfinity(sinir.Width) ? enGenis * Math.Min(k, ogeler.Count) + Aralik * Math.Max(0, Math.Min(k, ogeler.Count) - 1) : sinir.Width;
        return new Size(w, yukseklik);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        int k = KolonSayisi(boyut.Width);
        double kw = Math.Max(0, (boyut.Width - Aralik * (k - 1)) / k);
        var ogeler = Gorunenler();
        double y = 0;
        for (int bas = 0; bas < ogeler.Count; bas += k)
        {
            var satir = ogeler.Skip(bas).Take(k).ToList();
            double h = satir.Max(c => c.DesiredSize.Height);
            for (int j = 0; j < satir.Count; j++) satir[j].Arrange(new Rect(j * (kw + Aralik), y, kw, h));
            y += h + Aralik;
        }
        return boyut;
    }
}

/// <summary>Etiketli girdilerin ortak kabuğu: üstte etiket, altta açıklama ve hata satırı.</summary>
public abstract class EtiketliGirdi : UserControl
{
    private readonly TextBlock _etiket = new() { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), Foreground = Tema.Yazi };
    private readonly TextBlock _aciklama = new() { FontSize = 11.5, Foreground = Tema.Soluk, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
    private readonly TextBlock _hata = new() { FontSize = 11.5, Foreground = Tema.HataRengi, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
    private readonly StackPanel _yigin = new();
    private string? _etiketMetni, _aciklamaMetni, _hataMetni;
    private bool _zorunlu;

    protected EtiketliGirdi()
    {
        _yigin.Children.Add(_etiket);
        _yigin.Children.Add(_aciklama);
        _yigin.Children.Add(_hata);
        Content = _yigin;
        Focusable = false;
        Guncelle();
    }

    /// <summary>Girdinin kendisini etiketle açıklama arasına koyar.</summary>
    protected void Govde(UIElement govde) => _yigin.Children.Insert(1, govde);

    public string? Etiket { get => _etiketMetni; set { _etiketMetni = value; Guncelle(); } }
    public bool Zorunlu { get => _zorunlu; set { _zorunlu = value; Guncelle(); } }
    public string? Aciklama { get => _aciklamaMetni; set { _aciklamaMetni = value; Guncelle(); } }

    /// <summary>Doğrulama mesajı; null ya da boş metin gizler.</summary>
    public string? Hata { get => _hataMetni; set { _hataMetni = value; Guncelle(); HataDurumu(!string.IsNullOrEmpty(value)); } }

    protected virtual void HataDurumu(bool hataVar) { }

    private void Guncelle()
    {
        _etiket.Text = (_etiketMetni ?? "") + (_zorunlu ? " *" : "");
        _etiket.Visibility = string.IsNullOrEmpty(_etiketMetni) ? Visibility.Collapsed : Visibility.Visible;
        _aciklama.Text = _aciklamaMetni ?? "";
        _aciklama.Visibility = string.IsNullOrEmpty(_aciklamaMetni) ? Visibility.Collapsed : Visibility.Visible;
        _hata.Text = _hataMetni ?? "";
        _hata.Visibility = string.IsNullOrEmpty(_hataMetni) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Boşken görünen soluk yer tutucu yazı (tıklamayı geçirir).</summary>
    internal static TextBlock YerTutucuYazi(string? metin, bool ust) => new()
    {
        Text = metin ?? "",
        Foreground = Tema.Soluk,
        IsHitTestVisible = false,
        Margin = new Thickness(9, ust ? 6 : 0, 9, 0),
        VerticalAlignment = ust ? VerticalAlignment.Top : VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
}

/// <summary>Tek ya da çok satırlı metin girdisi.</summary>
public sealed class MetinAlani : EtiketliGirdi
{
    private readonly TextBlock _yerTutucu;

    public MetinAlani(string? etiket = null, string? deger = null, string? yerTutucu = null, bool uzun = false)
    {
        Kutu = new TextBox { Text = deger ?? "" };
        if (uzun)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 76;
            Kutu.VerticalContentAlignment = VerticalAlignment.Top;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        _yerTutucu = YerTutucuYazi(yerTutucu, uzun);
        var g = new Grid();
        g.Children.Add(Kutu);
        g.Children.Add(_yerTutucu);
        Govde(g);
        Etiket = etiket;
        Kutu.TextChanged += (_, _) => { YerTutucuGuncelle(); Degisti?.Invoke(this, EventArgs.Empty); };
        YerTutucuGuncelle();
    }

    public TextBox Kutu { get; }

    public string Deger { get => Kutu.Text ?? ""; set => Kutu.Text = value ?? ""; }

    public string? YerTutucu { get => _yerTutucu.Text; set { _yerTutucu.Text = value ?? ""; YerTutucuGuncelle(); } }

    public int EnCokUzunluk { get => Kutu.MaxLength; set => Kutu.MaxLength = Math.Max(0, value); }

    public bool SaltOkunur
    {
        get => Kutu.IsReadOnly;
        set { Kutu.IsReadOnly = value; Kutu.Background = value ? Tema.Baslik : Brushes.White; Kutu.IsTabStop = !value; }
    }

    public event EventHandler? Degisti;

    private void YerTutucuGuncelle() =>
        _yerTutucu.Visibility = Kutu.Text.Length == 0 && _yerTutucu.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    protected override void HataDurumu(bool hataVar) => Kutu.BorderBrush = hataVar ? Tema.HataRengi : Tema.Cizgi;
}

/// <summary>Açılır liste; SeciliDeger seçili öğenin değeri (boş öğede null).</summary>
public sealed class SecimAlani : EtiketliGirdi
{
    private bool _yukleniyor;

    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? yerTutucu = null)
    {
        Secenekler = secenekler.ToList();
        Kutu = new ComboBox { IsTextSearchEnabled = true };
        Kutu.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        _yukleniyor = true;
        // Boş öğe: yer tutucu ya da (ön seçim yoksa) seçimi kaldırmak için.
        if (yerTutucu is not null || secili is null)
            Kutu.Items.Add(new ComboBoxItem { Content = yerTutucu ?? "", Tag = null, Foreground = Tema.Soluk, MinHeight = 22 });
        foreach (var s in Secenekler) Kutu.Items.Add(new ComboBoxItem { Content = s.Etiket, Tag = s.Deger });
        SeciliDeger = secili;
        _yukleniyor = false;
        Kutu.SelectionChanged += (_, _) => { if (!_yukleniyor) Degisti?.Invoke(this, EventArgs.Empty); };
        Govde(Kutu);
        Etiket = etiket;
    }

    public ComboBox Kutu { get; }
    public IReadOnlyList<SecimOgesi> Secenekler { get; }

    public string? SeciliDeger
    {
        get => (Kutu.SelectedItem as ComboBoxItem)?.Tag as string;
        set
        {
            int bul = -1;
            for (int i = 0; i < Kutu.Items.Count; i++)
                if (Kutu.Items[i] is ComboBoxItem o && string.Equals(o.Tag as string, value, StringComparison.Ordinal)) { bul = i; break; }
            if (bul < 0 && Kutu.Items.Count > 0 && Kutu.Items[0] is ComboBoxItem { Tag: null }) bul = 0;
            Kutu.SelectedIndex = bul;
        }
    }

    /// <summary>Listede yoksa bir seçenek ekler (ör. ilk 500 kaydın dışındaki mevcut değer).</summary>
    public void SecenekEkle(string deger, string etiket)
    {
        foreach (var o in Kutu.Items)
            if (o is ComboBoxItem c && string.Equals(c.Tag as string, deger, StringComparison.Ordinal)) return;
        _yukleniyor = true;
        Kutu.Items.Add(new ComboBoxItem { Content = etiket, Tag = deger });
        _yukleniyor = false;
    }

    /// <summary>Seçili öğenin etiketi (boş öğede null).</summary>
    public string? SeciliEtiket => SeciliDeger is null ? null : (Kutu.SelectedItem as ComboBoxItem)?.Content as string;

    public event EventHandler? Degisti;

    protected override void HataDurumu(bool hataVar) => Kutu.BorderBrush = hataVar ? Tema.HataRengi : Tema.Cizgi;
}

/// <summary>Açık/kapalı anahtarı (onay kutusu).</summary>
public sealed class AnahtarAlani : EtiketliGirdi
{
    public AnahtarAlani(string? etiket, bool deger = false)
    {
        Kutu = new CheckBox
        {
            Content = new TextBlock { Text = etiket ?? "", TextWrapping = TextWrapping.Wrap },
            IsChecked = deger,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 6),
        };
        Govde(Kutu);
        VerticalAlignment = VerticalAlignment.Bottom;
    }

    public CheckBox Kutu { get; }
    public bool Deger { get => Kutu.IsChecked == true; set => Kutu.IsChecked = value; }
}

/// <summary>Tarih (isteğe bağlı saatle) seçici; Deger boşsa null.</summary>
public sealed class TarihAlani : EtiketliGirdi
{
    private readonly TextBox? _saat;

    public TarihAlani(string? etiket, DateTime? deger, bool saatli = false)
    {
        Kutu = new DatePicker { SelectedDate = deger?.Date, SelectedDateFormat = DatePickerFormat.Short };
        if (saatli)
        {
            _saat = new TextBox { Text = deger?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "", Width = 64, MaxLength = 5, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Saat (SS:DD)" };
            var d = new DockPanel();
            DockPanel.SetDock(_saat, Dock.Right);
            d.Children.Add(_saat);
            d.Children.Add(Kutu);
            Govde(d);
        }
        else Govde(Kutu);
        Etiket = etiket;
    }

    public DatePicker Kutu { get; }

    public DateTime? Deger
    {
        get
        {
            if (Kutu.SelectedDate is not { } g) return null;
            var t = g.Date;
            if (_saat is not null && TimeSpan.TryParse(_saat.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var s) && s >= TimeSpan.Zero && s < TimeSpan.FromDays(1))
                t = t.Add(s);
            return t;
        }
        set
        {
            Kutu.SelectedDate = value?.Date;
            if (_saat is not null) _saat.Text = value?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
    }

    protected override void HataDurumu(bool hataVar) => Kutu.BorderBrush = hataVar ? Tema.HataRengi : Tema.Cizgi;
}

/// <summary>Serbest metin; yazarken listedeki önerileri tamamlar ve açılır listede gösterir.</summary>
public sealed class OneriliMetinAlani : EtiketliGirdi
{
    public OneriliMetinAlani(IEnumerable<string> oneriler, string? deger = null)
    {
        Kutu = new ComboBox
        {
            IsEditable = true,
            IsTextSearchEnabled = true,
            StaysOpenOnEdit = true,
            ItemsSource = oneriler.Where(o => !string.IsNullOrWhiteSpace(o)).Distinct().ToList(),
            Text = deger ?? "",
        };
        Govde(Kutu);
    }

    public ComboBox Kutu { get; }

    public string Deger { get => Kutu.Text ?? ""; set => Kutu.Text = value ?? ""; }

    /// <summary>Kırpılmış metin; boşsa null.</summary>
    public object? DegerNesnesi => string.IsNullOrWhiteSpace(Kutu.Text) ? null : Kutu.Text.Trim();

    protected override void HataDurumu(bool hataVar) => Kutu.BorderBrush = hataVar ? Tema.HataRengi : Tema.Cizgi;
}

/// <summary>Çoklu seçim: seçenek başına bir onay kutusu; Deger virgülle birleştirilmiş kodlar.</summary>
public sealed class CokluSecimAlani : EtiketliGirdi
{
    private readonly List<(CheckBox Kutu, string Kod)> _kutular = new();

    public CokluSecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null)
    {
        var secilenler = Ayir(secili);
        var p = new WrapPanel();
        foreach (var s in secenekler)
        {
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
            return s.Count == 0 ? null : string.Join(",", s);
        }
        set
        {
            var secilenler = Ayir(value);
            foreach (var (k, kod) in _kutular) k.IsChecked = secilenler.Contains(kod);
        }
    }

    private static HashSet<string> Ayir(string? metin) =>
        (metin ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
}
