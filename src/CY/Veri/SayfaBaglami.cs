using System.Globalization;
using System.Reflection;

namespace CY.Veri;

/// <summary>Parameters of a page or report, plus a way to redraw it.</summary>
public sealed class SayfaBaglami
{
    private readonly Action<SayfaBaglami> _yenileyici;

    public SayfaBaglami(Dictionary<string, string> parametreler, Action<SayfaBaglami> yenileyici)
    {
        Parametreler = new Dictionary<string, string>(parametreler);
        _yenileyici = yenileyici;
    }

    public Dictionary<string, string> Parametreler { get; }

    public string? Al(string anahtar) => Parametreler.TryGetValue(anahtar, out var d) ? d : null;

    /// <summary>The "id" parameter as a number; null when absent or not a number.</summary>
    public long? Id => long.TryParse(Al("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;

    public void Yenile() => _yenileyici(this);

    public SayfaBaglami Parametre(string anahtar, string deger)
    {
        Parametreler[anahtar] = deger;
        return this;
    }

    /// <summary>Anonymous object (or dictionary) → string parameters, invariant culture; nulls skipped.</summary>
    public static Dictionary<string, string> Nesneden(object? anonim)
    {
        var s = new Dictionary<string, string>();
        if (anonim is System.Collections.IDictionary sozluk)
        {
            foreach (System.Collections.DictionaryEntry e in sozluk)
                if (e.Value is not null) s[Cevir.Metin(e.Key)] = Cevir.Metin(e.Value);
        }
        else if (anonim is not null)
        {
            foreach (var p in anonim.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.GetValue(anonim) is { } d) s[p.Name] = Cevir.Metin(d);
        }
        return s;
    }
}
