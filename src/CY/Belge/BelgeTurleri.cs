namespace CY.Belge;

/// <summary>Horizontal alignment of a paragraph or an image.</summary>
public enum Hiza
{
    Sol,
    Orta,
    Sag,
    IkiYana
}

/// <summary>One box of <see cref="BelgeYazici.Kutular"/>: a title and lines (markup; null items are skipped).</summary>
public sealed class KutuIcerigi
{
    public KutuIcerigi(string baslik, IEnumerable<string?> satirlar)
    {
        Baslik = baslik ?? "";
        Satirlar = (satirlar ?? Array.Empty<string?>()).Where(s => s != null).Select(s => s!).ToList();
    }

    public string Baslik { get; }
    public IReadOnlyList<string> Satirlar { get; }
}

/// <summary>A signature block: role (e.g. "Yetki veren"), name and an optional caption under the line.
/// Plain text, no markup.</summary>
public sealed class Imza
{
    public Imza(string rol, string ad, string? altYazi = null)
    {
        Rol = rol ?? "";
        Ad = ad ?? "";
        AltYazi = altYazi;
    }

    public string Rol { get; }
    public string Ad { get; }
    public string? AltYazi { get; }
}
