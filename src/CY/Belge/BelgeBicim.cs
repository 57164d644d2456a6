using System.Text;

namespace CY.Belge;

/// <summary>
/// The light markup of document text: <c>**bold**</c>, line breaks (<c>\n</c>) and the backslash,
/// which makes the next character literal (<c>\*\*\*</c> prints <c>***</c>).
/// </summary>
public static class BelgeBicim
{
    /// <summary>Escapes free text so that it never turns into markup: every <c>\</c> and <c>*</c>
    /// gets a backslash. Line breaks stay line breaks. Null gives "".</summary>
    public static string Kacis(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return "";
        var sb = new StringBuilder(metin.Length + 8);
        foreach (char c in metin)
        {
            if (c is '\\' or '*') sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Splits markup into runs of equal weight. A line break is its own run
    /// (<see cref="MetinParcasi.SatirSonu"/>). An unclosed <c>**</c> makes the rest bold.</summary>
    internal static List<MetinParcasi> Parcala(string? metin, bool kalin)
    {
        var sonuc = new List<MetinParcasi>();
        if (string.IsNullOrEmpty(metin)) return sonuc;
        var sb = new StringBuilder();
        void Bosalt()
        {
            if (sb.Length > 0)
            {
                sonuc.Add(new MetinParcasi(sb.ToString(), kalin, false));
                sb.Clear();
            }
        }
        for (int i = 0; i < metin.Length; i++)
        {
            char c = metin[i];
            if (c == '\\' && i + 1 < metin.Length)
            {
                char s = metin[i + 1];
                if (s == '\n' || s == '\r')
                {
                    // A backslash before a line break stays literal; the break still counts.
                    sb.Append('\\');
                    continue;
                }
                sb.Append(s);
                i++;
            }
            else if (c == '*' && i + 1 < metin.Length && metin[i + 1] == '*')
            {
                Bosalt();
                kalin = !kalin;
                i++;
            }
            else if (c == '\r')
            {
                Bosalt();
                sonuc.Add(new MetinParcasi("", kalin, true));
                if (i + 1 < metin.Length && metin[i + 1] == '\n') i++;
            }
            else if (c == '\n')
            {
                Bosalt();
                sonuc.Add(new MetinParcasi("", kalin, true));
            }
            else if (c == '\t')
            {
                sb.Append(' ');
            }
            else
            {
                sb.Append(c);
            }
        }
        Bosalt();
        return sonuc;
    }
}

/// <summary>A run of text of one weight, or a line break.</summary>
internal readonly record struct MetinParcasi(string Metin, bool Kalin, bool SatirSonu);
