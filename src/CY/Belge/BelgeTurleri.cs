namespace CY.Belge;

/// <summary>Horizontal alignment of a paragraph.</summary>
public enum Hiza
{
    Sol,
    Sag,
    IkiYana
}

/// <summary>One box of <see cref="BelgeYazici.Kutular"/>: a title and lines (markup).</summary>
public sealed record KutuIcerigi(string Baslik, IEnumerable<string> Satirlar);

/// <summary>A signature block: role (e.g. "Yetki veren"), name and an optional caption under the line.
/// Plain text, no markup.</summary>
public sealed record Imza(string Rol, string Ad, string? AltYazi);
