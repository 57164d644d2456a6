using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Login window: brand panel (name, slogan, bullets) and the e-mail / password form.</summary>
internal sealed class GirisPenceresi : Window
{
    private readonly Uygulama _app;
    private readonly TextBox _eposta;
    private readonly PasswordBox _sifre;
    private readonly TextBlock _hata;

    public GirisPenceresi(Uygulama app, string? ipucu = null)
    {
        _app = app;
        var sektor = app.Sektor;
        var marka = sektor.Marka;
        Title = marka.Ad + " — Giriş";
        Width = 920;
        Height = 580;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Kabuk.Yuzey;
        FontFamily = new FontFamily("Segoe UI");

        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sol = MarkaPaneli(sektor);
        Grid.SetColumn(sol, 0);
        kok.Children.Add(sol);

        var form = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(48, 0, 48, 0) };
        form.Children.Add(Kabuk.Yazi("Oturum açın", 22, true));
        var firma = app.Ayar("firma_adi");
        var alt = Kabuk.Yazi(string.IsNullOrWhiteSpace(firma) ? marka.Sektor : firma!, 13, false, Kabuk.Soluk);
        alt.Margin = new Thickness(0, 4, 0, 24);
        form.Children.Add(alt);

        _eposta = Kabuk.Kutu(app.Ayar("son_giris_eposta"));
        _sifre = Kabuk.Sifre();
        form.Children.Add(Kabuk.Etiketli("E-posta", _eposta));
        form.Children.Add(Kabuk.Etiketli("Şifre", _sifre));

        _hata = Kabuk.Yazi("", 12.5, false, Kabuk.TurRengi("hata"));
        _hata.Visibility = Visibility.Collapsed;
        _hata.Margin = new Thickness(0, 0, 0, 10);
        form.Children.Add(_hata);

        var giris = Kabuk.Dugme("Giriş yap", true, GirisYap);
        giris.Margin = new Thickness(0, 4, 0, 0);
        giris.HorizontalAlignment = HorizontalAlignment.Stretch;
        giris.Height = 38;
        giris.IsDefault = true;
        form.Children.Add(giris);

        if (!string.IsNullOrWhiteSpace(ipucu))
        {
            var i = Kabuk.Yazi(ipucu!, 12, false, Kabuk.Soluk);
            i.Margin = new Thickness(0, 16, 0, 0);
            form.Children.Add(i);
        }

        var surum = Kabuk.Yazi(marka.Ad + " " + marka.Surum, 11, false, Kabuk.Soluk, false);
        surum.HorizontalAlignment = HorizontalAlignment.Right;
        surum.VerticalAlignment = VerticalAlignment.Bottom;
        surum.Margin = new Thickness(0, 0, 16, 12);

        var sag = new Grid();
        sag.Children.Add(form);
        sag.Children.Add(surum);
        Grid.SetColumn(sag, 1);
        kok.Children.Add(sag);

        Content = kok;
        Loaded += (_, _) =>
        {
            if (_eposta.Text.Length > 0) _sifre.Focus();
            else _eposta.Focus();
        };
    }

    private void GirisYap()
    {
        var eposta = _eposta.Text.Trim();
        if (eposta.Length == 0 || _sifre.Password.Length == 0)
        {
            Hata("E-posta ve şifrenizi yazın.");
            return;
        }
        bool tamam;
        try
        {
            tamam = _app.Giris(eposta, _sifre.Password);
        }
        catch (CY.Veri.Hata h)
        {
            Hata(h.Message);
            return;
        }
        if (!tamam)
        {
            Hata("E-posta ya da şifre hatalı.");
            _sifre.SelectAll();
            _sifre.Focus();
            return;
        }
        try { _app.AyarYaz("son_giris_eposta", eposta); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Baslat.HataGunlugu(_app, ex); }
        DialogResult = true;
    }

    private void Hata(string mesaj)
    {
        _hata.Text = mesaj;
        _hata.Visibility = Visibility.Visible;
    }

    /// <summary>The coloured brand panel shared by the login and first-run windows.</summary>
    internal static FrameworkElement MarkaPaneli(ArayuzSektoru sektor)
    {
        var marka = sektor.Marka;
        var beyaz = Brushes.White;
        var yari = new SolidColorBrush(Color.FromArgb(215, 255, 255, 255));
        yari.Freeze();

        var s = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(44, 32, 40, 32) };
        var ust = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
        var ikon = Kabuk.Ikon(marka.Ikon, 26, beyaz);
        ikon.Margin = new Thickness(0, 0, 12, 0);
        ust.Children.Add(ikon);
        ust.Children.Add(Kabuk.Yazi(marka.Ad, 28, true, beyaz, false));
        s.Children.Add(ust);
        if (!string.IsNullOrWhiteSpace(marka.Slogan))
        {
            var slogan = Kabuk.Yazi(marka.Slogan, 15, true, beyaz);
            slogan.Margin = new Thickness(0, 0, 0, 8);
            s.Children.Add(slogan);
        }
        if (!string.IsNullOrWhiteSpace(sektor.GirisBasligi) && sektor.GirisBasligi != marka.Slogan)
        {
            var b = Kabuk.Yazi(sektor.GirisBasligi, 13, false, yari);
            b.Margin = new Thickness(0, 0, 0, 22);
            s.Children.Add(b);
        }
        foreach (var madde in marka.GirisMaddeleri ?? Array.Empty<string>())
        {
            var i = madde.IndexOf('|');
            var ikonAdi = i > 0 ? madde[..i] : null;
            var metin = i >= 0 ? madde[(i + 1)..] : madde;
            var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var mi = Kabuk.Ikon(ikonAdi, 16, beyaz);
            mi.Width = 26;
            mi.VerticalAlignment = VerticalAlignment.Top;
            mi.Margin = new Thickness(0, 1, 8, 0);
            DockPanel.SetDock(mi, Dock.Left);
            satir.Children.Add(mi);
            satir.Children.Add(Kabuk.Yazi(metin, 13, false, yari));
            s.Children.Add(satir);
        }
        if (!string.IsNullOrWhiteSpace(marka.Sektor))
        {
            var alt = Kabuk.Yazi(marka.Sektor, 11.5, false, yari, false);
            alt.Margin = new Thickness(0, 18, 0, 0);
            s.Children.Add(alt);
        }

        Brush zemin;
        try
        {
            var renk = (Color)ColorConverter.ConvertFromString(marka.Renk);
            var koyu = Color.FromRgb((byte)(renk.R * 0.7), (byte)(renk.G * 0.7), (byte)(renk.B * 0.7));
            zemin = new LinearGradientBrush(renk, koyu, 60);
            zemin.Freeze();
        }
        catch (FormatException)
        {
            zemin = Kabuk.Vurgu();
        }
        return new Border { Background = zemin, Child = s };
    }
}
