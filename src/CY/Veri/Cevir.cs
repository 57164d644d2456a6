using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToDecimal(x, Inv) == 0m,
            float f => f == 0f,
            double d => d == 0d,
            decimal m => m == 0m,
            _ => false
        };

        /// <summary>null ya da boş/boşluk metin.</summary>
        public static bool NullVeyaBos(object? x) => x switch
        {
            null or DBNull => true,
            string s => string.IsNullOrWhiteSpace(s),
            _ => false
        };

        /// <summary>Değerin metni (sayılar değişmez kültürle); null → "".</summary>
        public static string Metin(object? x) => x switch
        {
            null or DBNull => "",
            string s => s,
            bool b => b ? "1" : "0",
            DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            DateOnly d => d.ToString("yyyy-MM-dd", Inv),
            decimal m => m.ToString(Inv),
            double d => d.ToString(Inv),
            float f => f.ToString(Inv),
            IFormattable f => f.ToString(null, Inv),
            _ => x.ToString() ?? ""
        };

        /// <summary>Metni; null ya da boş metinse null.</summary>
        public static string? MetinVeyaNull(object? x)
        {
            var s = Metin(x);
            return s.Length == 0 ? null : s;
        }

        /// <summary>Tam sayı; null ya da sayı değilse 0. Ondalıklar yuvarlanmadan kesilir.</summary>
        public static long Tam(object? x) => TamVeyaNull(x) ?? 0;

        /// <summary>Tam sayı; boş ya da sayı değilse null.</summary>
        public static long? TamVeyaNull(object? x)
        {
            switch (x)
            {
                case null or DBNull: return null;
                case long l: return l;
                case int i: return i;
                case short s: return s;
                case byte b: return b;
                case sbyte sb: return sb;
                case ushort us: return us;
                case uint ui: return ui;
                case ulong ul: return ul > long.MaxValue ? null : (long)ul;
                case bool bo: return bo ? 1 : 0;
                case decimal m: return (long)decimal.Truncate(m);
                case double d: return double.IsFinite(d) ? (long)Math.Truncate(d) : null;
                case float f: return float.IsFinite(f) ? (long)Math.Truncate(f) : null;
                case Enum e: return Convert.ToInt64(e, Inv);
            }
            var s2 = Metin(x).Trim();
            if (s2.Length == 0) return null;
            if (long.TryParse(s2, NumberStyles.Integer, Inv, out var sonuc)) return sonuc;
            var m2 = OndalikVeyaNull(s2);
            return m2 is null ? null : (long)decimal.Truncate(m2.Value);
        }

        /// <summary>Ondalık sayı; null ya da sayı değilse 0.</summary>
        public static decimal Ondalik(object? x) => OndalikVeyaNull(x) ?? 0m;

        /// <summary>Ondalık sayı; boş ya da sayı değilse null. Metin hem "1250000.00" hem "1.250.000,00" olabilir.</summary>
        public static decimal? OndalikVeyaNull(object? x)
        {
            switch (x)
            {
                case null or DBNull: return null;
                case decimal m: return m;
                case long l: return l;
                case int i: return i;
                case short s: return s;
                case byte b: return b;
                case sbyte sb: return sb;
                case ushort us: return us;
                case uint ui: return ui;
                case ulong ul: return ul;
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

        /// <summary>"1", "true", "evet", "e", "yes", "on", sıfır dışı sayı, true → true.</summary>
        public static bool Bool(object? x)
        {
            switch (x)
            {
                case null or DBNull: return false;
                case bool b: return b;
                case string s:
                    var t = s.Trim().ToLowerInvariant();
                    if (t is "1" or "true" or "evet" or "e" or "yes" or "y" or "on" or "doğru" or "dogru" or "var") return true;
                    if (t is "" or "0" or "false" or "hayır" or "hayir" or "h" or "no" or "n" or "off" or "yok" or "yanlış" or "yanlis") return false;
                    var d = Tr.SayiCoz(t);
                    return d is not null && d.Value != 0m;
            }
            var o = OndalikVeyaNull(x);
            return o is not null && o.Value != 0m;
        }

        /// <summary>Değer bir sayı mı ("12", "-3,5", "1250000.00", "4.500.000" sayısal sayılır).</summary>
        public static bool SayisalMi(object? x) => x switch
        {
            null or DBNull => false,
            string s => !string.IsNullOrWhiteSpace(s) && Tr.SayiCoz(s) is not null,
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => true,
            _ => false
        };
    }
}
