/*
 * Holds frozen brushes for a fixed palette of named colours, each with a text colour and a soft
 * background, plus the brand accent. Unknown colour names fall back to gray. Uygula must be called
 * with the brand colour to replace the accent pair and to register the warning and success brushes
 * and default TextBox, ComboBox and DatePicker styles in a resource dictionary.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Renkler ve tema kaynakları. Renk adları: yesil, mavi, sari, kirmizi, gri, mor, turuncu,
/// turkuaz. Kaynak anahtarları: WarnBrush, OkBrush.</summary>
public static class Tema
{
    // ad → (yazı/çizgi rengi, yumuşak zemin)
    private static readonly Dictionary<string, (Brush On, Brush Zemin)> Palet = new()
    {
        ["yesil"] = (Firca("#1E7D45"), Firca("#E3F4EA")),
        ["mavi"] = (Firca("#1D5FA8"), Firca("#E4EEFA")),
        ["sari"] = (Firca("#8A6100"), Firca("#FDF3D6")),
        ["kirmizi"] = (Firca("#B42318"), Firca("#FDE8E6")),
        ["gri"] = (Firca("#5B6573"), Firca("#EEF0F3")),
        ["mor"] = (Firca("#6B3FA0"), Firca("#EFE8F8")),
        ["turuncu"] = (Firca("#B54708"), Firca("#FDEEDE")),
        ["turkuaz"] = (Firca("#0E7C86"), Firca("#DEF5F6")),
    };

    public static readonly Brush Yazi = Firca("#1F2733");
    public static readonly Brush Soluk = Firca("#667085");
    public static readonly Brush Cizgi = Firca("#DDE2E8");
    public static readonly Brush Yuzey = Firca("#FFFFFF");
    public static readonly Brush Sayfa = Firca("#F5F7FA");
    public static readonly Brush Baslik = Firca("#F1F4F8");
    public static readonly Brush Cizgili = Firca("#FAFBFC");
    /// <summary>
    /// These are built through Renk, so Palet must stay declared above them; static initializers
    /// run in text order, and Palet would otherwise still be null here.
    /// </summary>
    public static readonly Brush Uyari = Renk("turuncu");
    public static readonly Brush Tamam = Renk("yesil");
    public static readonly Brush HataRengi = Renk("kirmizi");

    /// <summary>Markanın vurgu rengi (Uygula çağrılana kadar koyu mavi).</summary>
    public static Brush Vurgu { get; private set; } = Firca("#1D4E89");
    /// <summary>
    /// Soft accent background; Uygula replaces it together with Vurgu.
    /// </summary>
    public static Brush VurguZemin { get; private set; } = Firca("#E6EDF6");

    /// <summary>Renk adının yazı rengi; bilinmeyen ya da boş ad gri verir.</summary>
    public static Brush Renk(string? ad) => Bul(ad).On;

    /// <summary>Renk adının yumuşak zemin rengi (rozet, satır, uyarı zemini).</summary>
    public static Brush Zemin(string? ad) => Bul(ad).Zemin;

    /// <summary>
    /// A null name becomes "" and, like any unknown name, falls back to the gray pair.
    /// </summary>
    private static (Brush On, Brush Zemin) Bul(string? ad) => Palet.TryGetValue(ad ?? "", out var p) ? p : Palet["gri"];

    /// <summary>Vurgu rengini ("#rrggbb"), fırçaları ve varsayılan stilleri kaynaklara yükler.</summary>
    public static void Uygula(ResourceDictionary kaynaklar, string vurguRenk)
    {
        var v = (Color)ColorConverter.ConvertFromString(vurguRenk);
        Vurgu = Dondur(new SolidColorBrush(v));
        // Each channel is pulled 88% of the way towards white, with the fraction cut off: a red
        // channel of 29 gives 29 + 226*0.88 = 227.88, stored as 227.
        VurguZemin = Dondur(new SolidColorBrush(Color.FromRgb(Karistir(v.R), Karistir(v.G), Karistir(v.B))));
        kaynaklar["WarnBrush"] = Uyari;
        kaynaklar["OkBrush"] = Tamam;

        var kutu = new Style(typeof(TextBox));
        kutu.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        kutu.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 30.0));
        kutu.Setters.Add(new Setter(Control.BorderBrushProperty, Cizgi));
        kutu.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // A style keyed by type becomes the implicit style for every TextBox under this dictionary
        // that sets no style of its own.
        kaynaklar[typeof(TextBox)] = kutu;

        var secim = new Style(typeof(ComboBox));
        secim.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 30.0));
        secim.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        secim.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        kaynaklar[typeof(ComboBox)] = secim;

        var tarih = new Style(typeof(DatePicker));
        tarih.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 30.0));
        tarih.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        kaynaklar[typeof(DatePicker)] = tarih;
    }

    /// <summary>Bileşeni beyaza %88 yaklaştırır (vurgunun yumuşak zemini).</summary>
    private static byte Karistir(byte a) => (byte)(a + (255 - a) * 0.88);

    /// <summary>
    /// Every brush built here is frozen, which makes it immutable and usable from any thread.
    /// </summary>
    private static Brush Firca(string hex) => Dondur(new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)));

    private static Brush Dondur(SolidColorBrush b) { b.Freeze(); return b; }
}
