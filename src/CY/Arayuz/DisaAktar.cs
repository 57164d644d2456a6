using System.Text;
using CY.Veri;
using MiniExcelLibs;

namespace CY.Arayuz;

/// <summary>Table export (.xlsx / .csv). The PDF part is in DisaAktar.Pdf.cs.</summary>
public static partial class DisaAktar
{
    /// <summary>
    /// Asks for a file (.xlsx or .csv) and writes the table there. Returns the written path, or null
    /// when the user cancelled or writing failed (the error is shown).
    /// </summary>
    public static string? Tablo(Uygulama app, string dosyaAdi, string baslik, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var yol = Ileti.DosyaKaydet("Excel çalışma kitabı (*.xlsx)|*.xlsx|CSV — noktalı virgülle ayrılmış (*.csv)|*.csv", dosyaAdi + ".xlsx");
        if (yol is null) return null;
        var sutunlar = basliklar.ToList();
        var veri = satirlar.ToList();
        bool csv = string.Equals(Path.GetExtension(yol), ".csv", StringComparison.OrdinalIgnoreCase);
        return Yaz(yol, () =>
        {
            if (csv) CsvYaz(yol, sutunlar, veri);
            else XlsxYaz(yol, baslik, sutunlar, veri);
        }, "Dosya kaydedildi", veri.Count + " satır · " + Path.GetFileName(yol));
    }

    /// <summary>Writes the file; a failure is shown as a message and gives null, success a toast and the path.</summary>
    private static string? Yaz(string yol, Action yaz, string baslik, string mesaj)
    {
        try
        {
            yaz();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // A file kept open in another program cannot be overwritten; a missing PDF font is reported here too.
            Ileti.Hata("Dosya yazılamadı: " + ex.Message);
            return null;
        }
        Bildirim.Basari(baslik, mesaj);
        return yol;
    }

    /// <summary>CSV for the Turkish spreadsheet locale: ';' separated, UTF-8 with BOM, decimal commas.</summary>
    private static void CsvYaz(string yol, List<string> basliklar, List<IReadOnlyList<object?>> satirlar)
    {
        var s = new StringBuilder();
        s.Append(string.Join(";", basliklar.Select(CsvHucre))).Append("\r\n");
        foreach (var satir in satirlar)
        {
            s.Append(string.Join(";", satir.Select(h => CsvHucre(h switch
            {
                null => "",
                decimal d => d.ToString("0.##########", Tr.Kultur),
                IFormattable f => f.ToString(null, Tr.Kultur),
                _ => h.ToString() ?? "",
            })))).Append("\r\n");
        }
        File.WriteAllText(yol, s.ToString(), new UTF8Encoding(true));
    }

    private static string CsvHucre(string metin)
    {
        if (metin.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0) return metin;
        return "\"" + metin.Replace("\"", "\"\"") + "\"";
    }

    private static void XlsxYaz(string yol, string baslik, List<string> basliklar, List<IReadOnlyList<object?>> satirlar)
    {
        var satirListesi = satirlar.Select(satir => basliklar.Select((b, i) => (b, satir[i])).ToDictionary(x => x.b, x => x.Item2)).ToList();
        // An empty list still writes the header row.
        if (satirListesi.Count == 0) satirListesi.Add(basliklar.ToDictionary(b => b, b => (object?)null));
        MiniExcel.SaveAs(yol, satirListesi, sheetName: baslik, excelType: ExcelType.XLSX, overwriteFile: true);
    }
}
