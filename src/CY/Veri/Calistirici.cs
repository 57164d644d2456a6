using CY.Arayuz;

namespace CY.Veri;

public sealed record TestSonucu(string Ad, bool Basarili, string? Mesaj);

/// <summary>Demo loader and headless behaviour-test runner.</summary>
public static class Calistirici
{
    /// <summary>A database with the demo loaded, signed in as the demo manager. dosya null → a fresh temp file;
    /// an existing dosya is replaced.</summary>
    public static Uygulama DemoUygulama(ArayuzSektoru sektor, string? dosya = null)
    {
        dosya ??= Path.Combine(Path.GetTempPath(), "cy_demo_" + Guid.NewGuid().ToString("N"), "demo.db");
        if (File.Exists(dosya)) File.Delete(dosya);
        var app = new Uygulama(sektor, dosya);
        try
        {
            app.DemoYukle();
            return app;
        }
        catch
        {
            app.Dispose();
            throw;
        }
    }

    /// <summary>Runs every d.Test on its own fresh database with the demo loaded.</summary>
    public static List<TestSonucu> TestleriCalistir(ArayuzSektoru sektor, Action<TestSonucu> her)
    {
        var sonuclar = new List<TestSonucu>();
        // the registrations are read from a throw-away registry; each test then gets its own app
        var kayit = new Davranis();
        sektor.Davranislar(kayit);
        for (int i = 0; i < kayit.Testler.Count; i++)
        {
            var ad = kayit.Testler[i].Ad;
            string? klasor = null;
            TestSonucu sonuc;
            try
            {
                using var app = DemoUygulama(sektor);
                klasor = app.VeriKlasoru;
                // the app registered its own delegates; run the one at the same position
                app.Davranis.Testler[i].Govde(app);
                sonuc = new TestSonucu(ad, true, null);
            }
            catch (Exception h)
            {
                sonuc = new TestSonucu(ad, false, h is Hata ? h.Message : $"{h.GetType().Name}: {h.Message}");
            }
            try
            {
                if (klasor is not null) Directory.Delete(klasor, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            sonuclar.Add(sonuc);
            her(sonuc);
        }
        return sonuclar;
    }
}
