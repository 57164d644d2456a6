using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>PDF export of a document (the table export is in DisaAktar.cs).</summary>
public static partial class DisaAktar
{
    /// <summary>
    /// Asks where to save (default name <paramref name="ad"/>.pdf) and writes the document there.
    /// Returns the written path, or null when the user cancelled or writing failed (the error is shown).
    /// </summary>
    public static string? Pdf(Uygulama app, BelgeYazici belge, string ad)
    {
        var yol = Ileti.DosyaKaydet("PDF dosyası|*.pdf", ad + ".pdf");
        if (yol is null) return null;
        return Yaz(yol, () => belge.PdfKaydet(yol), "PDF kaydedildi", Path.GetFileName(yol));
    }
}
