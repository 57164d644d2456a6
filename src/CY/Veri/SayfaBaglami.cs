using System.Globalization;
using System.Reflection;

namespace CY.Veri;

/// <summary>Parameters of a page or report, plus a way to redraw it.</summary>
public sealed class SayfaBaglami
{
    private readonly Action<SayfaBaglami>? _yenileyici;

    public SayfaBaglami(Dictionary<string, string>? parametreler = null, Action<SayfaBaglami>? yenileyici = null)
    {
        Parametreler = parametreler is null ? new() : new Dictionary<string, string>(parametreler);
        _yenileyici = yenileyici;
    }

    public Dictionary<string, string> Parametreler { get; }

    public string? Al(string anahtar) => Parametreler.TryGetValue(anahtar, out var d) ? d : null;

    /// <summary>The "id" parameter as a number; null when absent or not a number.</summary>
    public long? Id => long.TryParse(Al("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;

    public void Yenile() => _yenileyici?.Invoke(this);

    public SayfaBaglami Parametre(string anahtar, string deger)
    {
        Parametreler[anahtar] = deger;
        return this;
    }

    /// <summary>Anonymous object (or dictionary) → string parameters, invariant culture; nulls skipped.</summary>
    public static Dictionary<string, string> Nesneden(object? anonim)
    {
        var s = new Dictionary<string, string>();
        if (anonim is null) return s;
        if (anonim is System.Collections.IDictionary sozluk)
        {
            foreach (System.Collections.DictionaryEntry e in sozluk)
            {
                var m = Metne(e.Value);
                if (m is not null) s[Convert.ToString(e.Key, CultureInfo.InvariantCulture) ?? ""] = m;
            }
            return s;
        }
        foreach (var p in anonim.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.GetIndexParameters().Length > 0) continue;
            var m = Metne(p.GetValue(anonim));
            if (m is not null) s[p.Name] = m;
        }
        return s;
    }

    private static string? Metne(object? d) => d switch
    {
        null => null,
        string t => t,
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => d.ToString(),
    };
}
