using System.Globalization;
using System.Numerics;
using System.Text;

namespace CY.Veri
{
    /// <summary>Programın saati.</summary>
    public static class Saat
    {
        /// <summary>Şimdiki an.</summary>
        public static DateTime Simdi => DateTime.Now;

        /// <summary>Bugünün tarihi (saat 00:00).</summary>
        public static DateTime Bugun => Simdi.Date;
    }

    /// <summary>Kullanıcıya gösterilen iş kuralı hatası (kaydı reddeder).</summary>
    public class Hata : Exception
    {
        public Hata(string mesaj) : base(mesaj) { }
    }

    /// <summary>Alan doğrulama hatası: alan → mesaj.</summary>
    public class DogrulamaHatasi : Hata
    {
        public IReadOnlyDictionary<string, string> Hatalar { get; }

        public DogrulamaHatasi(Dictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
    }

    /// <summary>
    /// Kaydetme seçenekleri. Sessiz: kullanıcıya kayıt bildirimi gösterilmez.
    /// Denetim = false: işlem kaydı (sistem_kayit) yazılmaz.
    /// </summary>
    public class KaydetSecenek
    {
        public bool Sessiz { get; set; }
        public bool Denetim { get; set; } = true;

        public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
        public static KaydetSecenek DenetimsizSecenek => new() { Sessiz = true, Denetim = false };
    }

    /// <summary>Örnek veri üreteçleri. Sabit tohumlu tek rastgele kaynak: demo her seferinde aynı çıkar.</summary>
    public static class Demo
    {
        const int Tohum = 20260514;
        static readonly Random _rnd = new(Tohum);

        /// <summary>min (dahil) ile max (hariç) arasında sayı.</summary>
        public static long Sayi(long min, long max) => _rnd.NextInt64(min, max);

        static int Rakam() => (int)Sayi(0, 10);

        /// <summary>Geçerli denetim haneli 11 haneli T.C. kimlik numarası.</summary>
        public static string Tckn()
        {
            var d = new int[11];
            d[0] = (int)Sayi(1, 10);
            for (int i = 1; i < 9; i++) d[i] = Rakam();
            int tek = d[0] + d[2] + d[4] + d[6] + d[8];
            int cift = d[1] + d[3] + d[5] + d[7];
            d[9] = ((tek * 7 - cift) % 10 + 10) % 10;
            d[10] = (tek + cift + d[9]) % 10;
            return string.Concat(d.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Geçerli denetim haneli 10 haneli vergi kimlik numarası.</summary>
        public static string Vkn()
        {
            var d = new int[9];
            d[0] = (int)Sayi(1, 10);
            for (int i = 1; i < 9; i++) d[i] = Rakam();
            return string.Concat(d.Select(x => x.ToString(CultureInfo.InvariantCulture))) + VknDenetim(d).ToString(CultureInfo.InvariantCulture);
        }

        static int VknDenetim(int[] d)
        {
            int toplam = 0;
            for (int i = 0; i < 9; i++)
            {
                int t = (d[i] + 9 - i) % 10;
                if (t == 0) continue;
                int u = t * (int)BigInteger.ModPow(2, 9 - i, 9) % 9;
                if (u == 0) u = 9;
                toplam += u;
            }
            return (10 - toplam % 10) % 10;
        }

        /// <summary>Geçerli mod-97 denetimli 26 karakterlik TR IBAN.</summary>
        public static string Iban()
        {
            var sb = new StringBuilder();
            // 5-digit bank code, 1 reserve digit (0), 16-digit account number.
            var bankalar = new[] { "00010", "00012", "00015", "00046", "00062", "00064", "00067", "00111", "00032", "00134" };
            sb.Append(bankalar[Sayi(0, bankalar.Length)]).Append('0');
            for (int i = 0; i < 16; i++) sb.Append(Rakam());
            var bban = sb.ToString();
            // "TR" → 29 27, check digits 00 moved to the end.
            var sayi = BigInteger.Parse(bban + "2927" + "00", CultureInfo.InvariantCulture);
            int kontrol = 98 - (int)(sayi % 97);
            return "TR" + kontrol.ToString("00", CultureInfo.InvariantCulture) + bban;
        }

        static readonly string[] AlanAdlari = { "ornek.com.tr", "demo.local", "posta.ornek.tr" };

        /// <summary>Adın ASCII küçük harfli biçiminden örnek e-posta ("Ayşe Yılmaz" → ayse.yilmaz@ornek.com.tr).</summary>
        public static string Eposta(string? ad)
        {
            var sb = new StringBuilder();
            foreach (var c in Tr.TrKucuk(ad).Trim())
            {
                var a = c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => c };
                if (char.IsAsciiLetterOrDigit(a)) sb.Append(a);
                else if ((char.IsWhiteSpace(a) || a is '.' or '-' or '_') && sb.Length > 0 && sb[^1] != '.') sb.Append('.');
            }
            return sb.ToString().Trim('.') + "@" + AlanAdlari[Sayi(0, AlanAdlari.Length)];
        }

        static readonly string[] Ilceler = { "Nilüfer", "Osmangazi", "Yıldırım", "Mudanya", "Gemlik", "İnegöl" };

        static readonly string[] Mahalleler =
            { "Cumhuriyet", "Atatürk", "Fatih", "Yeni", "Hürriyet", "İstiklal", "Bahçelievler", "Gazi", "Zafer", "Çamlık" };

        static readonly string[] Sokaklar =
            { "Lale", "Menekşe", "Papatya", "Çınar", "Ihlamur", "Zambak", "Defne", "Gül", "Akasya", "Manolya", "Karanfil", "Leylak" };

        /// <summary>Bursa'da (demonun ili) örnek açık adres ("Fatih Mah. Lale Sok. No: 12 D: 4, Nilüfer/Bursa").</summary>
        public static string Adres(string il)
        {
            var mahalle = Mahalleler[Sayi(0, Mahalleler.Length)];
            var sokak = Sokaklar[Sayi(0, Sokaklar.Length)];
            var cadde = Sayi(0, 3) == 0;
            var ilce = Ilceler[Sayi(0, Ilceler.Length)];
            return mahalle + " Mah. " + sokak + (cadde ? " Cad." : " Sok.") + " No: " + Sayi(1, 120).ToString(CultureInfo.InvariantCulture)
                + " D: " + Sayi(1, 25).ToString(CultureInfo.InvariantCulture) + ", " + ilce + "/" + il;
        }
    }
}
