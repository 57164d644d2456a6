using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// First run (no user yet): the office name and the manager account, or "Demo ile başla".
/// </summary>
internal sealed class IlkKurulum : Window
{
    internal enum Secim { Iptal, Kuruldu, Demo }

    private readonly Uygulama _app;
    private readonly MetinAlani _firma;
    private readonly MetinAlani _ad;
    private readonly MetinAlani _eposta;
    private readonly PasswordBox _sifre;
    private readonly PasswordBox _tekrar;
    private readonly TextBlock _hata;

    public Secim Sonuc { get; private set; } = Secim.Iptal;

    public IlkKurulum(Uygulama app)
    {
        _app = app;
        var sektor = app.Sektor;
        Title = sektor.Marka.Ad + " — İlk kurulum";
        Width = 980;
        Height = 660;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Kabuk.Yuzey;
        FontFamily = new FontFamily("Segoe UI");

        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
        var sol = GirisPenceresi.MarkaPaneli(sektor);
        Grid.SetColumn(sol, 0);
        kok.Children.Add(sol);

        var form = new StackPanel { Margin = new Thickness(40, 28, 40, 24) };
        form.Children.Add(Kabuk.Yazi("Hoş geldiniz", 22, true));
        var aciklama = Kabuk.Yazi(sektor.FirmaEtiketi + " bilgilerini ve yönetici hesabınızı oluşturun. Daha sonra Ayarlar'dan çalışma arkadaşlarınızı ekleyebilirsiniz.", 12.5, false, Kabuk.Soluk);
        aciklama.Margin = new Thickness(0, 4, 0, 18);
        form.Children.Add(aciklama);

        _firma = Ui.Metin(sektor.FirmaEtiketi + " adı", null, sektor.FirmaOrnegi, true);
        _ad = Ui.Metin("Adınız soyadınız", null, null, true);
        _eposta = Ui.Metin("E-posta (giriş adı)", null, "ad@ofis.com", true);
        _sifre = Kabuk.Sifre();
        _tekrar = Kabuk.Sifre();
        form.Children.Add(Aralikli(_firma));
        form.Children.Add(Aralikli(_ad));
        form.Children.Add(Aralikli(_eposta));
        var sifreler = new Grid();
        sifreler.ColumnDefinitions.Add(new ColumnDefinition());
        sifreler.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        sifreler.ColumnDefinitions.Add(new ColumnDefinition());
        var s1 = Kabuk.Etiketli("Şifre", _sifre, "En az 6 karakter.");
        var s2 = Kabuk.Etiketli("Şifre (tekrar)", _tekrar);
        Grid.SetColumn(s2, 2);
        sifreler.Children.Add(s1);
        sifreler.Children.Add(s2);
        form.Children.Add(sifreler);

        _hata = Kabuk.Yazi("", 12.5, false, Kabuk.TurRengi("hata"));
        _hata.Visibility = Visibility.Collapsed;
        _hata.Margin = new Thickness(0, 0, 0, 8);
        form.Children.Add(_hata);

        var olustur = Kabuk.Dugme("Kurulumu tamamla", true, Kur);
        olustur.Margin = new Thickness(0, 4, 0, 0);
        olustur.Height = 38;
        olustur.IsDefault = true;
        olustur.HorizontalAlignment = HorizontalAlignment.Stretch;
        form.Children.Add(olustur);

        var ayrac = Kabuk.Yazi("ya da", 12, false, Kabuk.Soluk, false);
        ayrac.HorizontalAlignment = HorizontalAlignment.Center;
        ayrac.Margin = new Thickness(0, 12, 0, 8);
        form.Children.Add(ayrac);

        var demo = Kabuk.Dugme("Demo ile başla", false, () =>
        {
            Sonuc = Secim.Demo;
            DialogResult = true;
        });
        demo.Margin = new Thickness(0);
        demo.Height = 36;
        demo.HorizontalAlignment = HorizontalAlignment.Stretch;
        demo.ToolTip = "Örnek verilerle (" + sektor.DemoFirmaAdi + ") ayrı bir demo dosyası açar; ofis veritabanınız boş kalır.";
        form.Children.Add(demo);
        var demoNot = Kabuk.Yazi("Demo, örnek " + sektor.DemoFirmaAdi + " verileriyle ayrı bir dosyada açılır; ofisinizin veritabanı boş kalır.", 11.5, false, Kabuk.Soluk);
        demoNot.Margin = new Thickness(0, 6, 0, 0);
        form.Children.Add(demoNot);

        var sag = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form };
        Grid.SetColumn(sag, 1);
        kok.Children.Add(sag);
        Content = kok;
        Loaded += (_, _) => _firma.Kutu.Focus();
    }

    private static UIElement Aralikli(FrameworkElement e)
    {
        e.Margin = new Thickness(0, 0, 0, 12);
        return e;
    }

    private void Kur()
    {
        var firma = _firma.Deger.Trim();
        var ad = _ad.Deger.Trim();
        var eposta = _eposta.Deger.Trim();
        string? hata =
            firma.Length == 0 ? _app.Sektor.FirmaEtiketi + " adını yazın." :
            ad.Length == 0 ? "Adınızı ve soyadınızı yazın." :
            !Ayarlar.EpostaGecerli(eposta) ? "Geçerli bir e-posta adresi yazın." :
            _sifre.Password.Length < 6 ? "Şifre en az 6 karakter olmalı." :
            _sifre.Password != _tekrar.Password ? "Şifreler aynı değil." : null;
        if (hata is not null)
        {
            _hata.Text = hata;
            _hata.Visibility = Visibility.Visible;
            return;
        }
        bool tamam = KayitIslemleri.Dene(_app, () =>
        {
            _app.AyarYaz("firma_adi", firma);
            _app.KullaniciOlustur(ad, eposta, _sifre.Password, "yonetici");
            if (!_app.Giris(eposta, _sifre.Password)) throw new Hata("Hesap oluşturuldu ancak giriş yapılamadı.");
            _app.AyarYaz("son_giris_eposta", eposta);
        });
        if (!tamam) return;
        Sonuc = Secim.Kuruldu;
        DialogResult = true;
    }
}
