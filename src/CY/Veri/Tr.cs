/*
 * Converts between the text forms the program stores ("yyyy-MM-dd" dates, invariant-culture
 * numbers) and Turkish display text, and reads loosely typed user input back into dates and
 * numbers. Every date helper first goes through TarihAl, and the number formatters go through
 * Cevir.OndalikVeyaNull, then round and format with Kultur. SayiCoz works out whether dots and
 * commas are Turkish thousands marks or decimal points. Yaziyla spells an amount out through
 * SayiYaziyla and UcBasamak. The only shared state is read-only tables and the culture, which is
 * built once during static initialisation.
 */
using System.Globalization;
using System.Text;

namespace CY.Veri
{
    /// <summary>
    /// Türkçe biçim ve tarih yardımcıları. Tarihler metin olarak taşınır: "yyyy-MM-dd",
    /// zaman damgaları "yyyy-MM-dd HH:mm:ss". Saat, <see cref="Saat"/> üzerinden okunur.
    /// </summary>
    public static class Tr
    {
        /// <summary>
        /// Used for the fixed storage formats, so the output does not depend on the current thread
        /// culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Türkçe kültür (binlik ".", ondalık ",").</summary>
        public static readonly CultureInfo Kultur = TurkceKultur();

        static CultureInfo TurkceKultur()
        {
            CultureInfo k;
            // GetCultureInfo returns a read-only culture, so it is cloned before its separators
            // are changed. If "tr-TR" is unavailable, a clone of the invariant culture is used
            // instead.
            try { k = (CultureInfo)CultureInfo.GetCultureInfo("tr-TR").Clone(); }
            catch (CultureNotFoundException) { k = (CultureInfo)CultureInfo.InvariantCulture.Clone(); }
            // Invariant-globalization mode gives no Turkish data, so the separators are fixed here.
            var n = k.NumberFormat;
            n.NumberDecimalSeparator = ","; n.NumberGroupSeparator = ".";
            n.CurrencyDecimalSeparator = ","; n.CurrencyGroupSeparator = ".";
            n.PercentDecimalSeparator = ","; n.PercentGroupSeparator = ".";
            n.NegativeSign = "-";
            // Made read-only so callers cannot change this shared static culture.
            return CultureInfo.ReadOnly(k);
        }

        /// <summary>
        /// Indexed by month − 1.
        /// </summary>
        static readonly string[] Aylar =
            { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

        /// <summary>
        /// Indexed by DayOfWeek, which counts from Sunday, so "Pazar" must stay at index 0.
        /// </summary>
        static readonly string[] Gunler =
            { "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi" };

        // ---------------------------------------------------------------- tarih

        /// <summary>Bugün, "yyyy-MM-dd".</summary>
        public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

        /// <summary>Şimdi, "yyyy-MM-dd HH:mm:ss".</summary>
        public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

        /// <summary>Ayın ilk günü ("yyyy-MM-dd"); tarih verilmezse bu ay.</summary>
        public static string AyBasi(object? tarih = null)
        {
            // Null or unparseable input falls back to today. A date on day 17 gives the same year
            // and month with day 01.
            var t = TarihAl(tarih) ?? Saat.Bugun;
            return new DateTime(t.Year, t.Month, 1).ToString("yyyy-MM-dd", Inv);
        }

        /// <summary>Ay adı (1 = Ocak ... 12 = Aralık).</summary>
        public static string AyAdi(int ay) => ay >= 1 && ay <= 12 ? Aylar[ay - 1] : "";

        /// <summary>
        /// Machine forms come first, then Turkish dotted forms and compact forms. "yyyy-MM" parses
        /// to the first day of that month, and the K patterns accept a UTC offset.
        /// </summary>
        static readonly string[] Kaliplar =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm",
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK",
            "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yyyy HH:mm", "d.M.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss",
            "dd/MM/yyyy", "d/M/yyyy", "yyyy/MM/dd", "yyyy.MM.dd", "yyyy-MM", "yyyyMMdd"
        };

        /// <summary>
        /// Metin ("yyyy-MM-dd", "yyyy-MM-dd HH:mm[:ss]", "dd.MM.yyyy", ya da Türkçe yazılmış bir tarih) ya da DateTime
        /// değerini tarihe çevirir; olmazsa null.
        /// </summary>
        public static DateTime? TarihAl(object? tarih)
        {
            switch (tarih)
            {
                // DBNull is handled like null so that database values can be passed straight in.
                case null or DBNull: return null;
                case DateTime t: return t;
            }
            var s = Cevir.Metin(tarih).Trim();
            if (s.Length == 0) return null;
            // Exact patterns are tried first with invariant rules. Only if none matches is the
            // text parsed with Kultur, which may read written-out Turkish dates.
            if (DateTime.TryParseExact(s, Kaliplar, Inv, DateTimeStyles.AllowWhiteSpaces, out var sonuc)
                || DateTime.TryParse(s, Kultur, DateTimeStyles.AllowWhiteSpaces, out sonuc)) return sonuc;
            return null;
        }

        /// <summary>
        /// Decides whether output keeps the time. A DateTime counts as timed when its time is not
        /// midnight. A string counts when its trimmed length is over 10, the length of
        /// "yyyy-MM-dd". Any other type counts as date-only.
        /// </summary>
        static bool SaatliMi(object? tarih)
        {
            if (tarih is DateTime t) return t.TimeOfDay != TimeSpan.Zero;
            var s = tarih as string;
            return s is not null && s.Trim().Length > 10;
        }

        /// <summary>
        /// Tarihe gün ya da ay (birim "month") ekler. Saatli girdi ("yyyy-MM-dd HH:mm:ss") saatli döner,
        /// diğerleri "yyyy-MM-dd". Boş girdi bugünden sayılır.
        /// </summary>
        public static string TarihEkle(object? tarih, int miktar, string birim = "day")
        {
            // Empty input counts from today. Non-empty text that cannot be parsed throws Hata, so
            // bad input is reported rather than silently replaced.
            var t = TarihAl(tarih) ?? (Cevir.NullVeyaBos(tarih) ? Saat.Bugun : throw new Hata("Geçersiz tarih: " + Cevir.Metin(tarih)));
            // Any unit other than "month" adds days. AddMonths clamps to the month's end, so the
            // 31st plus one month in a 30-day month gives the 30th.
            t = birim == "month" ? t.AddMonths(miktar) : t.AddDays(miktar);
            // The output form follows the original input, not the result, so a timed string stays
            // timed even at midnight.
            return SaatliMi(tarih) ? t.ToString("yyyy-MM-dd HH:mm:ss", Inv) : t.ToString("yyyy-MM-dd", Inv);
        }

        /// <summary>a'dan b'ye gün sayısı (b − a, yalnız tarih kısımları); biri boş/geçersizse 0.</summary>
        public static int GunFarki(object? a, object? b)
        {
            var x = TarihAl(a); var y = TarihAl(b);
            if (x is null || y is null) return 0;
            // Only the date parts are compared, so 23:00 on one day and 01:00 the next day give 1.
            // The result is negative when b is earlier than a.
            return (int)(y.Value.Date - x.Value.Date).TotalDays;
        }

        /// <summary>"dd.MM.yyyy"; boş → "", çözülemeyen metin olduğu gibi.</summary>
        public static string TarihBicim(object? tarih)
        {
            if (Cevir.NullVeyaBos(tarih)) return "";
            var t = TarihAl(tarih);
            // Unparseable text is returned unchanged so the bad value stays visible.
            return t is null ? Cevir.Metin(tarih) : t.Value.ToString("dd.MM.yyyy", Inv);
        }

        /// <summary>"dd.MM.yyyy HH:mm"; saatsiz tarih yalnız "dd.MM.yyyy" olarak yazılır.</summary>
        public static string TarihSaatBicim(object? tarih)
        {
            if (Cevir.NullVeyaBos(tarih)) return "";
            var t = TarihAl(tarih);
            if (t is null) return Cevir.Metin(tarih);
            // SaatliMi looks at the original input, so a string ending "00:00:00" still shows its
            // time.
            return SaatliMi(tarih) ? t.Value.ToString("dd.MM.yyyy HH:mm", Inv) : t.Value.ToString("dd.MM.yyyy", Inv);
        }

        /// <summary>"14 Aralık 2026"; gunAdi true ise "14 Aralık 2026 Pazartesi".</summary>
        public static string TarihUzun(object? tarih, bool gunAdi = false)
        {
            if (Cevir.NullVeyaBos(tarih)) return "";
            var t = TarihAl(tarih);
            if (t is null) return Cevir.Metin(tarih);
            // The day is written without a leading zero.
            var s = t.Value.Day.ToString(Inv) + " " + Aylar[t.Value.Month - 1] + " " + t.Value.Year.ToString(Inv);
            return gunAdi ? s + " " + Gunler[(int)t.Value.DayOfWeek] : s;
        }

        // ---------------------------------------------------------------- sayı

        /// <summary>
        /// Para: "1.250.000 ₺", kuruşlu tutarda "1.250,50 ₺" (Türkçe ayraçlar); birim verilirse o birim yazılır. Boş değer → "".
        /// </summary>
        public static string ParaBicim(object? tutar, string birim = "₺")
        {
            // A null result (empty or non-numeric input) gives "".
            var d = Cevir.OndalikVeyaNull(tutar);
            if (d is null) return "";
            var r = Math.Round(d.Value, 2, MidpointRounding.AwayFromZero);
            // Whole amounts drop the decimals: 1250000 gives "1.250.000", while 1250.5 rounds to
            // 1250.50 and gives "1.250,50".
            var s = r.ToString(r == decimal.Truncate(r) ? "#,##0" : "#,##0.00", Kultur);
            // A small negative amount that rounds to zero would otherwise show as "-0".
            if (s == "-0") s = "0";
            return s + " " + birim;
        }

        /// <summary>Kısa sayı: en çok basamak kadar ondalık, sondaki sıfırlar atılır ("1.250,5"). Boş → "".</summary>
        public static string SayiKisa(object? sayi, int basamak = 2)
        {
            var d = Cevir.OndalikVeyaNull(sayi);
            if (d is null) return "";
            var r = Math.Round(d.Value, basamak, MidpointRounding.AwayFromZero);
            // With Kultur the "." in the pattern prints as ",". A value with no fractional digits
            // would leave a dangling comma, which TrimEnd removes. For example, 1250.50 gives
            // "1.250,5".
            var s = r.ToString("#,##0." + new string('#', basamak), Kultur).TrimEnd(',');
            return s == "-0" ? "0" : s;
        }

        /// <summary>Sabit basamaklı sayı ("1.250,50" basamak 2; "12.345" basamak 0). Boş → "".</summary>
        public static string SayiBicim(object? sayi, int basamak)
        {
            var d = Cevir.OndalikVeyaNull(sayi);
            if (d is null) return "";
            var r = Math.Round(d.Value, basamak, MidpointRounding.AwayFromZero);
            var s = r.ToString(basamak == 0 ? "#,##0" : "#,##0." + new string('0', basamak), Kultur);
            // A negative value that rounds to zero can be formatted with a leading minus, for
            // example "-0,00". The minus is dropped in that case.
            return s.StartsWith("-") && r == 0m ? s[1..] : s;
        }

        /// <summary>
        /// Sayı metnini çözer: "4.500.000", "12,5", "1250000.00", "4.500.000,75", "-3";
        /// "₺" ve "%" işaretleri atılır. Çözülemezse null.
        /// </summary>
        public static decimal? SayiCoz(string? metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            // Removes currency and percent signs and ordinary, non-breaking and narrow no-break
            // spaces, which may appear as group separators.
            var s = metin.Trim().Replace("₺", "").Replace("%", "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
            if (s.Length == 0) return null;
            bool eksi = false;
            // Only one leading sign is taken, so "--3" fails the character check below.
            if (s[0] is '-' or '+') { eksi = s[0] == '-'; s = s[1..]; }
            if (s.Length == 0) return null;
            // Anything other than digits, dots and commas, such as letters or an exponent, gives
            // null.
            foreach (var c in s) if (!(char.IsAsciiDigit(c) || c == '.' || c == ',')) return null;

            int nokta = s.Count(c => c == '.'), virgul = s.Count(c => c == ',');
            string tam, kesir;
            // More than one comma fits neither convention.
            if (virgul > 1) return null;
            if (nokta > 0 && virgul > 0)
            {
                // "4.500.000,75": dots group thousands, the comma is the decimal mark.
                var i = s.IndexOf(',');
                tam = s[..i]; kesir = s[(i + 1)..];
                // The integer part must be correctly grouped, so "45.00,5" is rejected. After
                // that, "4.500.000,75" becomes tam "4500000" and kesir "75".
                if (!BinlikGecerli(tam)) return null;
                tam = tam.Replace(".", "");
            }
            else if (nokta + virgul == 0) { tam = s; kesir = ""; }
            else
            {
                // A lone comma is always decimal: "12,500" gives 12.5.
                char ayrac = nokta > 0 ? '.' : ',';
                if (nokta > 1)
                {
                    // Several dots: thousands separators ("4.500.000").
                    if (!BinlikGecerli(s)) return null;
                    tam = s.Replace(".", ""); kesir = "";
                }
                else
                {
                    // Traces: "4.500" gives 4500. "0.500" gives 0.5 because it begins with zero.
                    // "1250.000" gives 1250 as a decimal because its integer part has four digits.
                    var i = s.IndexOf(ayrac);
                    var once = s[..i]; var sonra = s[(i + 1)..];
                    // "4.500" is Turkish thousands; "12.5", "0.500" and "1250000.00" are decimals. A comma is always decimal.
                    if (ayrac == '.' && sonra.Length == 3 && once.Length is >= 1 and <= 3 && once[0] != '0')
                    { tam = once + sonra; kesir = ""; }
                    else { tam = once; kesir = sonra; }
                }
            }
            // Input such as ",5" leaves the integer part empty.
            if (tam.Length == 0) tam = "0";
            // The parts are rejoined with an invariant "." and only a decimal point is allowed,
            // because the sign was already removed and is applied on the next line.
            if (!decimal.TryParse(kesir.Length > 0 ? tam + "." + kesir : tam, NumberStyles.AllowDecimalPoint, Inv, out var d)) return null;
            return eksi ? -d : d;
        }

        /// <summary>Noktalar binlik ayırıcı mı ("4.500.000").</summary>
        static bool BinlikGecerli(string s)
        {
            // The first group must have 1–3 digits and every later group exactly 3. "4.500.000"
            // passes; "45.00" fails.
            var parcalar = s.Split('.');
            if (parcalar[0].Length is 0 or > 3) return false;
            for (int i = 1; i < parcalar.Length; i++) if (parcalar[i].Length != 3) return false;
            return true;
        }

        // ---------------------------------------------------------------- metin

        /// <summary>Telefonu "0532 123 45 67" biçiminde yazar; Türk numarası değilse olduğu gibi bırakır.</summary>
        public static string TelefonBicim(string? telefon)
        {
            if (string.IsNullOrWhiteSpace(telefon)) return "";
            var r = new string(telefon.Where(char.IsAsciiDigit).ToArray());
            // Dropping "009" from 14 digits leaves "0" plus ten digits: "00905321234567" becomes
            // "05321234567", shown as "0532 123 45 67".
            if (r.StartsWith("0090") && r.Length == 14) r = r[3..];
            else if (r.StartsWith("90") && r.Length == 12) r = "0" + r[2..];
            else if (r.Length == 10 && r[0] != '0') r = "0" + r;
            if (r.Length == 11 && r[0] == '0')
                return r[..4] + " " + r[4..7] + " " + r[7..9] + " " + r[9..];
            // A seven-digit local number is split 3-2-2.
            if (r.Length == 7) return r[..3] + " " + r[3..5] + " " + r[5..];
            // Anything else returns the trimmed original text, not just its digits.
            return telefon.Trim();
        }

        /// <summary>Metni en çok uzunluk karaktere kısaltır (kısaltılırsa sonu "…").</summary>
        public static string Kisalt(string? metin, int uzunluk)
        {
            if (string.IsNullOrEmpty(metin)) return "";
            var s = metin.Trim();
            if (s.Length <= uzunluk) return s;
            // One character is kept free for the ellipsis: "Merhaba dünya" with uzunluk 8 gives
            // "Merhaba…".
            return s[..(uzunluk - 1)].TrimEnd() + "…";
        }

        /// <summary>Türkçe küçük harf (I → ı, İ → i).</summary>
        public static string TrKucuk(string? metin)
        {
            if (string.IsNullOrEmpty(metin)) return "";
            var sb = new StringBuilder(metin.Length);
            foreach (var c in metin)
                sb.Append(c switch { 'I' => 'ı', 'İ' => 'i', _ => char.ToLowerInvariant(c) });
            return sb.ToString();
        }

        /// <summary>Türkçe büyük harf (i → İ, ı → I).</summary>
        public static string TrBuyuk(string? metin)
        {
            if (string.IsNullOrEmpty(metin)) return "";
            var sb = new StringBuilder(metin.Length);
            foreach (var c in metin)
                sb.Append(c switch { 'i' => 'İ', 'ı' => 'I', _ => char.ToUpperInvariant(c) });
            return sb.ToString();
        }

        // ---------------------------------------------------------------- yazıyla

        static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
        /// <summary>
        /// Indexed by the tens digit; Birler is indexed by the ones digit.
        /// </summary>
        static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
        /// <summary>
        /// Indexed by the thousands-group position counted from the right, so the highest group
        /// this can name is at index 6.
        /// </summary>
        static readonly string[] Buyukler = { "", "bin", "milyon", "milyar", "trilyon", "katrilyon", "kentilyon" };

        /// <summary>
        /// Tutarı Türkçe yazıyla yazar: 1200000.50 → "bir milyon iki yüz bin Türk lirası elli kuruş".
        /// </summary>
        public static string Yaziyla(decimal tutar)
        {
            // The sign is handled separately and the amount is rounded to whole kuruş, so
            // 1200000.50 gives lira 1200000 and kurus 50.
            var t = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
            var lira = decimal.Truncate(t);
            var kurus = (int)((t - lira) * 100m);
            var parcalar = new List<string>();
            // "eksi" is added only when the rounded amount is non-zero, so -0.001 gives "sıfır
            // Türk lirası".
            if (tutar < 0 && t != 0) parcalar.Add("eksi");
            // Lira are written when non-zero or when there is no kuruş, so 0 gives "sıfır Türk
            // lirası" and 0.50 gives only "elli kuruş".
            if (lira > 0 || kurus == 0) parcalar.Add(SayiYaziyla(lira) + " Türk lirası");
            if (kurus > 0) parcalar.Add(SayiYaziyla(kurus) + " kuruş");
            return string.Join(" ", parcalar);
        }

        /// <summary>Negatif olmayan tam sayıyı Türkçe yazıyla yazar (1000 → "bin", 1001 → "bin bir").</summary>
        static string SayiYaziyla(decimal n)
        {
            if (n == 0) return "sıfır";
            var gruplar = new List<int>();
            // Groups are stored least significant first: 1200000 gives [0, 200, 1].
            while (n > 0) { gruplar.Add((int)(n % 1000)); n = decimal.Truncate(n / 1000); }
            var kelimeler = new List<string>();
            for (int i = gruplar.Count - 1; i >= 0; i--)
            {
                int g = gruplar[i];
                // An all-zero group is skipped together with its scale word, so 1000000 gives "bir
                // milyon".
                if (g == 0) continue;
                // Turkish says "bin", not "bir bin", so a thousands group of 1 writes only the
                // scale word. "bir milyon" keeps its "bir".
                if (!(i == 1 && g == 1)) kelimeler.Add(UcBasamak(g));
                if (i > 0) kelimeler.Add(Buyukler[i]);
            }
            return string.Join(" ", kelimeler);
        }

        /// <summary>
        /// Spells 1–999. A hundreds digit of 1 gives "yüz" alone, and 245 gives "iki yüz kırk beş".
        /// </summary>
        static string UcBasamak(int g)
        {
            var p = new List<string>();
            int yuz = g / 100, on = g / 10 % 10, bir = g % 10;
            if (yuz > 0) { if (yuz > 1) p.Add(Birler[yuz]); p.Add("yüz"); }
            if (on > 0) p.Add(Onlar[on]);
            if (bir > 0) p.Add(Birler[bir]);
            return string.Join(" ", p);
        }
    }
}
