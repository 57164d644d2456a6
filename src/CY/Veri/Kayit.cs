using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using System.Globalization;
using System.Text;

namespace CY.Veri
{
    /// <summary>Bir kayıt: alan adı → değer. Olmayan alan okunursa null döner.</summary>
    public class Kayit : Dictionary<string, object?>
    {
        public Kayit() : base(StringComparer.Ordinal) { }

        public Kayit(IDictionary<string, object?> kaynak) : base(StringComparer.Ordinal)
        {
            foreach (var (k, v) in kaynak) base[k] = v;
        }

        /// <summary>Alanın değeri; alan yoksa null.</summary>
        public new object? this[string alan]
        {
            get => TryGetValue(alan, out var d) ? d : null;
            set => base[alan] = value;
        }

        /// <summary>"id" alanı; yoksa 0 (yeni kayıt).</summary>
        public long Id
        {
            get => Cevir.Tam(this["id"]);
            set => base["id"] = value;
        }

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

        /// <summary>Bağımsız kopya (diziler ve listeler de kopyalanır).</summary>
        public Kayit Kopya()
        {
            var k = new Kayit();
            foreach (var (a, d) in this) k[a] = KopyaDeger(d);
            return k;
        }

        static object? KopyaDeger(object? d) => d switch
        {
            Kayit alt => alt.Kopya(),
            string or null => d,
            Array dizi => dizi.Clone(),
            List<Kayit> liste => liste.Select(x => x.Kopya()).ToList(),
            List<object?> liste => new List<object?>(liste),
            List<string> liste => new List<string>(liste),
            List<long> liste => new List<long>(liste),
            _ => d
        };

        public override string ToString()
            => "{" + string.Join(", ", this.Select(kv => kv.Key + "=" + Cevir.Metin(kv.Value))) + "}";
    }

    /// <summary>
    /// Liste süzgeci: "alan" (eşitlik) ya da "alan OP" (OP: =, !=, &gt;, &gt;=, &lt;, &lt;=) → değer.
    /// null → IS NULL / IS NOT NULL; dizi/liste (metin dışı) → IN (...). Koşullar VE ile bağlanır.
    /// </summary>
    public class Kosul : Dictionary<string, object?>
    {
        public Kosul() : base(StringComparer.Ordinal) { }

        public Kosul(IDictionary<string, object?> kaynak) : base(StringComparer.Ordinal)
        {
            foreach (var (k, v) in kaynak) base[k] = v;
        }

        public new object? this[string anahtar]
        {
            get => TryGetValue(anahtar, out var d) ? d : null;
            set => base[anahtar] = value;
        }

        static readonly string[] Operatorler = { "!=", "<>", ">=", "<=", "=", ">", "<" };

        /// <summary>Anahtarı alan adı ve operatöre ayırır ("fiyat >=" → ("fiyat", ">=")).</summary>
        public static (string Alan, string Op) Ayir(string anahtar)
        {
            var a = anahtar.Trim();
            int bosluk = a.LastIndexOf(' ');
            if (bosluk > 0)
            {
                var op = a[(bosluk + 1)..];
                if (Operatorler.Contains(op)) return (a[..bosluk].Trim(), op == "<>" ? "!=" : op);
            }
            foreach (var op in Operatorler)
                if (a.Length > op.Length && a.EndsWith(op, StringComparison.Ordinal))
                {
                    var alan = a[..^op.Length].Trim();
                    if (alan.Length > 0 && !Operatorler.Any(o => alan.EndsWith(o[0]))) return (alan, op == "<>" ? "!=" : op);
                }
            return (a, "=");
        }

        /// <summary>Alan adını ters tırnakla yazar ("p.fiyat" → `p`.`fiyat`).</summary>
        public static string Ad(string alan)
        {
            if (alan.StartsWith('`')) return alan;
            return string.Join(".", alan.Split('.').Select(p => "`" + p.Replace("`", "``") + "`"));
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
                var ad = Ad(alan);
                if (deger is null || deger is DBNull)
                {
                    parcalar.Add(ad + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
                    continue;
                }
                if (deger is IEnumerable liste && deger is not string && deger is not byte[])
                {
                    var ogeler = liste.Cast<object?>().ToList();
                    if (ogeler.Count == 0)
                    {
                        parcalar.Add(op == "!=" ? "1 = 1" : "1 = 0");
                        continue;
                    }
                    var sb = new StringBuilder(ad).Append(op == "!=" ? " NOT IN (" : " IN (");
                    for (int i = 0; i < ogeler.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append('?');
                        degerler.Add(ogeler[i]);
                    }
                    parcalar.Add(sb.Append(')').ToString());
                    continue;
                }
                parcalar.Add(ad + " " + op + " ?");
                degerler.Add(deger);
            }
            return (" WHERE " + string.Join(" AND ", parcalar), degerler);
        }
    }
}
