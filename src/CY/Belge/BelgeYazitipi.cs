using System.IO;
using PdfSharp.Fonts;

namespace CY.Belge;

/// <summary>
/// Font resolver for PDFsharp (Core build needs one). Every family name maps onto one sans face with a
/// regular and a bold file: on Windows Segoe UI, then Arial, then DejaVu Sans; elsewhere DejaVu Sans
/// (/usr/share/fonts/truetype/dejavu), then Liberation Sans / Arial. A "Yazitipleri" folder beside the
/// program holding DejaVuSans.ttf / DejaVuSans-Bold.ttf wins over both. All of these carry the Turkish
/// letters; Segoe UI and DejaVu Sans also carry ₺ (U+20BA).
/// </summary>
internal sealed class BelgeYazitipi : IFontResolver
{
    public const string Aile = "CY Belge Sans";
    private const string NormalYuz = "cybelge#normal";
    private const string KalinYuz = "cybelge#kalin";

    private static readonly object Kilit = new();
    private static bool kuruldu;

    private readonly string normalYol;
    private readonly string? kalinYol;
    private readonly Dictionary<string, byte[]> onbellek = new();

    private BelgeYazitipi(string normal, string? kalin)
    {
        normalYol = normal;
        kalinYol = kalin;
    }

    /// <summary>Path of the regular face in use (after <see cref="Kur"/>).</summary>
    public static string? KullanilanDosya { get; private set; }

    /// <summary>Installs the resolver once (GlobalFontSettings.FontResolver may be set only once).</summary>
    public static void Kur()
    {
        lock (Kilit)
        {
            if (kuruldu) return;
            if (GlobalFontSettings.FontResolver is BelgeYazitipi)
            {
                kuruldu = true;
                return;
            }
            var (normal, kalin) = DosyaBul();
            if (normal == null)
            {
                throw new InvalidOperationException(
                    "PDF için yazı tipi bulunamadı. Linux'ta DejaVu Sans (fonts-dejavu-core paketi), Windows'ta Segoe UI ya da Arial gerekir.");
            }
            KullanilanDosya = normal;
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new BelgeYazitipi(normal, kalin);
            }
            kuruldu = true;
        }
    }

    private static (string? Normal, string? Kalin) DosyaBul()
    {
        var adaylar = new List<(string Klasor, string Normal, string Kalin)>();
        var yanimda = Path.Combine(AppContext.BaseDirectory, "Yazitipleri");
        adaylar.Add((yanimda, "DejaVuSans.ttf", "DejaVuSans-Bold.ttf"));

        if (OperatingSystem.IsWindows())
        {
            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (string.IsNullOrEmpty(fonts))
            {
                fonts = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Fonts");
            }
            var kullanici = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts");
            adaylar.Add((fonts, "segoeui.ttf", "segoeuib.ttf"));
            adaylar.Add((fonts, "arial.ttf", "arialbd.ttf"));
            adaylar.Add((fonts, "DejaVuSans.ttf", "DejaVuSans-Bold.ttf"));
            adaylar.Add((kullanici, "DejaVuSans.ttf", "DejaVuSans-Bold.ttf"));
        }
        else
        {
            var ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var k in new[]
                     {
                         "/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF",
                         "/usr/share/fonts/dejavu-sans-fonts", "/usr/local/share/fonts", "/usr/share/fonts/truetype",
                         Path.Combine(ev, ".fonts"), Path.Combine(ev, ".local", "share", "fonts")
                     })
            {
                adaylar.Add((k, "DejaVuSans.ttf", "DejaVuSans-Bold.ttf"));
            }
            adaylar.Add(("/usr/share/fonts/truetype/liberation", "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf"));
            adaylar.Add(("/usr/share/fonts/truetype/liberation2", "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf"));
            adaylar.Add(("/System/Library/Fonts/Supplemental", "Arial.ttf", "Arial Bold.ttf"));
            adaylar.Add(("/Library/Fonts", "Arial.ttf", "Arial Bold.ttf"));
        }

        foreach (var (klasor, normal, kalin) in adaylar)
        {
            if (string.IsNullOrEmpty(klasor)) continue;
            var n = Path.Combine(klasor, normal);
            if (!File.Exists(n)) continue;
            var k = Path.Combine(klasor, kalin);
            return (n, File.Exists(k) ? k : null);
        }
        return (null, null);
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // One face for every family; a missing bold file is simulated.
        if (bold && kalinYol == null) return new FontResolverInfo(NormalYuz, true, false);
        return new FontResolverInfo(bold ? KalinYuz : NormalYuz);
    }

    public byte[]? GetFont(string faceName)
    {
        lock (onbellek)
        {
            if (onbellek.TryGetValue(faceName, out var v)) return v;
            var yol = faceName == KalinYuz && kalinYol != null ? kalinYol : normalYol;
            v = File.ReadAllBytes(yol);
            onbellek[faceName] = v;
            return v;
        }
    }
}
