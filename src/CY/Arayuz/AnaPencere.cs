using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Main window: navigation on the left, the current screen on the right, toasts in the corner.</summary>
internal sealed class AnaPencere : Window
{
    private readonly Uygulama _app;
    private readonly ScrollViewer _kaydirici;
    private readonly TextBlock _baslik;
    private readonly Button _geri;
    private readonly StackPanel _bildirimAlani;
    private readonly Dictionary<string, Border> _navOgeleri = new();
    private readonly Action<string, string> _bildirimIsleyici;
    private readonly Action<string> _degisimIsleyici;
    private Border? _seciliNav;

    /// <summary>True when the user signed out (the start-up code shows the login again).</summary>
    public bool CikisYapildi { get; private set; }

    public AnaPencere(Uygulama app)
    {
        _app = app;
        var marka = app.Sektor.Marka;
        var firma = app.Ayar("firma_adi");
        Title = string.IsNullOrWhiteSpace(firma) ? marka.Ad : marka.Ad + " — " + firma;
        Width = 1320;
        Height = 840;
        MinWidth = 980;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Kabuk.Zemin;
        FontFamily = new FontFamily("Segoe UI");

        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(252) });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // --- Left: brand, navigation, user ---
        var sol = new DockPanel { Background = Kabuk.Yuzey };
        var solCerceve = new Border { BorderBrush = Kabuk.Cizgi, BorderThickness = new Thickness(0, 0, 1, 0), Child = sol };
        Grid.SetColumn(solCerceve, 0);
        kok.Children.Add(solCerceve);

        var marka1 = MarkaBasligi(marka.Ad, firma, marka.Ikon);
        DockPanel.SetDock(marka1, Dock.Top);
        sol.Children.Add(marka1);

        var kullanici = KullaniciKutusu();
        DockPanel.SetDock(kullanici, Dock.Bottom);
        sol.Children.Add(kullanici);

        var nav = new StackPanel { Margin = new Thickness(10, 4, 10, 12) };
        NavDoldur(nav);
        sol.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = nav });

        // --- Right: top bar + content, toast overlay ---
        var sag = new Grid();
        Grid.SetColumn(sag, 1);
        kok.Children.Add(sag);

        var icerikPaneli = new DockPanel();
        sag.Children.Add(icerikPaneli);

        var ustCubuk = new DockPanel { Height = 50, Background = Kabuk.Yuzey, LastChildFill = true };
        var ustCerceve = new Border { BorderBrush = Kabuk.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1), Child = ustCubuk };
        DockPanel.SetDock(ustCerceve, Dock.Top);
        icerikPaneli.Children.Add(ustCerceve);

        _geri = Ui.Buton("", "ikincil", "geri", Gezgin.Geri, "Geri (Alt+←)");
        _geri.Margin = new Thickness(14, 0, 10, 0);
        _geri.VerticalAlignment = VerticalAlignment.Center;
        _geri.IsEnabled = false;
        DockPanel.SetDock(_geri, Dock.Left);
        ustCubuk.Children.Add(_geri);

        var yenile = Ui.Buton("Yenile", "hayalet", "yenile", Gezgin.Yenile, "Ekranı yeniden yükle (F5)");
        yenile.Margin = new Thickness(8, 0, 16, 0);
        yenile.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(yenile, Dock.Right);
        ustCubuk.Children.Add(yenile);

        _baslik = Kabuk.Yazi("", 14, true, null, false);
        _baslik.VerticalAlignment = VerticalAlignment.Center;
        _baslik.TextTrimming = TextTrimming.CharacterEllipsis;
        ustCubuk.Children.Add(_baslik);

        _kaydirici = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        icerikPaneli.Children.Add(_kaydirici);

        _bildirimAlani = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 20),
        };
        sag.Children.Add(_bildirimAlani);

        Content = kok;

        // Shortcuts: Alt+Left / mouse back button = back, F5 = refresh.
        PreviewKeyDown += (_, e) =>
        {
            if ((e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt) || e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt || e.Key == Key.BrowserBack)
            {
                Gezgin.Geri();
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                Gezgin.Yenile();
                e.Handled = true;
            }
        };
        PreviewMouseUp += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.XButton1)
            {
                Gezgin.Geri();
                e.Handled = true;
            }
        };

        _bildirimIsleyici = (tur, metin) => Bildirim.Goster(tur, null, metin);
        _degisimIsleyici = v => Gezgin.DegisiklikGeldi(v);
        Loaded += (_, _) =>
        {
            Bildirim.AlanAta(_bildirimAlani);
            _app.Bildirildi += _bildirimIsleyici;
            foreach (var (tur, metin) in _app.BekleyenBildirimler.ToList()) Bildirim.Goster(tur, null, metin);
            _app.BekleyenBildirimler.Clear();
        };
        KayitIslemleri.Degisti += _degisimIsleyici;
        Closed += (_, _) =>
        {
            _app.Bildirildi -= _bildirimIsleyici;
            KayitIslemleri.Degisti -= _degisimIsleyici;
            Bildirim.AlanAta(null);
            if (ReferenceEquals(Gezgin.Pencere, this)) Gezgin.Pencere = null;
        };

        Gezgin.Sifirla();
        Gezgin.Pencere = this;
        Gezgin.Pano();
    }

    /// <summary>Vertical scroll offset of the content (kept in the history).</summary>
    public double Kaydirma => _kaydirici.VerticalOffset;

    /// <summary>Shows a screen built by Gezgin.</summary>
    public void Yerlestir(FrameworkElement gorunum, string baslik, string? onceki, string navAnahtari, double kaydirma)
    {
        _kaydirici.Content = gorunum;
        // Breadcrumb: previous screen › current screen.
        _baslik.Inlines.Clear();
        if (!string.IsNullOrWhiteSpace(onceki) && onceki != baslik)
        {
            _baslik.Inlines.Add(new System.Windows.Documents.Run(onceki) { Foreground = Kabuk.Soluk, FontWeight = FontWeights.Normal });
            _baslik.Inlines.Add(new System.Windows.Documents.Run("  ›  ") { Foreground = Kabuk.Soluk, FontWeight = FontWeights.Normal });
        }
        _baslik.Inlines.Add(new System.Windows.Documents.Run(baslik));
        _baslik.ToolTip = string.IsNullOrWhiteSpace(onceki) ? baslik : onceki + " › " + baslik;
        _geri.IsEnabled = Gezgin.GeriVar;
        NavSec(navAnahtari);
        if (kaydirma > 0)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => _kaydirici.ScrollToVerticalOffset(kaydirma)));
        }
        else
        {
            _kaydirici.ScrollToTop();
        }
    }

    // --- Navigation ---------------------------------------------------------

    private void NavDoldur(StackPanel nav)
    {
        var app = _app;
        nav.Children.Add(NavOgesi("pano", "Pano", "grafik", () => Gezgin.Pano()));

        // Entity lists grouped by Grup (schema order), without line items and unreadable ones.
        var gruplar = new List<(string Grup, List<VarlikTanimi> Varliklar)>();
        foreach (var v in app.Sema.Varliklar)
        {
            if (v.Kalem || !app.Kimlik.Izin(v.Ad, "oku")) continue;
            var grup = string.IsNullOrWhiteSpace(v.Grup) ? "Kayıtlar" : v.Grup;
            var g = gruplar.FindIndex(x => x.Grup == grup);
            if (g < 0)
            {
                gruplar.Add((grup, new List<VarlikTanimi>()));
                g = gruplar.Count - 1;
            }
            gruplar[g].Varliklar.Add(v);
        }
        foreach (var (grup, varliklar) in gruplar)
        {
            nav.Children.Add(GrupBasligi(grup));
            foreach (var v in varliklar)
            {
                var ad = v.Ad;
                nav.Children.Add(NavOgesi("v:" + ad, string.IsNullOrWhiteSpace(v.CogulEtiket) ? v.Etiket : v.CogulEtiket, v.Ikon, () => Gezgin.Liste(ad)));
            }
        }

        var sayfalar = app.Davranis.Sayfalar.Keys.Where(k => !k.StartsWith("__", StringComparison.Ordinal)).ToList();
        if (sayfalar.Count > 0)
        {
            nav.Children.Add(GrupBasligi("Araçlar"));
            foreach (var s in sayfalar)
            {
                var ad = s;
                nav.Children.Add(NavOgesi("s:" + ad, Gezgin.SayfaAdi(app, ad), "hedef", () => Gezgin.Sayfa(ad)));
            }
        }

        var raporlar = app.Davranis.Raporlar.Keys.ToList();
        if (raporlar.Count > 0)
        {
            nav.Children.Add(GrupBasligi("Raporlar"));
            foreach (var r in raporlar)
            {
                var ad = r;
                nav.Children.Add(NavOgesi("r:" + ad, Gezgin.RaporAdi(app, ad), "grafik", () => Gezgin.Rapor(ad)));
            }
        }

        nav.Children.Add(GrupBasligi("Genel"));
        nav.Children.Add(NavOgesi("s:__ajanda", "Ajanda", "takvim", () => Gezgin.Sayfa("__ajanda")));
        nav.Children.Add(NavOgesi("s:__ayarlar", "Ayarlar", "ayarlar", () => Gezgin.Sayfa("__ayarlar")));
    }

    private static TextBlock GrupBasligi(string metin)
    {
        var t = Kabuk.Yazi(metin.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")), 11, true, Kabuk.Soluk, false);
        t.Margin = new Thickness(12, 16, 0, 4);
        return t;
    }

    private Border NavOgesi(string anahtar, string metin, string? ikon, Action tiklandi)
    {
        var ikonYazi = Kabuk.Ikon(ikon, 15, Kabuk.Soluk);
        ikonYazi.Width = 22;
        ikonYazi.Margin = new Thickness(0, 0, 8, 0);
        var yazi = Kabuk.Yazi(metin, 13, false, Kabuk.Koyu, false);
        yazi.TextTrimming = TextTrimming.CharacterEllipsis;
        yazi.VerticalAlignment = VerticalAlignment.Center;
        var satir = new DockPanel();
        DockPanel.SetDock(ikonYazi, Dock.Left);
        satir.Children.Add(ikonYazi);
        satir.Children.Add(yazi);
        var b = new Border
        {
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = satir,
            ToolTip = metin.Length > 26 ? metin : null,
        };
        var hover = Tema.Baslik;
        b.MouseEnter += (_, _) => { if (!ReferenceEquals(_seciliNav, b)) b.Background = hover; };
        b.MouseLeave += (_, _) => { if (!ReferenceEquals(_seciliNav, b)) b.Background = Brushes.Transparent; };
        b.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            tiklandi();
        };
        _navOgeleri[anahtar] = b;
        return b;
    }

    private void NavSec(string anahtar)
    {
        if (_seciliNav is not null)
        {
            _seciliNav.Background = Brushes.Transparent;
            NavRenk(_seciliNav, false);
            _seciliNav = null;
        }
        if (!_navOgeleri.TryGetValue(anahtar, out var b)) return;
        b.Background = Tema.VurguZemin;
        NavRenk(b, true);
        _seciliNav = b;
        b.BringIntoView();
    }

    private static void NavRenk(Border b, bool secili)
    {
        if (b.Child is not DockPanel d) return;
        if (d.Children.Count > 1 && d.Children[1] is TextBlock yazi)
        {
            yazi.Foreground = secili ? Kabuk.Vurgu() : Kabuk.Koyu;
            yazi.FontWeight = secili ? FontWeights.SemiBold : FontWeights.Normal;
        }
        if (d.Children.Count > 0 && d.Children[0] is TextBlock ikon) ikon.Foreground = secili ? Kabuk.Vurgu() : Kabuk.Soluk;
    }

    // --- Brand and user boxes -----------------------------------------------

    private static FrameworkElement MarkaBasligi(string ad, string? firma, string? ikon)
    {
        var rozet = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(8),
            Background = Kabuk.Vurgu(),
            Child = new Viewbox { Margin = new Thickness(7), Child = Kabuk.Ikon(ikon, 16, Brushes.White) },
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var yazi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        yazi.Children.Add(Kabuk.Yazi(ad, 16, true, null, false));
        if (!string.IsNullOrWhiteSpace(firma))
        {
            var f = Kabuk.Yazi(firma!, 11.5, false, Kabuk.Soluk, false);
            f.TextTrimming = TextTrimming.CharacterEllipsis;
            f.ToolTip = firma;
            yazi.Children.Add(f);
        }
        var satir = new DockPanel { Margin = new Thickness(18, 18, 14, 10) };
        DockPanel.SetDock(rozet, Dock.Left);
        satir.Children.Add(rozet);
        satir.Children.Add(yazi);
        return satir;
    }

    private FrameworkElement KullaniciKutusu()
    {
        var ad = _app.Kimlik.Ad ?? "";
        var rol = Ayarlar.RolAdi(_app, _app.Kimlik.Rol);
        var bas = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = Kabuk.Firca("#E5E9F0"),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = BasHarfler(ad),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = Kabuk.Koyu,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var yazi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var adYazi = Kabuk.Yazi(ad, 12.5, true, null, false);
        adYazi.TextTrimming = TextTrimming.CharacterEllipsis;
        yazi.Children.Add(adYazi);
        yazi.Children.Add(Kabuk.Yazi(rol, 11.5, false, Kabuk.Soluk, false));

        var cikis = Ui.Buton("", "hayalet", "cikis", () =>
        {
            _app.Cikis();
            CikisYapildi = true;
            Close();
        }, "Oturumu kapat");
        cikis.VerticalAlignment = VerticalAlignment.Center;

        var satir = new DockPanel { Margin = new Thickness(16, 10, 14, 14) };
        DockPanel.SetDock(bas, Dock.Left);
        DockPanel.SetDock(cikis, Dock.Right);
        satir.Children.Add(bas);
        satir.Children.Add(cikis);
        satir.Children.Add(yazi);
        return new Border { BorderBrush = Kabuk.Cizgi, BorderThickness = new Thickness(0, 1, 0, 0), Child = satir };
    }

    private static string BasHarfler(string ad)
    {
        var parcalar = ad.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        return parcalar.Length switch
        {
            0 => "?",
            1 => parcalar[0][..1].ToUpper(tr),
            _ => (parcalar[0][..1] + parcalar[^1][..1]).ToUpper(tr),
        };
    }
}
