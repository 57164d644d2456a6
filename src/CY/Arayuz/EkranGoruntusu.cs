using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>--ekran: renders the dashboard and each sector screen scenario of a demo database to PNG files.</summary>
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
        try
        {
            Gezgin.App = app;
            Gezgin.Sifirla();
            hata = Ciz(sektor, app, klasor, ref yazilan);
        }
        finally
        {
            var gecici = app.VeriKlasoru;
            app.Dispose();
            try
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                if (gecici.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) Directory.Delete(gecici, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A temp folder left behind is harmless.
            }
        }
        Console.WriteLine(yazilan + " written, " + hata + " failed");
        wpf.Shutdown();
        return hata;
    }

    private static int Ciz(ArayuzSektoru sektor, Uygulama app, string klasor, ref int yazilan)
    {
        int hata = 0;

        var senaryolar = new List<EkranSenaryosu> { new("pano", "pano", new { }) };
        try
        {
            senaryolar.AddRange(sektor.EkranSenaryolari(app));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            hata++;
            Console.WriteLine("✗ senaryolar: " + ex.Message);
        }

        foreach (var s in senaryolar)
        {
            try
            {
                var hedef = Gezgin.SenaryoHedefi(s.Hedef, s.Parametreler);
                var gorunum = Gezgin.Hazirla(hedef, () => { });
                var yol = Path.Combine(klasor, Kabuk.DosyaAdi(s.Ad) + ".png");
                PngYaz(gorunum, yol);
                yazilan++;
                Console.WriteLine("✓ " + s.Ad + " → " + yol);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                hata++;
                Console.WriteLine("✗ " + s.Ad + ": " + ex.Message);
            }
        }
        return hata;
    }

    /// <summary>Lays the element out at the fixed width and writes it as a PNG.</summary>
    internal static void PngYaz(FrameworkElement gorunum, string yol)
    {
        var kok = new Border
        {
            Background = Kabuk.Zemin,
            Width = Genislik,
            Child = gorunum,
        };
        YaziAyarla(kok);
        Yerlesim(kok);
        // Pending dispatcher work (deferred layout, images) before the final pass.
        Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
        Yerlesim(kok);

        var yukseklik = Math.Min(EnCokYukseklik, Math.Max(200, Math.Ceiling(kok.DesiredSize.Height)));
        kok.Arrange(new Rect(0, 0, Genislik, yukseklik));
        kok.UpdateLayout();

        var resim = new RenderTargetBitmap((int)Genislik, (int)yukseklik, 96, 96, PixelFormats.Pbgra32);
        resim.Render(kok);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var akis = File.Create(yol);
        kodlayici.Save(akis);
        kok.Child = null;
    }

    private static void Yerlesim(FrameworkElement kok)
    {
        kok.Measure(new Size(Genislik, double.PositiveInfinity));
        var h = Math.Min(EnCokYukseklik, kok.DesiredSize.Height);
        kok.Arrange(new Rect(0, 0, Genislik, h));
        kok.UpdateLayout();
    }

    private static void YaziAyarla(FrameworkElement e)
    {
        TextElement.SetFontFamily(e, new FontFamily("Segoe UI"));
        TextElement.SetFontSize(e, 13);
        TextOptions.SetTextFormattingMode(e, TextFormattingMode.Display);
    }
}
