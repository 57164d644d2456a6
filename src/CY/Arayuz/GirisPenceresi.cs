using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Login window: brand panel (name, slogan, bullets) and the e-mail / password form.</summary>
internal sealed class GirisPenceresi : Window
{
    private readonly Uygulama _app;
    private readonly TextBox _eposta = Kabuk.Kutu();
    private readonly PasswordBox _sifre = Kabuk.Sifre();

    public GirisPenceresi(Uygulama app, string? ipucu)
    {
        _app = app;
        Kur(this, app.Sektor, "Giriş", Ui.Dikey(12,
            Kabuk.Yazi("Oturum açın", 22, true),
            Kabuk.Etiketli("E-posta", _eposta),
            Kabuk.Etiketli("Şifre", _sifre),
            Dugme("Giriş yap", true, GirisYap),
            ipucu is null ? null : Kabuk.Yazi(ipucu, 12, false, Tema.Soluk)));
        // Focus waits for Loaded, when the box can take keyboard focus.
        Loaded += (_, _) => _eposta.Focus();
    }

    private void GirisYap()
    {
        // Setting DialogResult closes the window. A failed login keeps it open with the entries
        // intact.
        if (_app.Giris(_eposta.Text, _sifre.Password)) DialogResult = true;
        else Ileti.Hata("E-posta ya da şifre hatalı.");
    }

    /// <summary>A full-width form button; the main one answers Enter.</summary>
    internal static Button Dugme(string metin, bool ana, Action tiklandi)
    {
        var b = Kabuk.Dugme(metin, ana, tiklandi);
        b.Margin = new Thickness(0);
        b.Height = 38;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Only the main button is the default, so Enter triggers it and no other button.
        b.IsDefault = ana;
        return b;
    }

    /// <summary>
    /// The frame shared by the login and first-run windows: the coloured brand panel (name, slogan,
    /// GirisBasligi, the "icon|text" bullets) on the left, the form on the right.
    /// </summary>
    internal static void Kur(Window w, ArayuzSektoru sektor, string baslik, UIElement form)
    {
        var marka = sektor.Marka;
        w.Title = marka.Ad + " — " + baslik;
        w.Width = 960;
        w.Height = 640;
        // Resizing is off; the layout is built for the fixed 960×640 size.
        w.ResizeMode = ResizeMode.CanMinimize;
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.Background = Tema.Yuzey;
        w.FontFamily = new FontFamily("Segoe UI");

        var beyaz = Brushes.White;
        var sol = Ui.Dikey(14,
            Ui.Yatay(12, Ikonlar.Olustur(marka.Ikon, 26, beyaz), Kabuk.Yazi(marka.Ad, 28, true, beyaz, false)),
            Kabuk.Yazi(marka.Slogan, 15, true, beyaz),
            Kabuk.Yazi(sektor.GirisBasligi, 13, false, beyaz));
        foreach (var madde in marka.GirisMaddeleri)
        {
            // Splits at the first "|" only: "ikon|a|b" gives the icon "ikon" and the text "a|b".
            // With no "|", the one part is used as both icon name and text.
            var parca = madde.Split('|', 2);
            var ikon = Ikonlar.Olustur(parca[0], 16, beyaz);
            ikon.Width = 26;
            ikon.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(ikon, Dock.Left);
            sol.Children.Add(new DockPanel { Children = { ikon, Kabuk.Yazi(parca[^1], 13, false, beyaz) } });
        }
        sol.Margin = new Thickness(44, 32, 40, 32);
        sol.VerticalAlignment = VerticalAlignment.Center;

        // Two equal star columns: the brand panel on the left, the form on the right.
        var kok = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() } };
        kok.Children.Add(new Border { Background = Tema.Vurgu, Child = sol });
        var sag = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(44, 32, 44, 24),
            Content = form,
        };
        Grid.SetColumn(sag, 1);
        kok.Children.Add(sag);
        w.Content = kok;
    }
}
