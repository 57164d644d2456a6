using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>--ekran: renders each sector screen scenario of a demo database to PNG files.</summary>
internal static class EkranGoruntusu
{
    private const double Genislik = 1280;
    private const double EnCokYukseklik = 6000;

    /// <summary>Returns the number of scenarios that failed.</summary>
    internal static int Calistir(ArayuzSektoru sektor, string klasor)
    {
        Directory.CreateDirectory(klasor);
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(wpf.Resources, sektor.Marka.Renk);

        int hata = 0, yazilan = 0;
        var app = Calistirici.DemoUygulama(sektor);
        Gezgin.App = app;
        foreach (var s in sektor.EkranSenaryolari(app))
        {
            try
            {
                var yol = Path.Combine(klasor, Kabuk.DosyaAdi(s.Ad) + ".png");
                PngYaz(Gezgin.Hazirla(Gezgin.SenaryoHedefi(s.Hedef, s.Parametreler), () => { }), yol);
                yazilan++;
                Console.WriteLine("✓ " + s.Ad + " → " + yol);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                hata++;
                Console.WriteLine("✗ " + s.Ad + ": " + ex.Message);
            }
        }
        // The demo database lives in a temporary folder of its own.
        var gecici = app.VeriKlasoru;
        app.Dispose();
        try { Directory.Delete(gecici, true); }
        catch (IOException) { /* a temp folder left behind is harmless */ }
        Console.WriteLine(yazilan + " written, " + hata + " failed");
        wpf.Shutdown();
        return hata;
    }

    /// <summary>Lays the element out at the fixed width and writes it as a PNG.</summary>
    private static void PngYaz(FrameworkElement gorunum, string yol)
    {
        var kok = new Border
        {
            Background = Tema.Sayfa,
            Width = Genislik,
            Child = gorunum,
        };
        TextElement.SetFontFamily(kok, new FontFamily("Segoe UI"));
        TextElement.SetFontSize(kok, 13);
        TextOptions.SetTextFormattingMode(kok, TextFormattingMode.Display);
        Yerlesim(kok);
        // Pending dispatcher work (deferred layout, images) before the final pass.
        Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
        var yukseklik = Yerlesim(kok);

        var resim = new RenderTargetBitmap((int)Genislik, (int)yukseklik, 96, 96, PixelFormats.Pbgra32);
        resim.Render(kok);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var akis = File.Create(yol);
        kodlayici.Save(akis);
    }

    /// <summary>Measures and arranges at the fixed width; returns the height used.</summary>
    private static double Yerlesim(FrameworkElement kok)
    {
        kok.Measure(new Size(Genislik, double.PositiveInfinity));
        var h = Math.Min(EnCokYukseklik, Math.Max(200, Math.Ceiling(kok.DesiredSize.Height)));
        kok.Arrange(new Rect(0, 0, Genislik, h));
        kok.UpdateLayout();
        return h;
    }
}
