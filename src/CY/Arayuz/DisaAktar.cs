using System.IO;
using System.Globalization;
using System.Text;
using CY.Veri;
using MiniExcelLibs;

namespace CY.Arayuz;

/// <summary>Table export (.xlsx / .csv). The PDF part is in DisaAktar.Pdf.cs.</summary>
public static partial class DisaAktar
{
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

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
        if (!csv && !string.Equals(Path.GetExtension(yol), ".xlsx", StringComparison.OrdinalIgnoreCase)) yol += ".xlsx";
        try
        {
            if (csv) CsvYaz(yol, sutunlar, veri);
            else XlsxYaz(yol, baslik, sutunlar, veri);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            Ileti.Hata("Dosya yazılamadı: " + ex.Message);
            return null;
        }
        Bildirim.Basari("Dosya kaydedildi", veri.Count + " satır · " + Path.GetFileName(yol));
        return yol;
    }

    /// <summary>CSV for the Turkish spreadsheet locale: ';' separated, UTF-8 with BOM, decimal commas.</summary>
    internal static void CsvYaz(string yol, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var s = new StringBuilder();
        s.Append(string.Join(";", basliklar.Select(CsvHucre))).Append("\r\n");
        foreach (var satir in satirlar)
        {
            s.Append(string.Join(";", satir.Select(h => CsvHucre(CsvMetni(h))))).Append("\r\n");
        }
        File.WriteAllText(yol, s.ToString(), new UTF8Encoding(true));
    }

    private static string CsvMetni(object? h) => h switch
    {
        null => "",
        string t => t,
        bool b => b ? "Evet" : "Hayır",
        decimal d => d.ToString("0.##########", TrKultur),
        double d => d.ToString("0.##########", TrKultur),
        float f => f.ToString("0.######", TrKultur),
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("dd.MM.yyyy", TrKultur) : t.ToString("dd.MM.yyyy HH:mm", TrKultur),
        IFormattable f => f.ToString(null, TrKultur),
        System.Windows.Controls.TextBlock tb => tb.Text,
        System.Windows.Controls.ContentControl cc => CsvMetni(cc.Content),
        System.Windows.UIElement => "",
        _ => h.ToString() ?? "",
    };

    private static string CsvHucre(string metin)
    {
        if (metin.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0) return metin;
        return "\"" + metin.Replace("\"", "\"\"") + "\"";
    }

    private static void XlsxYaz(string yol, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        // Column names must be unique dictionary keys.
        var anahtarlar = new List<string>();
        foreach (var b in basliklar)
        {
            var ad = string.IsNullOrWhiteSpace(b) ? "Sütun " + (anahtarlar.Count + 1) : b;
            var aday = ad;
            for (int i = 2; anahtarlar.Contains(aday); i++) aday = ad + " (" + i + ")";
            anahtarlar.Add(aday);
        }
        var satirListesi = new List<Dictionary<string, object?>>();
        foreach (var satir in satirlar)
        {
            var d = new Dictionary<string, object?>();
            for (int i = 0; i < anahtarlar.Count; i++) d[anahtarlar[i]] = i < satir.Count ? XlsxDegeri(satir[i]) : null;
            satirListesi.Add(d);
        }
        if (satirListesi.Count == 0)
        {
            // An empty list still writes the header row.
            satirListesi.Add(anahtarlar.ToDictionary(a => a, a => (object?)null));
        }
        MiniExcel.SaveAs(yol, satirListesi, sheetName: SayfaAdi(baslik), overwriteFile: true);
    }

    private static object? XlsxDegeri(object? h) => h switch
    {
        null => null,
        string t => t,
        bool b => b ? "Evet" : "Hayır",
        decimal or double or float or int or long or short or byte => h,
        DateTime => h,
        System.Windows.Controls.TextBlock tb => tb.Text,
        System.Windows.Controls.ContentControl cc => XlsxDegeri(cc.Content),
        System.Windows.UIElement => null,
        IFormattable f => f.ToString(null, TrKultur),
        _ => h.ToString(),
    };

    /// <summary>Excel sheet names: at most 31 characters, none of []:*?/\.</summary>
    private static string SayfaAdi(string baslik)
    {
        var s = new string((baslik ?? "").Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
        if (s.Length == 0) s = "Sayfa1";
        return s.Length > 31 ? s[..31] : s;
    }
}
