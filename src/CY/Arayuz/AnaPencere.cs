/*
 * Builds the main window as a two-column grid: a fixed navigation column and, on the right, a back
 * bar over a scroll viewer with a toast panel overlaid. The constructor registers the window with
 * Gezgin and requests the dashboard. After that, screens arrive through Yerlestir, which swaps the
 * scroll content and highlights the navigation entry whose key it receives. NavDoldur stores each
 * entry under "pano", "v:"+entity, "s:"+page or "r:"+report in _navOgeleri. Yerlestir relies on
 * those keys matching the ones its callers pass.
 */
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
    private readonly ScrollViewer _kaydirici = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false,
    };
    private readonly Button _geri = Ui.Buton("Geri", "ikincil", "geri", Gezgin.Geri);
    /// <summary>
    /// Navigation key to entry border; a repeated key overwrites the earlier entry, so only the
    /// later one can be highlighted.
    /// </summary>
    private readonly Dictionary<string, Border> _navOgeleri = new();
    /// <summary>
    /// The entry highlighted now, cleared before the next one is highlighted.
    /// </summary>
    private Border? _seciliNav;

    public AnaPencere(Uygulama app)
    {
        var marka = app.Sektor.Marka;
        var firma = app.Ayar("firma_adi");
        // With no firm name set, the title is just the brand name.
        Title = string.IsNullOrWhiteSpace(firma) ? marka.Ad : marka.Ad + " — " + firma;
        Width = 1320;
        Height = 840;
        MinWidth = 980;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Tema.Sayfa;
        FontFamily = new FontFamily("Segoe UI");

        // --- Left: brand and navigation ---
        var markaSatiri = Ui.Yatay(10, Ikonlar.Olustur(marka.Ikon, 20, Tema.Vurgu), Kabuk.Yazi(marka.Ad, 16, true, null, false));
        markaSatiri.Margin = new Thickness(8, 14, 0, 6);
        var nav = new StackPanel { Margin = new Thickness(10, 4, 10, 12), Children = { markaSatiri } };
        // Filling the navigation here registers every entry in _navOgeleri before any screen is
        // shown.
        NavDoldur(app, nav);
        var sol = new Border
        {
            Background = Tema.Yuzey,
            BorderBrush = Tema.Cizgi,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = nav },
        };

        // --- Right: back button over the content, toasts on top ---
        _geri.Margin = new Thickness(14, 8, 0, 8);
        _geri.HorizontalAlignment = HorizontalAlignment.Left;
        var ustCubuk = new Border { Background = Tema.Yuzey, BorderBrush = Tema.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1), Child = _geri };
        DockPanel.SetDock(ustCubuk, Dock.Top);
        var bildirimAlani = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 20),
        };
        // Both children share the grid's one cell; the toast panel comes later, so it is drawn
        // over the content in the bottom-right corner.
        var sag = new Grid { Children = { new DockPanel { Children = { ustCubuk, _kaydirici } }, bildirimAlani } };
        Grid.SetColumn(sag, 1);

        Content = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(252) }, new ColumnDefinition() },
            Children = { sol, sag },
        };

        // app.Bildir messages (also those raised before the window opened) as toasts.
        Bildirim.AlanAta(bildirimAlani);
        // Messages raised from now on go straight to a toast. Those raised earlier wait in
        // BekleyenBildirimler, which is shown and then emptied so they appear once.
        app.Bildirildi += (tur, metin) => Bildirim.Goster(tur, null, metin);
        foreach (var (tur, metin) in app.BekleyenBildirimler) Bildirim.Goster(tur, null, metin);
        app.BekleyenBildirimler.Clear();

        // The window registers itself with Gezgin before the first screen is requested.
        Gezgin.Pencere = this;
        Gezgin.Pano();
    }

    /// <summary>Shows a screen built by Gezgin; yerinde keeps the scroll position.</summary>
    public void Yerlestir(FrameworkElement gorunum, string navAnahtari, bool yerinde)
    {
        // The old offset is read before the content changes; for a new screen it is 0, so the view
        // starts at the top.
        var kaydirma = yerinde ? _kaydirici.VerticalOffset : 0;
        _kaydirici.Content = gorunum;
        // Scrolling waits until Loaded priority, after the new content has been laid out, so the
        // offset is not applied to the old or unmeasured extent.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => _kaydirici.ScrollToVerticalOffset(kaydirma)));
        _geri.IsEnabled = Gezgin.GeriVar;
        if (_seciliNav is not null) _seciliNav.Background = Brushes.Transparent;
        // A key with no entry gives null, leaving nothing highlighted.
        _seciliNav = _navOgeleri.GetValueOrDefault(navAnahtari);
        if (_seciliNav is not null) _seciliNav.Background = Tema.VurguZemin;
    }

    // --- Navigation ---------------------------------------------------------

    private void NavDoldur(Uygulama app, StackPanel nav)
    {
        nav.Children.Add(NavOgesi("pano", "Pano", "grafik", Gezgin.Pano));

        // Entity lists grouped by Grup (schema order), without line items.
        foreach (var grup in app.Sema.Varliklar.Where(v => !v.Kalem).GroupBy(v => v.Grup))
        {
            nav.Children.Add(GrupBasligi(grup.Key));
            foreach (var v in grup)
            {
                var ad = v.Ad;
                nav.Children.Add(NavOgesi("v:" + ad, v.CogulEtiket, v.Ikon, () => Gezgin.Liste(ad)));
            }
        }

        nav.Children.Add(GrupBasligi("Araçlar"));
        // Tools and reports are listed in the dictionaries' key order.
        foreach (var ad in app.Davranis.Sayfalar.Keys)
            nav.Children.Add(NavOgesi("s:" + ad, Gezgin.SayfaAdi(app, ad), "hedef", () => Gezgin.Sayfa(ad)));

        nav.Children.Add(GrupBasligi("Raporlar"));
        foreach (var ad in app.Davranis.Raporlar.Keys)
            nav.Children.Add(NavOgesi("r:" + ad, Gezgin.RaporAdi(app, ad), "grafik", () => Gezgin.Rapor(ad)));

        nav.Children.Add(GrupBasligi("Genel"));
        // The "__" pages are built-in pages, not taken from Davranis.Sayfalar.
        nav.Children.Add(NavOgesi("s:__ajanda", "Ajanda", "takvim", () => Gezgin.Sayfa("__ajanda")));
        nav.Children.Add(NavOgesi("s:__ayarlar", "Ayarlar", "ayarlar", () => Gezgin.Sayfa("__ayarlar")));
    }

    private static TextBlock GrupBasligi(string metin)
    {
        var t = Kabuk.Yazi(Tr.TrBuyuk(metin), 11, true, Tema.Soluk, false);
        t.Margin = new Thickness(12, 16, 0, 4);
        return t;
    }

    private Border NavOgesi(string anahtar, string metin, string? ikon, Action tiklandi)
    {
        var ikonYazi = Ikonlar.Olustur(ikon, 15, Tema.Soluk);
        ikonYazi.Width = 22;
        var b = new Border
        {
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = Ui.Yatay(8, ikonYazi, Kabuk.Yazi(metin, 13, false, Tema.Yazi, false)),
        };
        b.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops it bubbling to outer elements after the entry is
            // clicked.
            e.Handled = true;
            tiklandi();
        };
        _navOgeleri[anahtar] = b;
        return b;
    }
}
