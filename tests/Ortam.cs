using CY.Belge;
using CY.Veri;
using UglyToad.PdfPig;

// Pp keeps its system context and caches in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortfoyPusula.Tests;

/// <summary>Demo offices for the tests: each is a fresh SQLite file loaded by the program's own demo loader.</summary>
internal static class Ortam
{
    static readonly Lazy<Uygulama> ortak = new(Demo);

    public static Uygulama Demo() => Calistirici.DemoUygulama(new PortfoyPusulaSektoru());

    /// <summary>One demo office shared by the tests that only read.</summary>
    public static Uygulama Ortak => ortak.Value;

    /// <summary>Signs in as one of the demo's users (every demo user has the password Demo1234).</summary>
    public static Uygulama Kullanici(this Uygulama app, string eposta)
    {
        Assert.True(app.Giris(eposta, "Demo1234"), eposta + " ile giriş yapılamadı");
        return app;
    }

    public static long Id(this Uygulama app, string sql, params object?[] p) => app.Db.DegerTam(sql, p);

    /// <summary>The text of a document as PdfPig reads it back from the PDF, words joined by spaces.</summary>
    public static string PdfMetni(BelgeYazici belge)
    {
        using var pdf = PdfDocument.Open(belge.PdfOlustur());
        return string.Join(" ", pdf.GetPages().SelectMany(s => s.GetWords()).Select(w => w.Text));
    }
}
