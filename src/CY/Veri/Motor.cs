/*
 * Parses each formula field's expression into a small tree and evaluates it over a record.
 * FormulHesapla parses all of the entity's formulas first through Coz. It then walks them
 * depth-first, so a formula that reads another formula field runs after that field. Cozucu is a
 * recursive-descent parser: Ifade handles + and -, Terim handles * and /, and Carpan reads a
 * number or a field name, which gives the usual precedence. Each Dugum node evaluates itself
 * through a field-value lookup and lists the field names it reads.
 */
using System.Globalization;

namespace CY.Veri;

/// <summary>Formula engine: + - * / over field names and numbers.</summary>
public sealed class Motor
{
    /// <summary>Computes the entity's formula fields into the record in place, in dependency order.
    /// An empty operand counts as 0; money results are rounded to 2 places.</summary>
    public void FormulHesapla(VarlikTanimi varlik, Kayit kayit)
    {
        // Every formula is parsed before any field is written, so one bad formula throws Hata and
        // leaves the record untouched.
        var agaclar = varlik.AlanListesi.Where(a => a.Formul is not null).ToDictionary(a => a.Ad, a => Coz(a.Formul!));
        var bitti = new HashSet<string>();

        void Hesapla(string ad)
        {
            // The field is marked done before its dependencies are visited, so a cycle cannot
            // recurse forever. With a = b + 1 and b = a * 2, b is computed from the value a
            // currently holds in the record, and a is computed after it.
            if (!bitti.Add(ad)) return;
            var agac = agaclar[ad];
            // Only names that are themselves formula fields are recursed into; plain fields are
            // read as the record holds them.
            foreach (var ic in agac.Adlar().Where(agaclar.ContainsKey)) Hesapla(ic);
            var sonuc = agac.Hesapla(kayit.Ondalik);
            // With 10 / 3 a money field stores 3.33, and 2.345 becomes 2.35 because midpoints
            // round away from zero. Other types keep the full decimal.
            kayit[ad] = varlik.Alanlar[ad].Tip == "para" ? Math.Round(sonuc, 2, MidpointRounding.AwayFromZero) : sonuc;
        }

        // Key order does not matter, because each field pulls in its dependencies first.
        foreach (var ad in agaclar.Keys) Hesapla(ad);
    }

    private static Dugum Coz(string formul)
    {
        var c = new Cozucu(formul);
        var d = c.Ifade();
        // Ifade stops at the first token it cannot use, so trailing text such as "a b" leaves the
        // parse unfinished and is rejected here.
        if (!c.Bitti) throw new Hata($"Formül çözülemedi: {formul}");
        return d;
    }

    private abstract class Dugum
    {
        public abstract decimal Hesapla(Func<string, decimal> deger);
        public abstract IEnumerable<string> Adlar();
    }

    private sealed class Sayi(decimal d) : Dugum
    {
        public override decimal Hesapla(Func<string, decimal> deger) => d;
        public override IEnumerable<string> Adlar() => Array.Empty<string>();
    }

    private sealed class AlanDugumu(string ad) : Dugum
    {
        public override decimal Hesapla(Func<string, decimal> deger) => deger(ad);
        public override IEnumerable<string> Adlar() => new[] { ad };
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

    private sealed class Cozucu(string formul)
    {
        private int _i;

        /// <summary>
        /// Trailing whitespace is skipped first, so "a + b " counts as fully read.
        /// </summary>
        public bool Bitti { get { BosluklariAtla(); return _i >= formul.Length; } }

        private void BosluklariAtla() { while (_i < formul.Length && char.IsWhiteSpace(formul[_i])) _i++; }

        private bool Al(char c)
        {
            BosluklariAtla();
            if (_i < formul.Length && formul[_i] == c) { _i++; return true; }
            return false;
        }

        public Dugum Ifade()
        {
            var d = Terim();
            while (true)
            {
                // The loop builds a left-leaning tree: "a - b - c" becomes (a - b) - c.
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
                // Terim sits below Ifade, so "a + b * c" groups as a + (b * c).
                if (Al('*')) d = new Ikili('*', d, Carpan());
                else if (Al('/')) d = new Ikili('/', d, Carpan());
                else return d;
            }
        }

        private Dugum Carpan()
        {
            BosluklariAtla();
            int bas = _i;
            // A number starts with a digit and is parsed with the invariant culture, so '.' is the
            // decimal separator on any locale.
            if (_i < formul.Length && char.IsDigit(formul[_i]))
            {
                while (_i < formul.Length && (char.IsDigit(formul[_i]) || formul[_i] == '.')) _i++;
                return new Sayi(decimal.Parse(formul[bas.._i], CultureInfo.InvariantCulture));
            }
            while (_i < formul.Length && (char.IsLetterOrDigit(formul[_i]) || formul[_i] == '_')) _i++;
            // Nothing was read here, for example at the end of "a +", before '(' or before a
            // leading '-'. Parentheses and unary minus are not part of the grammar.
            if (_i == bas) throw new Hata($"Formül çözülemedi: {formul}");
            return new AlanDugumu(formul[bas.._i]);
        }
    }
}
