using System.Globalization;
using System.IO;
using System.Text;

namespace CY.Belge;

/// <summary>
/// Document builder: blocks are kept in call order and laid out on A4 pages by <see cref="PdfOlustur"/>.
/// Block text takes the light markup of <see cref="BelgeBicim"/> (<c>**bold**</c>, <c>\n</c>, <c>\</c> escapes);
/// the title, subtitle, header lines (<see cref="UstBilgi"/>) and signatures are plain text.
/// </summary>
public sealed class BelgeYazici
{
    internal readonly List<Blok> Bloklar = new();

    public BelgeYazici(string baslik, string? altBaslik = null, DateTime? tarih = null)
    {
        Baslik = baslik ?? "";
        AltBaslik = altBaslik;
        Tarih = tarih;
    }

    /// <summary>Nested writer of a box (<see cref="Kutu(string, Action{BelgeYazici})"/>).</summary>
    private BelgeYazici()
    {
        Baslik = "";
    }

    public string Baslik { get; set; }
    public string? AltBaslik { get; set; }
    public DateTime? Tarih { get; set; }
    /// <summary>Reference printed beside the date (e.g. a document number); optional.</summary>
    public string? BelgeNo { get; set; }
    /// <summary>Firm header lines (plain text); the first one is printed large and bold.</summary>
    public List<string> UstBilgi { get; } = new();

    // ---- blocks -------------------------------------------------------------------------------

    /// <summary>Section heading.</summary>
    public void Bolum(string baslik) => Bloklar.Add(new BolumBlok(baslik ?? ""));

    /// <summary>A paragraph; <paramref name="punto"/> overrides the font size.</summary>
    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool kalin = false, float? punto = null)
        => Bloklar.Add(new ParagrafBlok(metin ?? "", hiza, kalin, punto));

    /// <summary>A titled long text; every <c>\n</c> starts a new line.</summary>
    public void UzunMetin(string baslik, string metin) => Bloklar.Add(new UzunMetinBlok(baslik ?? "", metin ?? ""));

    /// <summary>Footnote in small print.</summary>
    public void Not(string metin) => Bloklar.Add(new NotBlok(metin ?? ""));

    /// <summary>A framed box with a title and one text.</summary>
    public void Kutu(string baslik, string metin)
    {
        var ic = new BelgeYazici();
        ic.Paragraf(metin ?? "");
        Bloklar.Add(new KutuBlok(baslik ?? "", ic.Bloklar));
    }

    /// <summary>A framed box with a title and lines; null lines are skipped.</summary>
    public void Kutu(string baslik, IEnumerable<string?> satirlar)
    {
        var ic = new BelgeYazici();
        foreach (var s in satirlar ?? Array.Empty<string?>())
        {
            if (s != null) ic.Paragraf(s);
        }
        Bloklar.Add(new KutuBlok(baslik ?? "", ic.Bloklar));
    }

    /// <summary>A framed box whose content the callback writes (Gorsel, TanimTablosu, Paragraf, ...).</summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        var ic = new BelgeYazici();
        icerik?.Invoke(ic);
        Bloklar.Add(new KutuBlok(baslik ?? "", ic.Bloklar));
    }

    /// <summary>Boxes side by side, of equal height.</summary>
    public void Kutular(params KutuIcerigi[] kutular)
    {
        var liste = (kutular ?? Array.Empty<KutuIcerigi>()).Where(k => k != null).ToList();
        if (liste.Count > 0) Bloklar.Add(new KutularBlok(liste));
    }

    /// <summary>Label/value rows; <paramref name="sutun"/> pairs are printed side by side per row.</summary>
    public void TanimTablosu(IEnumerable<(string, string)> satirlar, int sutun = 1)
    {
        var liste = (satirlar ?? Array.Empty<(string, string)>()).Select(s => (s.Item1 ?? "", s.Item2 ?? "")).ToList();
        if (liste.Count > 0) Bloklar.Add(new TanimBlok(liste, Math.Clamp(sutun, 1, 4)));
    }

    /// <summary>
    /// A table with a header row; it continues on the next page with its header.
    /// <paramref name="sagaYasli"/>: right-aligned column indexes; <paramref name="sutunOranlari"/>: relative
    /// column widths (automatic when null); <paramref name="baslik"/>: caption above the table;
    /// <paramref name="bosMetin"/>: text printed when there are no rows.
    /// </summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyList<int>? sagaYasli = null, IReadOnlyList<float>? sutunOranlari = null,
        string? baslik = null, string? bosMetin = null)
    {
        var b = (basliklar ?? Array.Empty<string>()).Select(x => x ?? "").ToList();
        var s = (satirlar ?? Array.Empty<IReadOnlyList<string>>())
            .Where(r => r != null)
            .Select(r => (IReadOnlyList<string>)r.Select(x => x ?? "").ToList())
            .ToList();
        Bloklar.Add(new TabloBlok(b, s, new HashSet<int>(sagaYasli ?? Array.Empty<int>()),
            sutunOranlari?.ToList(), baslik, bosMetin));
    }

    /// <summary>Totals: label/value rows aligned to the right; the last row is bold.</summary>
    public void Toplamlar(IEnumerable<(string, string)> satirlar)
    {
        var liste = (satirlar ?? Array.Empty<(string, string)>()).Select(s => (s.Item1 ?? "", s.Item2 ?? "")).ToList();
        if (liste.Count > 0) Bloklar.Add(new ToplamBlok(liste));
    }

    /// <summary>An image file (BMP, PNG, JPEG) at a width in points (1/72 inch); height from the image
    /// ratio when null. A missing or unreadable file is skipped.</summary>
    public void Gorsel(string yol, float genislik, float? yukseklik = null, Hiza hiza = Hiza.Sol)
        => Bloklar.Add(new GorselBlok(yol ?? "", genislik, yukseklik, hiza));

    /// <summary>Signature blocks, up to three per row.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        var liste = (imzalar ?? Array.Empty<Imza>()).Where(i => i != null).ToList();
        if (liste.Count > 0) Bloklar.Add(new ImzaBlok(liste));
    }

    // ---- output -------------------------------------------------------------------------------

    /// <summary>The document as PDF bytes (A4).</summary>
    public byte[] PdfOlustur() => PdfCizici.Olustur(this);

    /// <summary>Writes the PDF to a file (folder created when missing).</summary>
    public void PdfKaydet(string yol)
    {
        var veri = PdfOlustur();
        var klasor = Path.GetDirectoryName(Path.GetFullPath(yol));
        if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
        File.WriteAllBytes(yol, veri);
    }

    /// <summary>Plain text of the header and all blocks, markup removed (for logs and tests).</summary>
    public string DuzMetin()
    {
        var sb = new StringBuilder();
        foreach (var u in UstBilgi) sb.AppendLine(u);
        if (UstBilgi.Count > 0) sb.AppendLine();
        sb.AppendLine(Baslik);
        if (!string.IsNullOrEmpty(AltBaslik)) sb.AppendLine(AltBaslik);
        if (Tarih.HasValue || !string.IsNullOrEmpty(BelgeNo)) sb.AppendLine(TarihSatiri());
        DuzYaz(sb, Bloklar, "");
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }

    internal string TarihSatiri()
    {
        var parca = new List<string>();
        if (!string.IsNullOrEmpty(BelgeNo)) parca.Add("No: " + BelgeNo);
        if (Tarih.HasValue) parca.Add("Tarih: " + Tarih.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        return string.Join("   ", parca);
    }

    private static void DuzYaz(StringBuilder sb, List<Blok> bloklar, string girinti)
    {
        static string D(string m) => BelgeBicim.Duz(m);
        void Satir(string metin)
        {
            foreach (var s in metin.Split('\n')) sb.Append(girinti).AppendLine(s);
        }
        foreach (var blok in bloklar)
        {
            switch (blok)
            {
                case BolumBlok b:
                    sb.AppendLine();
                    Satir(D(b.Baslik).ToUpper(new CultureInfo("tr-TR")));
                    break;
                case ParagrafBlok p:
                    Satir(D(p.Metin));
                    break;
                case UzunMetinBlok u:
                    Satir(D(u.Baslik) + ":");
                    Satir(D(u.Metin));
                    break;
                case NotBlok n:
                    Satir("Not: " + D(n.Metin));
                    break;
                case KutuBlok k:
                    Satir("[" + D(k.Baslik) + "]");
                    DuzYaz(sb, k.Icerik, girinti + "  ");
                    break;
                case KutularBlok ks:
                    foreach (var k in ks.Kutular)
                    {
                        Satir("[" + D(k.Baslik) + "]");
                        foreach (var s in k.Satirlar) Satir("  " + D(s));
                    }
                    break;
                case TanimBlok t:
                    foreach (var (e, d) in t.Satirlar) Satir(D(e) + ": " + D(d));
                    break;
                case ToplamBlok t:
                    foreach (var (e, d) in t.Satirlar) Satir(D(e) + ": " + D(d));
                    break;
                case TabloBlok t:
                    if (!string.IsNullOrEmpty(t.Baslik)) Satir(D(t.Baslik));
                    Satir(string.Join(" | ", t.Basliklar.Select(D)));
                    foreach (var r in t.Satirlar) Satir(string.Join(" | ", r.Select(x => D(x).Replace("\n", " / "))));
                    if (t.Satirlar.Count == 0 && !string.IsNullOrEmpty(t.BosMetin)) Satir(D(t.BosMetin));
                    break;
                case GorselBlok g:
                    Satir("[Görsel: " + Path.GetFileName(g.Yol) + "]");
                    break;
                case ImzaBlok i:
                    foreach (var imza in i.Imzalar)
                    {
                        Satir(imza.Rol + ": " + imza.Ad + (string.IsNullOrEmpty(imza.AltYazi) ? "" : " (" + imza.AltYazi + ")"));
                    }
                    break;
            }
        }
    }
}

// ---- block model (laid out by PdfCizici) -----------------------------------------------------

internal abstract class Blok { }

internal sealed class BolumBlok(string baslik) : Blok { public string Baslik { get; } = baslik; }

internal sealed class ParagrafBlok(string metin, Hiza hiza, bool kalin, float? punto) : Blok
{
    public string Metin { get; } = metin;
    public Hiza Hiza { get; } = hiza;
    public bool Kalin { get; } = kalin;
    public float? Punto { get; } = punto;
}

internal sealed class UzunMetinBlok(string baslik, string metin) : Blok
{
    public string Baslik { get; } = baslik;
    public string Metin { get; } = metin;
}

internal sealed class NotBlok(string metin) : Blok { public string Metin { get; } = metin; }

internal sealed class KutuBlok(string baslik, List<Blok> icerik) : Blok
{
    public string Baslik { get; } = baslik;
    public List<Blok> Icerik { get; } = icerik;
}

internal sealed class KutularBlok(List<KutuIcerigi> kutular) : Blok { public List<KutuIcerigi> Kutular { get; } = kutular; }

internal sealed class TanimBlok(List<(string, string)> satirlar, int sutun) : Blok
{
    public List<(string, string)> Satirlar { get; } = satirlar;
    public int Sutun { get; } = sutun;
}

internal sealed class ToplamBlok(List<(string, string)> satirlar) : Blok { public List<(string, string)> Satirlar { get; } = satirlar; }

internal sealed class TabloBlok(List<string> basliklar, List<IReadOnlyList<string>> satirlar, HashSet<int> sagaYasli,
    List<float>? oranlar, string? baslik, string? bosMetin) : Blok
{
    public List<string> Basliklar { get; } = basliklar;
    public List<IReadOnlyList<string>> Satirlar { get; } = satirlar;
    public HashSet<int> SagaYasli { get; } = sagaYasli;
    public List<float>? Oranlar { get; } = oranlar;
    public string? Baslik { get; } = baslik;
    public string? BosMetin { get; } = bosMetin;
}

internal sealed class GorselBlok(string yol, float genislik, float? yukseklik, Hiza hiza) : Blok
{
    public string Yol { get; } = yol;
    public float Genislik { get; } = genislik;
    public float? Yukseklik { get; } = yukseklik;
    public Hiza Hiza { get; } = hiza;
}

internal sealed class ImzaBlok(List<Imza> imzalar) : Blok { public List<Imza> Imzalar { get; } = imzalar; }
