using System.IO;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>PDF export of a document (the table export is in DisaAktar.cs).</summary>
public static partial class DisaAktar
{
    /// <summary>
    /// Asks where to save (default name <paramref name="ad"/>.pdf), writes the document there and opens
    /// it. Returns the written path, or null when the user cancelled or writing failed (the error is shown).
    /// </summary>
    public static string? Pdf(Uygulama app, BelgeYazici belge, string ad)
    {
        var yol = Ileti.DosyaKaydet("PDF dosyası|*.pdf", (string.IsNullOrWhiteSpace(ad) ? "belge" : ad) + ".pdf");
        if (yol is null) return null;
        if (!string.Equals(Path.GetExtension(yol), ".pdf", StringComparison.OrdinalIgnoreCase)) yol += ".pdf";
        try
        {
            belge.PdfKaydet(yol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // A file kept open in a PDF viewer cannot be overwritten; a missing font is reported here too.
            Ileti.Hata("PDF yazılamadı: " + ex.Message);
            return null;
        }
        Bildirim.Basari("PDF kaydedildi", Path.GetFileName(yol));
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(yol) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // No PDF viewer: the file is saved and the toast names it.
        }
        return yol;
    }
}
