using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Navigation: dashboard, lists, records, pages, reports, forms and printing.</summary>
public static class Gezgin
{
    /// <summary>The open office application (set at start-up).</summary>
    public static Uygulama App { get; set; } = null!;

    /// <summary>The main window showing the screens; null while none is open (e.g. screenshots).</summary>
    internal static AnaPencere? Pencere { get; set; }

    private const int GecmisSiniri = 60;
    private static readonly List<Hedef> Gecmis = new();
    private static Hedef? _simdiki;
    private static bool _yenilemeBekliyor;

    internal static bool GeriVar => Gecmis.Count > 0;

    internal static Hedef? Simdiki => _simdiki;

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
    public static void Rapor(string ad, object? parametreler = null) =>
        Git(new Hedef("rapor", ad) { Parametreler = SayfaBaglami.Nesneden(parametreler) });

    /// <summary>Opens the dashboard.</summary>
    public static void Pano() => Git(new Hedef("pano", ""));

    /// <summary>Shows a ready element (or SayfaIcerigi) as a screen.</summary>
    public static void Goster(object icerik, string baslik) => Git(new Hedef("icerik", baslik) { Sabit = icerik });

    /// <summary>
    /// Opens the new-record form pre-filled with the anonymous object's properties. Returns the new
    /// id (a boxed long) when a record was saved, otherwise null.
    /// </summary>
    public static object? YeniKayit(string varlik, object? onDegerler = null)
    {
        var degerler = OnDegerler(onDegerler);
        long? id = null;
        KayitIslemleri.Dene(App, () => id = FormPenceresi.Ac(App, varlik, null, degerler));
        // FormPenceresi announces the change itself (KayitIslemleri.Duyur).
        return id is long yeni ? yeni : null;
    }

    /// <summary>Builds the document registered under kod for the record, writes a temporary PDF and opens it.</summary>
    public static void Yazdir(string varlik, long id, string kod)
    {
        var app = App;
        KayitIslemleri.Dene(app, () =>
        {
            var belge = BelgeServisi.Olustur(app, varlik, id, kod)
                ?? throw new Hata("Bu kayıt için “" + BelgeEtiketi(app, varlik, kod) + "” hazırlanamıyor.");
            var klasor = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(app.Sektor.Marka.AsciiAd) ? "CY" : app.Sektor.Marka.AsciiAd, "belgeler");
            Directory.CreateDirectory(klasor);
            var ad = Kabuk.DosyaAdi((string.IsNullOrWhiteSpace(belge.Baslik) ? kod : belge.Baslik) + "-" + id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".pdf";
            var yol = Path.Combine(klasor, ad);
            belge.PdfKaydet(yol);
            try
            {
                Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Ileti.Bilgi("PDF oluşturuldu ancak açacak bir program bulunamadı:" + Environment.NewLine + yol, "Belge hazır");
            }
        });
    }

    /// <summary>Goes back to the previous screen.</summary>
    public static void Geri()
    {
        if (Gecmis.Count == 0) return;
        var h = Gecmis[^1];
        Gecmis.RemoveAt(Gecmis.Count - 1);
        _simdiki = h;
        Goruntule(h, false);
    }

    // --- Internals ------------------------------------------------------------

    internal sealed class Hedef
    {
        public Hedef(string tur, string ad)
        {
            Tur = tur;
            Ad = ad;
        }

        /// <summary>pano, liste, detay, sayfa, rapor or icerik.</summary>
        public string Tur { get; }
        public string Ad { get; }
        public long Id { get; init; }
        public Dictionary<string, string> Parametreler { get; set; } = new();
        public object? Sabit { get; init; }
        public double Kaydirma { get; set; }

        public string NavAnahtari => Tur switch
        {
            "pano" => "pano",
            "liste" or "detay" => "v:" + Ad,
            "sayfa" => "s:" + Ad,
            "rapor" => "r:" + Ad,
            _ => "",
        };
    }

    /// <summary>Forgets the history (new main window / new user).</summary>
    internal static void Sifirla()
    {
        Gecmis.Clear();
        _simdiki = null;
    }

    private static void Git(Hedef h)
    {
        if (Pencere is null) return;
        if (_simdiki is not null)
        {
            _simdiki.Kaydirma = Pencere.Kaydirma;
            Gecmis.Add(_simdiki);
            if (Gecmis.Count > GecmisSiniri) Gecmis.RemoveAt(0);
        }
        _simdiki = h;
        Goruntule(h, false);
    }

    /// <summary>Redraws the current screen (keeping the scroll position).</summary>
    internal static void Yenile()
    {
        if (_simdiki is not null && Pencere is not null) Goruntule(_simdiki, true);
    }

    private static void Goruntule(Hedef h, bool yerinde)
    {
        var pencere = Pencere;
        if (pencere is null) return;
        double kaydirma = yerinde ? pencere.Kaydirma : h.Kaydirma;
        FrameworkElement gorunum;
        try
        {
            gorunum = Hazirla(h, () =>
            {
                // Only redraw when the screen is still the current one.
                if (ReferenceEquals(_simdiki, h)) Goruntule(h, true);
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            gorunum = HataGorunumu(ex);
        }
        var onceki = Gecmis.Count > 0 ? Baslik(Gecmis[^1]) : null;
        pencere.Yerlestir(gorunum, Baslik(h), onceki, h.NavAnahtari, kaydirma);
    }

    /// <summary>Called on KayitIslemleri.Degisti: the shell's own screens redraw (lists/details refresh themselves).</summary>
    internal static void DegisiklikGeldi(string varlik)
    {
        var h = _simdiki;
        if (h is null || Pencere is null) return;
        bool ilgili = h.Tur == "pano" || (h.Tur == "sayfa" && h.Ad == "__ajanda" && varlik == "aktivite");
        if (!ilgili || _yenilemeBekliyor) return;
        _yenilemeBekliyor = true;
        Pencere.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _yenilemeBekliyor = false;
            if (ReferenceEquals(_simdiki, h)) Goruntule(h, true);
        }));
    }

    /// <summary>Builds the screen of a target (header + body) without showing it.</summary>
    internal static FrameworkElement Hazirla(Hedef h, Action yeniden)
    {
        var app = App;
        switch (h.Tur)
        {
            case "pano":
                return Cerceve(CY.Arayuz.Pano.Olustur(app), "Pano");
            case "liste":
            {
                if (!VarlikVar(app, h.Ad)) return Cerceve(Ui.Bos("“" + h.Ad + "” adında bir kayıt türü yok.", "uyari"), "Liste");
                if (!app.Kimlik.Izin(h.Ad, "oku")) return Cerceve(Ui.Uyari("Bu listeyi görme yetkiniz yok.", "hata"), app.Varlik(h.Ad).CogulEtiket);
                var v = app.Varlik(h.Ad);
                var liste = ListeEkrani.Olustur(app, h.Ad, new Dictionary<string, string>(h.Parametreler));
                var mod = h.Parametreler.TryGetValue("mod", out var m) ? v.Modlar.FirstOrDefault(x => x.Ad == m)?.Etiket : null;
                return Cerceve(new SayfaIcerigi(liste, string.IsNullOrWhiteSpace(v.CogulEtiket) ? v.Etiket : v.CogulEtiket) { AltBaslik = mod }, null);
            }
            case "detay":
            {
                if (!VarlikVar(app, h.Ad)) return Cerceve(Ui.Bos("“" + h.Ad + "” adında bir kayıt türü yok.", "uyari"), "Kayıt");
                if (!app.Kimlik.Izin(h.Ad, "oku")) return Cerceve(Ui.Uyari("Bu kaydı görme yetkiniz yok.", "hata"), app.Varlik(h.Ad).Etiket);
                return Cerceve(DetayEkrani.Olustur(app, h.Ad, h.Id), null);
            }
            case "sayfa":
            {
                var b = Baglam(h, yeniden);
                if (h.Ad == "__ajanda") return Cerceve(Ajanda.Olustur(app, b), "Ajanda");
                if (h.Ad == "__ayarlar") return Cerceve(Ayarlar.Olustur(app, b), "Ayarlar");
                if (!app.Davranis.Sayfalar.TryGetValue(h.Ad, out var sayfa))
                    return Cerceve(Ui.Bos("“" + h.Ad + "” sayfası bu sürümde yok.", "uyari"), SayfaAdi(app, h.Ad));
                return Cerceve(sayfa(app, b), SayfaAdi(app, h.Ad));
            }
            case "rapor":
            {
                var b = Baglam(h, yeniden);
                if (!app.Davranis.Raporlar.TryGetValue(h.Ad, out var rapor))
                    return Cerceve(Ui.Bos("“" + RaporAdi(app, h.Ad) + "” raporu bu sürümde tanımlı değil.", "grafik"), RaporAdi(app, h.Ad));
                return Cerceve(rapor(app, b), RaporAdi(app, h.Ad));
            }
            default:
                if (h.Sabit is UIElement e) Ayir(e);
                return Cerceve(h.Sabit, h.Ad);
        }
    }

    /// <summary>Screen-scenario target "s:&lt;page&gt;" / "r:&lt;report&gt;" (also "v:&lt;entity&gt;", "pano").</summary>
    internal static Hedef SenaryoHedefi(string hedef, object? parametreler)
    {
        var i = hedef.IndexOf(':');
        var tur = i < 0 ? hedef : hedef[..i];
        var ad = i < 0 ? "" : hedef[(i + 1)..];
        return tur switch
        {
            "s" => new Hedef("sayfa", ad) { Parametreler = SayfaBaglami.Nesneden(parametreler) },
            "r" => new Hedef("rapor", ad) { Parametreler = SayfaBaglami.Nesneden(parametreler) },
            "v" => new Hedef("liste", ad) { Parametreler = SayfaBaglami.Nesneden(parametreler) },
            "pano" => new Hedef("pano", ""),
            _ => throw new ArgumentException("Bilinmeyen ekran hedefi: " + hedef),
        };
    }

    private static SayfaBaglami Baglam(Hedef h, Action yeniden) =>
        new(h.Parametreler, b =>
        {
            // The page changed its parameters: keep them for this history entry and redraw.
            h.Parametreler = new Dictionary<string, string>(b.Parametreler);
            yeniden();
        });

    /// <summary>Anonymous object / dictionary → field prefill (values keep their types).</summary>
    private static Dictionary<string, object?> OnDegerler(object? nesne)
    {
        var d = new Dictionary<string, object?>();
        switch (nesne)
        {
            case null:
                return d;
            case System.Collections.IDictionary sozluk:
                foreach (System.Collections.DictionaryEntry e in sozluk)
                    if (e.Key is not null) d[e.Key.ToString()!] = e.Value;
                return d;
        }
        foreach (var p in nesne.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.GetIndexParameters().Length > 0) continue;
            d[p.Name] = p.GetValue(nesne);
        }
        return d;
    }

    private static bool VarlikVar(Uygulama app, string ad) => app.Sema.Bul(ad) is not null;

    internal static string SayfaAdi(Uygulama app, string ad) =>
        app.Sema.SayfaAdlari.TryGetValue(ad, out var t) && !string.IsNullOrWhiteSpace(t) ? t : Guzellestir(ad);

    internal static string RaporAdi(Uygulama app, string ad) =>
        app.Sema.RaporAdlari.TryGetValue(ad, out var t) && !string.IsNullOrWhiteSpace(t) ? t : Guzellestir(ad);

    /// <summary>"kira-donem" → "Kira donem" (fallback title).</summary>
    internal static string Guzellestir(string ad)
    {
        var s = ad.Trim('_').Replace('-', ' ').Replace('_', ' ');
        return s.Length == 0 ? ad : char.ToUpper(s[0], System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + s[1..];
    }

    private static string BelgeEtiketi(Uygulama app, string varlik, string kod) =>
        app.Sema.Bul(varlik)?.Belgeler.FirstOrDefault(b => b.Kod == kod)?.Etiket ?? "belge";

    /// <summary>The title shown in the top bar.</summary>
    private static string Baslik(Hedef h)
    {
        var app = App;
        try
        {
            return h.Tur switch
            {
                "pano" => "Pano",
                "liste" => app.Sema.Bul(h.Ad)?.CogulEtiket ?? h.Ad,
                "detay" => (app.Sema.Bul(h.Ad)?.Etiket ?? h.Ad) + " · " + app.GorunumAdi(h.Ad, h.Id),
                "sayfa" => h.Ad switch { "__ajanda" => "Ajanda", "__ayarlar" => "Ayarlar", _ => SayfaAdi(app, h.Ad) },
                "rapor" => RaporAdi(app, h.Ad),
                _ => h.Ad,
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return h.Ad;
        }
    }

    /// <summary>
    /// Screen frame: header (title, subtitle, actions) over the body. A SayfaIcerigi supplies its own
    /// title/subtitle/actions; a plain element gets the given title (none when null).
    /// </summary>
    internal static FrameworkElement Cerceve(object? sonuc, string? baslik)
    {
        string? altBaslik = null;
        var aksiyonlar = new List<UIElement>();
        UIElement govde;
        switch (sonuc)
        {
            case SayfaIcerigi si:
                govde = si.Icerik;
                if (!string.IsNullOrWhiteSpace(si.Baslik)) baslik = si.Baslik;
                altBaslik = si.AltBaslik;
                foreach (var a in si.Aksiyonlar) if (a is not null) aksiyonlar.Add(a);
                break;
            case UIElement e:
                govde = e;
                break;
            case null:
                govde = Ui.Bos("Gösterilecek içerik yok.", "liste");
                break;
            default:
                govde = Ui.Yazi(sonuc.ToString() ?? "", false, 13, false, true);
                break;
        }
        Ayir(govde);
        foreach (var a in aksiyonlar) Ayir(a);

        var kok = new DockPanel { Margin = new Thickness(28, 22, 28, 28), LastChildFill = true };
        if (!string.IsNullOrWhiteSpace(baslik) || aksiyonlar.Count > 0 || !string.IsNullOrWhiteSpace(altBaslik))
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            if (aksiyonlar.Count > 0)
            {
                var sag = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                foreach (var a in aksiyonlar)
                {
                    if (a is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 0);
                    sag.Children.Add(a);
                }
                DockPanel.SetDock(sag, Dock.Right);
                ust.Children.Add(sag);
            }
            var sol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrWhiteSpace(baslik)) sol.Children.Add(Kabuk.Yazi(baslik!, 22, true));
            if (!string.IsNullOrWhiteSpace(altBaslik))
            {
                var alt = Kabuk.Yazi(altBaslik!, 13, false, Kabuk.Soluk);
                alt.Margin = new Thickness(0, 3, 0, 0);
                sol.Children.Add(alt);
            }
            ust.Children.Add(sol);
            DockPanel.SetDock(ust, Dock.Top);
            kok.Children.Add(ust);
        }
        kok.Children.Add(govde);
        return kok;
    }

    /// <summary>Detaches an element from a previous parent so that it can be placed again.</summary>
    internal static void Ayir(UIElement e)
    {
        var ebeveyn = LogicalTreeHelper.GetParent(e) ?? System.Windows.Media.VisualTreeHelper.GetParent(e);
        switch (ebeveyn)
        {
            case Panel p:
                p.Children.Remove(e);
                break;
            case ContentControl c when ReferenceEquals(c.Content, e):
                c.Content = null;
                break;
            case Decorator d when ReferenceEquals(d.Child, e):
                d.Child = null;
                break;
            case ContentPresenter cp when ReferenceEquals(cp.Content, e):
                cp.Content = null;
                break;
        }
    }

    private static FrameworkElement HataGorunumu(Exception ex)
    {
        Baslat.HataGunlugu(App, ex);
        var mesaj = ex is Hata ? ex.Message : "Ekran hazırlanırken bir hata oluştu: " + ex.Message;
        return Cerceve(Ui.Dikey(12,
            Ui.Uyari(mesaj, "hata"),
            Ui.Buton("Panoya dön", "ikincil", "liste", () => Pano())), "Ekran açılamadı");
    }
}
