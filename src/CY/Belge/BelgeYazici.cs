
namespace CY.Belge;

/// <summary>
/// Document builder: blocks are kept in call order and laid out on A4 pages by <see cref="PdfOlustur"/>.
/// Block text takes the light markup of <see cref="BelgeBicim"/> (<c>**bold**</c>, <c>\n</c>, <c>\</c> escapes);
/// the title, subtitle, header lines (<see cref="UstBilgi"/>) and signatures are plain text.
/// The callers' trailing arguments that are always null (<c>ek</c>) are accepted and not used.
/// </summary>
public sealed class BelgeYazici(string baslik, string? altBaslik, DateTime tarih)
{
    internal readonly List<Blok> Bloklar = new();

    public string Baslik { get; } = baslik;
    public string? AltBaslik { get; } = altBaslik;
    public DateTime Tarih { get; } = tarih;
    /// <summary>Firm header lines (plain text); the first one is printed large and bold.</summary>
    public List<string> UstBilgi { get; } = new();

    // ---- blocks -------------------------------------------------------------------------------

    /// <summary>Section heading.</summary>
    public void Bolum(string baslik) => Bloklar.Add(new BolumBlok(baslik));

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool kalin = false, object? ek = null)
        => Bloklar.Add(new ParagrafBlok(metin, hiza, kalin));

    /// <summary>A titled long text; every <c>\n</c> starts a new line.</summary>
    public void UzunMetin(string baslik, string metin) => Bloklar.Add(new UzunMetinBlok(baslik, metin));

    /// <summary>Footnote in small print.</summary>
    public void Not(string metin) => Bloklar.Add(new NotBlok(metin));

    /// <summary>A framed box with a title and one text.</summary>
    public void Kutu(string baslik, string metin) => Kutu(baslik, ic => ic.Paragraf(metin));

    /// <summary>A framed box with a title and lines; null lines are skipped.</summary>
    public void Kutu(string baslik, IEnumerable<string?> satirlar) => Kutu(baslik, ic =>
    {
        foreach (var s in satirlar)
        {
            if (s != null) ic.Paragraf(s);
        }
    });

    /// <summary>A framed box whose content the callback writes (Gorsel, TanimTablosu, Paragraf, ...).</summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        var ic = new BelgeYazici("", null, default);
        icerik(ic);
        Bloklar.Add(new KutuBlok(baslik, ic.Bloklar));
    }

    /// <summary>Boxes side by side, of equal height.</summary>
    public void Kutular(params KutuIcerigi[] kutular) => Bloklar.Add(new KutularBlok(kutular));

    /// <summary>Label/value rows, one pair per row (the callers pass <paramref name="sutun"/> = 1).</summary>
    public void TanimTablosu(IEnumerable<(string, string)> satirlar, int sutun = 1)
        => Bloklar.Add(new TanimBlok(satirlar.ToList()));

    /// <summary>A table with a header row; it continues on the next page with its header.
    /// <paramref name="sagaYasli"/>: right-aligned column indexes.</summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyList<int>? sagaYasli = null, object? ek1 = null, object? ek2 = null, object? ek3 = null)
        => Bloklar.Add(new TabloBlok(basliklar, satirlar.ToList(), sagaYasli ?? Array.Empty<int>()));

    /// <summary>Totals: label/value rows aligned to the right; the last row is bold.</summary>
    public void Toplamlar(IEnumerable<(string, string)> satirlar) => Bloklar.Add(new ToplamBlok(satirlar.ToList()));

    /// <summary>An image file (BMP, PNG, JPEG), left-aligned, at a width in points (1/72 inch); its height
    /// follows the image ratio (the callers pass null and <see cref="Hiza.Sol"/>). An unreadable file is skipped.</summary>
    public void Gorsel(string yol, float genislik, object? ek = null, Hiza hiza = Hiza.Sol)
        => Bloklar.Add(new GorselBlok(yol, genislik));

    /// <summary>Signature blocks, up to three per row.</summary>
    public void Imzalar(params Imza[] imzalar) => Bloklar.Add(new ImzaBlok(imzalar));

    // ---- output -------------------------------------------------------------------------------

    /// <summary>The document as PDF bytes (A4).</summary>
    public byte[] PdfOlustur() => PdfCizici.Olustur(this);

    public void PdfKaydet(string yol) => File.WriteAllBytes(yol, PdfOlustur());
}

// ---- block model (laid out by PdfCizici) -----------------------------------------------------

internal abstract record Blok;

internal sealed record BolumBlok(string Baslik) : Blok;

internal sealed record ParagrafBlok(string Metin, Hiza Hiza, bool Kalin) : Blok;

internal sealed record UzunMetinBlok(string Baslik, string Metin) : Blok;

internal sealed record NotBlok(string Metin) : Blok;

internal sealed record KutuBlok(string Baslik, List<Blok> Icerik) : Blok;

internal sealed record KutularBlok(KutuIcerigi[] Kutular) : Blok;

internal sealed record TanimBlok(List<(string, string)> Satirlar) : Blok;

internal sealed record ToplamBlok(List<(string, string)> Satirlar) : Blok;

internal sealed record TabloBlok(IReadOnlyList<string> Basliklar, List<IReadOnlyList<string>> Satirlar, IReadOnlyList<int> SagaYasli) : Blok;

internal sealed record GorselBlok(string Yol, float Genislik) : Blok;

internal sealed record ImzaBlok(Imza[] Imzalar) : Blok;
