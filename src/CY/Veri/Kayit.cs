using System.Collections;

namespace CY.Veri
{
    /// <summary>Bir kayıt: alan adı → değer. Olmayan alan okunursa null döner.</summary>
    public class Kayit : Dictionary<string, object?>
    {
        public Kayit() : base(StringComparer.Ordinal) { }

        /// <summary>Alanın değeri; alan yoksa null.</summary>
        public new object? this[string alan]
        {
            get => TryGetValue(alan, out var d) ? d : null;
            set => base[alan] = value;
        }

        /// <summary>"id" alanı; yoksa 0 (yeni kayıt).</summary>
        public long Id => Cevir.Tam(this["id"]);

        /// <summary>Alanın metni; null/yoksa "".</summary>
        public string Metin(string alan) => Cevir.Metin(this[alan]);

        /// <summary>Alanın metni; null, yok ya da boş metinse null.</summary>
        public string? MetinVeyaNull(string alan) => Cevir.MetinVeyaNull(this[alan]);

        /// <summary>Alanın tam sayı değeri; null/yoksa/sayı değilse 0.</summary>
        public long Tam(string alan) => Cevir.Tam(this[alan]);

        /// <summary>Alanın tam sayı değeri; boş ya da sayı değilse null.</summary>
        public long? TamVeyaNull(string alan) => Cevir.TamVeyaNull(this[alan]);

        /// <summary>Alanın ondalık değeri; null/yoksa/sayı değilse 0.</summary>
        public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

        /// <summary>Kayıt bu alanı taşıyor mu (değeri null olsa da).</summary>
        public bool Var(string alan) => ContainsKey(alan);

        /// <summary>Alanları aynı değerlerle taşıyan yeni kayıt.</summary>
        public Kayit Kopya()
        {
            var k = new Kayit();
            foreach (var (a, d) in this) k[a] = d;
            return k;
        }
    }

    /// <summary>
    /// Liste süzgeci: "alan" (eşitlik) ya da "alan OP" (OP: =, !=, &gt;, &gt;=, &lt;, &lt;=) → değer.
    /// null → IS NULL / IS NOT NULL; dizi/liste (metin dışı) → IN (...). Koşullar VE ile bağlanır.
    /// </summary>
    public class Kosul : Dictionary<string, object?>
    {
        public Kosul() : base(StringComparer.Ordinal) { }

        public new object? this[string anahtar]
        {
            get => TryGetValue(anahtar, out var d) ? d : null;
            set => base[anahtar] = value;
        }

        static readonly string[] Operatorler = { "!=", ">=", "<=", "=", ">", "<" };

        /// <summary>Anahtarı alan adı ve operatöre ayırır ("fiyat >=" → ("fiyat", ">=")).</summary>
        public static (string Alan, string Op) Ayir(string anahtar)
        {
            int bosluk = anahtar.LastIndexOf(' ');
            return bosluk > 0 && Operatorler.Contains(anahtar[(bosluk + 1)..])
                ? (anahtar[..bosluk].Trim(), anahtar[(bosluk + 1)..])
                : (anahtar, "=");
        }

        /// <summary>" WHERE ..." metni (koşul yoksa "") ve ? yer tutucularının değerleri.</summary>
        public static (string Sql, List<object?> Degerler) Sql(Kosul? k)
        {
            var degerler = new List<object?>();
            if (k is null || k.Count == 0) return ("", degerler);
            var parcalar = new List<string>();
            foreach (var (anahtar, deger) in k)
            {
                var (alan, op) = Ayir(anahtar);
                var ad = "`" + alan + "`";
                if (deger is null)
                {
                    parcalar.Add(ad + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
                    continue;
                }
                if (deger is IEnumerable liste && deger is not string)
                {
                    var ogeler = liste.Cast<object?>().ToList();
                    parcalar.Add(ogeler.Count == 0 ? (op == "!=" ? "1 = 1" : "1 = 0")
                        : ad + (op == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                    degerler.AddRange(ogeler);
                    continue;
                }
                parcalar.Add(ad + " " + op + " ?");
                degerler.Add(deger);
            }
            return (" WHERE " + string.Join(" AND ", parcalar), degerler);
        }
    }
}
