using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Navigation: dashboard, lists, records, pages, reports, forms and printing.</summary>
public static class Gezgin
{
    /// <summary>The open office application (set at start-up).</summary>
    public static Uygulama App { get; set; } = null!;

    /// <summary>The main window showing the screens; null while none is open (e.g. screenshots).</summary>
    internal static AnaPencere? Pencere { get; set; }

    private static readonly List<Hedef> Gecmis = new();
    private static Hedef? _simdiki;

    internal static bool GeriVar => Gecmis.Count > 0;

    // --- Public navigation -------------------------------------------------

    /// <summary>Opens the detail screen of a record.</summary>
    public static void Ac(string varlik, long id) => Git(new Hedef("detay", varlik) { Id = id });

    /// <summary>Opens the list of an entity; filtre is an anonymous object of field values plus "mod".</summary>
    public static void Liste(string varlik, object? filtre = null) =>
        Git(new Hedef("liste", varlik) { Parametreler = SayfaBaglami.Nesneden(filtre) });

    /// <summary>Opens a sector page (d.Sayfa) or a built-in one ("__ajanda", "__ayarlar").</summary>
    public static void Sayfa(string ad, object? parametreler = null) =>
        Git(new Hedef("sayfa", ad) { Parametreler = SayfaBaglami.Nesneden(parametreler) });

    /// <summary>Opens a report (d.Rapor).</summary>
    public static void Rapor(string ad) => Git(new Hedef("rapor", ad));

    /// <summary>Opens the dashboard.</summary>
    public static void Pano() => Git(new Hedef("pano", ""));

    /// <summary>
    /// Opens the new-record form pre-filled with the anonymous object's properties. Returns the new
    /// id (a boxed long) when a record was saved, otherwise null.
    /// </summary>
    public static object? YeniKayit(string varlik, object? onDegerler = null)
    {
        // Prefill values keep their types.
        var degerler = onDegerler?.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .ToDictionary(p => p.Name, p => p.GetValue(onDegerler));
        long? id = null;
        KayitIslemleri.Dene(App, () => id = FormPenceresi.Ac(App, varlik, null, degerler));
        // FormPenceresi announces the change itself (KayitIslemleri.Duyur).
        return id;
    }

    /// <summary>Builds the document registered under kod for the record, writes a temporary PDF and opens it.</summary>
    public static void Yazdir(string varlik, long id, string kod)
    {
        var app = App;
        KayitIslemleri.Dene(app, () =>
        {
            var belge = BelgeServisi.Olustur(app, varlik, id, kod)
                ?? throw new Hata("Bu kayıt için “" + BelgeServisi.BelgeEtiketi(app, varlik, kod) + "” hazırlanamıyor.");
            var yol = Path.Combine(Path.GetTempPath(), Kabuk.DosyaAdi(belge.Baslik + "-" + id)
                + "-" + Saat.Simdi.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".pdf");
            belge.PdfKaydet(yol);
            Ileti.Baglanti(yol);
        });
    }

    /// <summary>Goes back to the previous screen.</summary>
    public static void Geri()
    {
        if (Gecmis.Count == 0) return;
        _simdiki = Gecmis[^1];
        Gecmis.RemoveAt(Gecmis.Count - 1);
        Goruntule(_simdiki, false);
    }

    // --- Internals ------------------------------------------------------------

    internal sealed class Hedef(string tur, string ad)
    {
        /// <summary>pano, liste, detay, sayfa or rapor.</summary>
        public string Tur { get; } = tur;
        public string Ad { get; } = ad;
        public long Id { get; init; }
        public Dictionary<string, string> Parametreler { get; set; } = new();

        public string NavAnahtari => Tur switch
        {
            "pano" => "pano",
            "liste" or "detay" => "v:" + Ad,
            "sayfa" => "s:" + Ad,
            _ => "r:" + Ad,
        };
    }

    private static void Git(Hedef h)
    {
        if (_simdiki is not null) Gecmis.Add(_simdiki);
        _simdiki = h;
        Goruntule(h, false);
    }

    /// <summary>Shows a target; yerinde keeps the scroll position (a redraw of the same screen).</summary>
    private static void Goruntule(Hedef h, bool yerinde)
    {
        if (Pencere is null) return;
        FrameworkElement gorunum;
        try
        {
            // Only redraw when the screen is still the current one.
            gorunum = Hazirla(h, () => { if (ReferenceEquals(_simdiki, h)) Goruntule(h, true); });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            gorunum = Cerceve(Ui.Uyari(ex is Hata ? ex.Message : "Ekran hazırlanırken bir hata oluştu: " + ex.Message, "hata"), "Ekran açılamadı");
        }
        Pencere.Yerlestir(gorunum, h.NavAnahtari, yerinde);
    }

    /// <summary>Builds the screen of a target (header + body) without showing it.</summary>
    internal static FrameworkElement Hazirla(Hedef h, Action yeniden)
    {
        var app = App;
        // The page changed its parameters: keep them for this history entry and redraw.
        var b = new SayfaBaglami(h.Parametreler, y =>
        {
            h.Parametreler = y.Parametreler;
            yeniden();
        });
        return h.Tur switch
        {
            "pano" => Cerceve(CY.Arayuz.Pano.Olustur(app), "Pano"),
            "liste" => Cerceve(ListeEkrani.Olustur(app, h.Ad, h.Parametreler), app.Varlik(h.Ad).CogulEtiket),
            "detay" => Cerceve(DetayEkrani.Olustur(app, h.Ad, h.Id), null),
            "sayfa" when h.Ad == "__ajanda" => Cerceve(Ajanda.Olustur(app, b), null),
            "sayfa" when h.Ad == "__ayarlar" => Cerceve(Ayarlar.Olustur(app, b), null),
            "sayfa" => Cerceve(app.Davranis.Sayfalar[h.Ad](app, b)!, SayfaAdi(app, h.Ad)),
            _ => Cerceve(app.Davranis.Raporlar[h.Ad](app, b), RaporAdi(app, h.Ad)),
        };
    }

    /// <summary>Screen-scenario target "s:&lt;page&gt;" / "r:&lt;report&gt;".</summary>
    internal static Hedef SenaryoHedefi(string hedef, object parametreler) =>
        new(hedef.StartsWith("r:", StringComparison.Ordinal) ? "rapor" : "sayfa", hedef[2..]) { Parametreler = SayfaBaglami.Nesneden(parametreler) };

    internal static string SayfaAdi(Uygulama app, string ad) => app.Sema.SayfaAdlari.GetValueOrDefault(ad, ad);

    internal static string RaporAdi(Uygulama app, string ad) => app.Sema.RaporAdlari.GetValueOrDefault(ad, ad);

    /// <summary>
    /// Screen frame: header (title, subtitle, actions) over the body. A SayfaIcerigi supplies its own
    /// title/subtitle/actions; a plain element gets the given title (none when null).
    /// </summary>
    private static FrameworkElement Cerceve(object sonuc, string? baslik)
    {
        var sayfa = sonuc as SayfaIcerigi ?? new SayfaIcerigi((UIElement)sonuc);
        if (!string.IsNullOrWhiteSpace(sayfa.Baslik)) baslik = sayfa.Baslik;

        var kok = new DockPanel { Margin = new Thickness(28, 22, 28, 28) };
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
        var sag = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var a in sayfa.Aksiyonlar)
        {
            if (a is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 0);
            sag.Children.Add(a);
        }
        DockPanel.SetDock(sag, Dock.Right);
        ust.Children.Add(sag);
        var sol = Ui.Dikey(3,
            string.IsNullOrWhiteSpace(baslik) ? null : Kabuk.Yazi(baslik, 22, true),
            string.IsNullOrWhiteSpace(sayfa.AltBaslik) ? null : Kabuk.Yazi(sayfa.AltBaslik, 13, false, Tema.Soluk));
        sol.VerticalAlignment = VerticalAlignment.Center;
        ust.Children.Add(sol);
        DockPanel.SetDock(ust, Dock.Top);
        if (sol.Children.Count + sag.Children.Count > 0) kok.Children.Add(ust);
        kok.Children.Add(sayfa.Icerik);
        return kok;
    }
}
