using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Renkler ve tema kaynakları. Renk adları: yesil, mavi, sari, kirmizi, gri, mor, turuncu,
/// turkuaz (ya da "#rrggbb"). Kaynak anahtarları: AccentBrush, AccentSoftBrush, WarnBrush, OkBrush,
/// ErrorBrush, TextBrush, MutedBrush, LineBrush, SurfaceBrush, PageBrush, HeaderBrush.</summary>
public static class Tema
{
    // ad → (yazı/çizgi rengi, yumuşak zemin)
    private static readonly Dictionary<string, (string On, string Zemin)> Paleti = new(StringComparer.OrdinalIgnoreCase)
    {
        ["yesil"] = ("#1E7D45", "#E3F4EA"),
        ["mavi"] = ("#1D5FA8", "#E4EEFA"),
        ["sari"] = ("#8A6100", "#FDF3D6"),
        ["kirmizi"] = ("#B42318", "#FDE8E6"),
        ["gri"] = ("#5B6573", "#EEF0F3"),
        ["mor"] = ("#6B3FA0", "#EFE8F8"),
        ["turuncu"] = ("#B54708", "#FDEEDE"),
        ["turkuaz"] = ("#0E7C86", "#DEF5F6"),
    };

    public static readonly Brush Yazi = Firca("#1F2733");
    public static readonly Brush Soluk = Firca("#667085");
    public static readonly Brush Cizgi = Firca("#DDE2E8");
    public static readonly Brush Yuzey = Firca("#FFFFFF");
    public static readonly Brush Sayfa = Firca("#F5F7FA");
    public static readonly Brush Baslik = Firca("#F1F4F8");
    public static readonly Brush Cizgili = Firca("#FAFBFC");
    public static readonly Brush Uyari = Firca("#B54708");
    public static readonly Brush Tamam = Firca("#1E7D45");
    public static readonly Brush HataRengi = Firca("#B42318");

    /// <summary>Markanın vurgu rengi (Uygula çağrılana kadar koyu mavi).</summary>
    public static Brush Vurgu { get; private set; } = Firca("#1D4E89");
    public static Brush VurguZemin { get; private set; } = Firca("#E6EDF6");

    /// <summary>Arayüz yazı tipi (pencereler FontFamily olarak kullanır).</summary>
    public static readonly FontFamily YaziTipi = new("Segoe UI");

    /// <summary>Renk adının yazı rengi; bilinmeyen ya da boş ad gri verir.</summary>
    public static Brush Renk(string? ad) => Coz(ad, zemin: false);

    /// <summary>Renk adının yumuşak zemin rengi (rozet, satır, uyarı zemini).</summary>
    public static Brush Zemin(string? ad) => Coz(ad, zemin: true);

    /// <summary>Fırçaları ve varsayılan stilleri kaynaklara yükler; vurgu rengi "#rrggbb".</summary>
    public static void Uygula(ResourceDictionary kaynaklar, string vurguRenk)
    {
        if (RenkCoz(vurguRenk) is { } v)
        {
            Vurgu = Dondur(new SolidColorBrush(v));
            VurguZemin = Dondur(new SolidColorBrush(Karistir(v, Colors.White, 0.88)));
        }
        Yukle(kaynaklar);
        // Ayrı pencereler (form, ileti) de aynı kaynakları görsün.
        var uyg = Application.Current?.Resources;
        if (uyg is not null && !ReferenceEquals(uyg, kaynaklar)) Yukle(uyg);
    }

    private static void Yukle(ResourceDictionary k)
    {
        k["AccentBrush"] = Vurgu;
        k["AccentSoftBrush"] = VurguZemin;
        k["WarnBrush"] = Uyari;
        k["OkBrush"] = Tamam;
        k["ErrorBrush"] = HataRengi;
        k["TextBrush"] = Yazi;
        k["MutedBrush"] = Soluk;
        k["LineBrush"] = Cizgi;
        k["SurfaceBrush"] = Yuzey;
        k["PageBrush"] = Sayfa;
        k["HeaderBrush"] = Baslik;

        var kutu = new Style(typeof(TextBox));
        kutu.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        kutu.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 30.0));
        kutu.Setters.Add(new Setter(Control.BorderBrushProperty, Cizgi));
        kutu.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        k[typeof(TextBox)] = kutu;

        var secim = new Style(typeof(ComboBox));
        secim.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 30.0));
        secim.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        secim.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        k[typeof(ComboBox)] = secim;

        var tarih = new Style(typeof(DatePicker));
        tarih.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 30.0));
        tarih.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        k[typeof(DatePicker)] = tarih;

        var ipucu = new Style(typeof(ToolTip));
        ipucu.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
        k[typeof(ToolTip)] = ipucu;
    }

    private static Brush Coz(string? ad, bool zemin)
    {
        if (!string.IsNullOrWhiteSpace(ad))
        {
            if (Paleti.TryGetValue(ad.Trim(), out var p)) return Onbellek(zemin ? p.Zemin : p.On);
            if (RenkCoz(ad) is { } c)
                return zemin ? Dondur(new SolidColorBrush(Karistir(c, Colors.White, 0.86))) : Dondur(new SolidColorBrush(c));
        }
        return Onbellek(zemin ? Paleti["gri"].Zemin : Paleti["gri"].On);
    }

    private static readonly Dictionary<string, Brush> Fircalar = new(StringComparer.OrdinalIgnoreCase);

    private static Brush Onbellek(string hex)
    {
        lock (Fircalar)
        {
            if (!Fircalar.TryGetValue(hex, out var f)) Fircalar[hex] = f = Firca(hex);
            return f;
        }
    }

    internal static Color? RenkCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin) || !metin.TrimStart().StartsWith('#')) return null;
        try { return (Color)ColorConverter.ConvertFromString(metin.Trim()); }
        catch (FormatException) { return null; }
    }

    private static Color Karistir(Color a, Color b, double oran) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * oran), (byte)(a.G + (b.G - a.G) * oran), (byte)(a.B + (b.B - a.B) * oran));

    private static Brush Firca(string hex) => Dondur(new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)));

    private static Brush Dondur(SolidColorBrush b) { b.Freeze(); return b; }
}
