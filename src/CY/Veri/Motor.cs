using System.Globalization;

namespace CY.Veri;

/// <summary>Formula engine: + - * / and parentheses over field names and numbers.</summary>
public sealed class Motor
{
    /// <summary>Computes the entity's formula fields into the record in place, in dependency order.
    /// An empty operand counts as 0; money results are rounded to 2 places.</summary>
    public void FormulHesapla(VarlikTanimi varlik, Kayit kayit)
    {
        var formuller = varlik.AlanListesi.Where(a => !string.IsNullOrWhiteSpace(a.Formul)).ToList();
        if (formuller.Count == 0) return;
        var agaclar = formuller.ToDictionary(a => a.Ad, a => Coz(a.Formul!));
        var bitti = new HashSet<string>();
        var yolda = new HashSet<string>();

        void Hesapla(Alan a)
        {
            if (bitti.Contains(a.Ad)) return;
            if (!yolda.Add(a.Ad)) throw new Hata($"Formül döngüsü: {varlik.Ad}.{a.Ad}");
            var agac = agaclar[a.Ad];
            foreach (var ad in agac.Adlar())
                if (agaclar.ContainsKey(ad)) Hesapla(varlik.Alanlar[ad]);
            var sonuc = agac.Hesapla(ad => kayit.Ondalik(ad));
            kayit[a.Ad] = a.Tip switch
            {
                "tam" => (object)(long)Math.Round(sonuc, MidpointRounding.AwayFromZero),
                "para" => Math.Round(sonuc, 2, MidpointRounding.AwayFromZero),
                _ => sonuc,
            };
            yolda.Remove(a.Ad);
            bitti.Add(a.Ad);
        }

        foreach (var a in formuller) Hesapla(a);
    }

    private static readonly Dictionary<string, Dugum> Onbellek = new();

    /// <summary>Parses a formula (cached).</summary>
    public static Dugum Coz(string formul)
    {
        lock (Onbellek)
        {
            if (Onbellek.TryGetValue(formul, out var d)) return d;
            var c = new Cozucu(formul);
            d = c.Ifade();
            c.BosluklariAtla();
            if (!c.Bitti) throw new Hata($"Formül çözülemedi: {formul}");
            return Onbellek[formul] = d;
        }
    }

    public abstract class Dugum
    {
        public abstract decimal Hesapla(Func<string, decimal> deger);
        public abstract IEnumerable<string> Adlar();
    }

    private sealed class Sayi(decimal d) : Dugum
    {
        public override decimal Hesapla(Func<string, decimal> deger) => d;
        public override IEnumerable<string> Adlar() => Array.Empty<string>();
    }

    private sealed class AlanD(string ad) : Dugum
    {
        public override decimal Hesapla(Func<string, decimal> deger) => deger(ad);
        public override IEnumerable<string> Adlar() => new[] { ad };
    }

    private sealed class Eksi(Dugum ic) : Dugum
    {
        public override decimal Hesapla(Func<string, decimal> deger) => -ic.Hesapla(deger);
        public override IEnumerable<string> Adlar() => ic.Adlar();
    }

    private sealed class Ikili(char op, Dugum sol, Dugum sag) : Dugum
    {
        public override decimal Hesapla(Func<string, decimal> deger)
        {
            var a = sol.Hesapla(deger);
            var b = sag.Hesapla(deger);
            return op switch
            {
                '+' => a + b,
                '-' => a - b,
                '*' => a * b,
                _ => b == 0 ? 0 : a / b, // division by zero counts as 0
            };
        }
        public override IEnumerable<string> Adlar() => sol.Adlar().Concat(sag.Adlar());
    }

    private sealed class Cozucu(string m)
    {
        private int _i;
        public bool Bitti => _i >= m.Length;

        public void BosluklariAtla() { while (_i < m.Length && char.IsWhiteSpace(m[_i])) _i++; }

        private bool Al(char c)
        {
            BosluklariAtla();
            if (_i < m.Length && (m[_i] == c || (c == '-' && m[_i] == '−'))) { _i++; return true; }
            return false;
        }

        public Dugum Ifade()
        {
            var d = Terim();
            while (true)
            {
                if (Al('+')) d = new Ikili('+', d, Terim());
                else if (Al('-')) d = new Ikili('-', d, Terim());
                else return d;
            }
        }

        private Dugum Terim()
        {
            var d = Carpan();
            while (true)
            {
                if (Al('*')) d = new Ikili('*', d, Carpan());
                else if (Al('/')) d = new Ikili('/', d, Carpan());
                else return d;
            }
        }

        private Dugum Carpan()
        {
            if (Al('-')) return new Eksi(Carpan());
            if (Al('+')) return Carpan();
            if (Al('('))
            {
                var d = Ifade();
                if (!Al(')')) throw new Hata($"Formülde ')' eksik: {m}");
                return d;
            }
            BosluklariAtla();
            int bas = _i;
            if (_i < m.Length && (char.IsDigit(m[_i]) || m[_i] == '.'))
            {
                while (_i < m.Length && (char.IsDigit(m[_i]) || m[_i] == '.')) _i++;
                return new Sayi(decimal.Parse(m[bas.._i], NumberStyles.Number, CultureInfo.InvariantCulture));
            }
            while (_i < m.Length && (char.IsLetterOrDigit(m[_i]) || m[_i] == '_')) _i++;
            if (_i == bas) throw new Hata($"Formül çözülemedi: {m}");
            return new AlanD(m[bas.._i]);
        }
    }
}
