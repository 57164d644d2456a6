using PdfSharp.Fonts;

namespace CY.Belge;

/// <summary>
/// Font resolver for PDFsharp (Core build needs one). Every family name maps onto one sans face with a
/// regular and a bold file: on Windows Segoe UI, else Arial, from the Windows fonts folder; elsewhere
/// DejaVu Sans (/usr/share/fonts/truetype/dejavu). All of them carry the Turkish letters and ₺.
/// </summary>
internal sealed class BelgeYazitipi(string normalYol, string kalinYol) : IFontResolver
{
    public const string Aile = "CY Belge Sans";
    private const string NormalYuz = "cybelge#normal";
    private const string KalinYuz = "cybelge#kalin";

    /// <summary>Installs the resolver once (GlobalFontSettings.FontResolver may be set only once);
    /// called by <see cref="PdfCizici"/> before each document.</summary>
    public static void Kur()
    {
        if (GlobalFontSettings.FontResolver != null) return;
        bool windows = OperatingSystem.IsWindows();
        var klasor = windows ? Environment.GetFolderPath(Environment.SpecialFolder.Fonts) : "/usr/share/fonts/truetype/dejavu";
        var adaylar = windows
            ? new[] { ("segoeui.ttf", "segoeuib.ttf"), ("arial.ttf", "arialbd.ttf") }
            : new[] { ("DejaVuSans.ttf", "DejaVuSans-Bold.ttf") };
        var (normal, kalin) = adaylar.Select(a => (Path.Combine(klasor, a.Item1), Path.Combine(klasor, a.Item2)))
            .FirstOrDefault(a => File.Exists(a.Item1) && File.Exists(a.Item2));
        if (normal == null)
        {
            throw new InvalidOperationException(
                "PDF için yazı tipi bulunamadı. Linux'ta DejaVu Sans (fonts-dejavu-core paketi), Windows'ta Segoe UI ya da Arial gerekir.");
        }
        GlobalFontSettings.FontResolver = new BelgeYazitipi(normal, kalin);
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        => new(bold ? KalinYuz : NormalYuz);

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName == KalinYuz ? kalinYol : normalYol);
}
