using System.Globalization;

namespace CY.Veri
{
    /// <summary>Değer dönüştürme yardımcıları (veritabanından ve arayüzden gelen nesneler için).</summary>
    public static class Cevir
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>null, boş/boşluk metin ve sayısal 0 boş sayılır.</summary>
        public static bool Bos(object? x) => x switch
        {
            null or DBNull => true,
            string s => string.IsNullOrWhiteSpace(s),
            bool b => !b,
            _ => OndalikVeyaNull(x) == 0m
        };

        /// <summary>null ya da boş/boşluk metin.</summary>
        public static bool NullVeyaBos(object? x) => x switch
        {
            null or DBNull => true,
            string s => string.IsNullOrWhiteSpace(s),
            _ => false
        };

        /// <summary>Değerin metni (sayılar değişmez kültürle, Tr.SayiCoz'un aynı sayı olarak geri okuyacağı biçimde); null → "".</summary>
        public static string Metin(object? x) => x switch
        {
            null or DBNull => "",
            string s => s,
            bool b => b ? "1" : "0",
            DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            decimal or double or float => UcHaneliKesir(((IFormattable)x).ToString(null, Inv)),
            IFormattable f => f.ToString(null, Inv),
            _ => x.ToString() ?? ""
        };

        /// <summary>Tr.SayiCoz "1.875"i Türkçe binlik (1875) okur; tam üç haneli kesre bir 0 eklenir ("1.8750"), metin aynı sayı olarak geri okunur.</summary>
        static string UcHaneliKesir(string s) => s.IndexOf('.') is var i && i > 0 && s.Length - i == 4 ? s + "0" : s;

        /// <summary>Metni; null ya da boş metinse null.</summary>
        public static string? MetinVeyaNull(object? x)
        {
            var s = Metin(x);
            return s.Length == 0 ? null : s;
        }

        /// <summary>Tam sayı; null ya da sayı değilse 0. Ondalıklar yuvarlanmadan kesilir.</summary>
        public static long Tam(object? x) => TamVeyaNull(x) ?? 0;

        /// <summary>Tam sayı; boş ya da sayı değilse null.</summary>
        public static long? TamVeyaNull(object? x) => x switch
        {
            long l => l,
            _ => OndalikVeyaNull(x) is decimal m ? (long)decimal.Truncate(m) : null
        };

        /// <summary>Ondalık sayı; null ya da sayı değilse 0.</summary>
        public static decimal Ondalik(object? x) => OndalikVeyaNull(x) ?? 0m;

        /// <summary>Ondalık sayı; boş ya da sayı değilse null. Metin hem "1250000.00" hem "1.250.000,00" olabilir.</summary>
        public static decimal? OndalikVeyaNull(object? x)
        {
            switch (x)
            {
                case null or DBNull: return null;
                case decimal m: return m;
                case long or int or short or byte or sbyte or ushort or uint or ulong: return Convert.ToDecimal(x, Inv);
                case bool bo: return bo ? 1m : 0m;
                case double d:
                    if (!double.IsFinite(d)) return null;
                    try { return (decimal)d; } catch (OverflowException) { return null; }
                case float f:
                    if (!float.IsFinite(f)) return null;
                    try { return (decimal)f; } catch (OverflowException) { return null; }
            }
            return Tr.SayiCoz(Metin(x));
        }

        /// <summary>"true", "evet", "e", "yes", "on", sıfır dışı sayı, true → true.</summary>
        public static bool Bool(object? x) => x switch
        {
            bool b => b,
            string s when s.Trim().ToLowerInvariant() is "true" or "evet" or "e" or "yes" or "on" => true,
            _ => OndalikVeyaNull(x) is decimal d && d != 0m
        };

        /// <summary>Değer bir sayı mı ("12", "-3,5", "1250000.00", "4.500.000" sayısal sayılır).</summary>
        public static bool SayisalMi(object? x) => x switch
        {
            null or DBNull => false,
            string s => Tr.SayiCoz(s) is not null,
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => true,
            _ => false
        };
    }
}
