/*
 * Lays the builder's blocks out on A4 pages and returns the saved PDF bytes. The Cizim constructor
 * and UstKisim/Bloklar turn every block into Birim units, each with a fixed height, a space above
 * it and a draw callback; measuring uses a measure context, so no page exists yet. Calistir then
 * places the units in order on pages and draws each page through the stored callbacks, followed by
 * its footer. Fonts and text widths are cached per Cizim. Images stay open until Dispose.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CY.Belge;

/// <summary>
/// Lays the blocks of a <see cref="BelgeYazici"/> out on A4 pages with PDFsharp. Two passes: the blocks
/// are turned into units of fixed height (a paragraph line, a table row, a box title...), the units are
/// placed on pages (a table repeats its header on a new page), then each page is drawn with its footer.
/// A box gets its frame when it ends on the page where it starts.
/// </summary>
internal static class PdfCizici
{
    /// <summary>
    /// The font resolver must be installed before the first XFont is created. Disposing the Cizim
    /// after Calistir releases the measure context and the loaded images.
    /// </summary>
    public static byte[] Olustur(BelgeYazici belge)
    {
        BelgeYazitipi.Kur();
        using var c = new Cizim(belge);
        return c.Calistir();
    }

    // ---- units and placement ------------------------------------------------------------------

    private sealed class Birim
    {
        /// <summary>
        /// Height in points that the unit takes; placement adds it to the running y.
        /// </summary>
        public double H;
        /// <summary>
        /// Space above the unit. It is dropped when the unit is the first one on a page.
        /// </summary>
        public double Once;
        /// <summary>
        /// Draws the unit from the page graphics and its top y. A null callback still takes up its
        /// height.
        /// </summary>
        public Action<XGraphics, double>? Ciz;
        /// <summary>
        /// Header unit that is placed again above this unit when the unit opens a new page. Only
        /// table rows set it.
        /// </summary>
        public Birim? Baslik;
    }

    /// <summary>
    /// A unit placed on a page at its top y. A page is a list of these in drawing order.
    /// </summary>
    private sealed record Yer(Birim B, double Y);

    // ---- text ---------------------------------------------------------------------------------

    private sealed class Parca
    {
        public string Metin = "";
        public bool Kalin;
        public double G;
    }

    private sealed class Kelime
    {
        /// <summary>
        /// A word may mix weights, as in "a**b**c", so it holds several parts. G is their summed
        /// width. Bosluk is the space drawn before the word, 0 for the first word of a paragraph.
        /// </summary>
        public readonly List<Parca> Parcalar = new();
        public double G;
        public double Bosluk;
    }

    private sealed class Satir
    {
        /// <summary>
        /// G includes the spaces between words. Son marks a paragraph's last line, which justified
        /// text leaves unstretched.
        /// </summary>
        public readonly List<Kelime> Kelimeler = new();
        public double G;
        public bool Son;
    }

    private sealed class Metin
    {
        public List<Satir> Satirlar = new();
        public double Boyut;
        public double SatirH;
        /// <summary>
        /// All lines share one height. Text from Sar always has at least one line, so even empty
        /// text is one line tall.
        /// </summary>
        public double H => Satirlar.Count * SatirH;
        public double EnGenis => Satirlar.Count == 0 ? 0 : Satirlar.Max(s => s.G);
    }

    private sealed class Cizim : IDisposable
    {
        // A4 in points and the margins.
        private const double SayfaG = 595.28, SayfaH = 841.89;
        private const double Sol = 48, Sag = 48, Ust = 40, Alt = 54;
        /// <summary>
        /// 595.28 − 96 = 499.28 pt, the width that every top-level block gets.
        /// </summary>
        private const double IcG = SayfaG - Sol - Sag;
        /// <summary>
        /// Base font size for paragraphs, long text, definition values and totals.
        /// </summary>
        private const double Taban = 9.3;

        private static readonly XColor Koyu = XColor.FromArgb(31, 41, 51);
        private static readonly XColor Gri = XColor.FromArgb(100, 108, 120);
        private static readonly XColor Vurgu = XColor.FromArgb(28, 61, 100);
        private static readonly XColor Cizgi = XColor.FromArgb(205, 211, 218);
        private static readonly XColor Zemin = XColor.FromArgb(240, 243, 246);

        private readonly BelgeYazici belge;
        /// <summary>
        /// Measures text while units are built, before any page exists. Drawing later uses each
        /// page's own graphics.
        /// </summary>
        private readonly XGraphics olcer;
        private readonly Dictionary<(double, bool), XFont> yazilar = new();
        private readonly Dictionary<(string, double, bool), double> genislikler = new();
        /// <summary>
        /// Images loaded during building stay open here until Dispose, because their draw callbacks
        /// run only when the pages are drawn.
        /// </summary>
        private readonly List<XImage> gorseller = new();

        public Cizim(BelgeYazici belge)
        {
            this.belge = belge;
            olcer = XGraphics.CreateMeasureContext(new XSize(SayfaG, SayfaH), XGraphicsUnit.Point, XPageDirection.Downwards);
        }

        public void Dispose()
        {
            foreach (var g in gorseller) g.Dispose();
            olcer.Dispose();
        }

        private XFont Yazi(double boyut, bool kalin)
        {
            if (!yazilar.TryGetValue((boyut, kalin), out var f))
            {
                f = new XFont(BelgeYazitipi.Aile, boyut, kalin ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                    new XPdfFontOptions(PdfFontEncoding.Unicode));
                yazilar[(boyut, kalin)] = f;
            }
            return f;
        }

        private double Olc(string s, double boyut, bool kalin)
        {
            // Empty strings give 0 without a measuring call.
            if (s.Length == 0) return 0;
            if (!genislikler.TryGetValue((s, boyut, kalin), out var g))
            {
                // The width is cached per text, size and weight, since table layout measures each
                // cell several times.
                g = olcer.MeasureString(s, Yazi(boyut, kalin)).Width;
                genislikler[(s, boyut, kalin)] = g;
            }
            return g;
        }

        /// <summary>
        /// Size × 1.32, rounded to hundredths: 9.3 gives 12.28.
        /// </summary>
        private static double SatirYuksekligi(double boyut) => Math.Round(boyut * 1.32, 2);

        /// <summary>Wraps markup text (plain text when <paramref name="duz"/>) to a width. Every line break
        /// of the text starts a new line.</summary>
        private Metin Sar(string? isaretli, double boyut, bool kalin, double genislik, bool duz = false)
        {
            var m = new Metin { Boyut = boyut, SatirH = SatirYuksekligi(boyut) };
            // The 10-point floor keeps zero or negative widths from narrow columns out of the
            // wrapping.
            genislik = Math.Max(genislik, 10);
            // Plain text is escaped first, so its * and \ print as they are.
            var parcalar = BelgeBicim.Parcala(duz ? BelgeBicim.Kacis(isaretli) : isaretli, kalin);

            var paragraf = new List<Kelime>();
            Kelime? kelime = null;
            double bekleyenBosluk = 0;

            void KelimeBitir()
            {
                if (kelime != null && kelime.Parcalar.Count > 0)
                {
                    // The pending space is attached to the next word. Spaces at the start or end
                    // of a paragraph therefore never take width.
                    kelime.Bosluk = paragraf.Count == 0 ? 0 : bekleyenBosluk;
                    paragraf.Add(kelime);
                    bekleyenBosluk = 0;
                }
                kelime = null;
            }

            void ParagrafBitir()
            {
                KelimeBitir();
                Diz(paragraf, genislik, m.Satirlar);
                paragraf.Clear();
                bekleyenBosluk = 0;
            }

            foreach (var p in parcalar)
            {
                // Each break closes the paragraph. Two breaks in a row make an empty paragraph,
                // which Diz turns into a blank line.
                if (p.SatirSonu)
                {
                    ParagrafBitir();
                    continue;
                }
                int i = 0;
                var metin = p.Metin;
                while (i < metin.Length)
                {
                    if (metin[i] == ' ')
                    {
                        KelimeBitir();
                        // A run of spaces collapses into one space, measured in the weight of the
                        // run where the first space appears.
                        if (bekleyenBosluk == 0) bekleyenBosluk = Olc(" ", boyut, p.Kalin);
                        i++;
                        continue;
                    }
                    // A word ends at a space, not at a run boundary, so a weight change inside a
                    // word adds another part to the same word.
                    int j = metin.IndexOf(' ', i);
                    if (j < 0) j = metin.Length;
                    var s = metin.Substring(i, j - i);
                    kelime ??= new Kelime();
                    var g = Olc(s, boyut, p.Kalin);
                    kelime.Parcalar.Add(new Parca { Metin = s, Kalin = p.Kalin, G = g });
                    kelime.G += g;
                    i = j;
                }
            }
            // The last paragraph is closed even when empty, which is why the result always has at
            // least one line.
            ParagrafBitir();
            return m;
        }

        /// <summary>Greedy line filling of one paragraph; a word wider than the line stays whole on its own line.</summary>
        private static void Diz(List<Kelime> kelimeler, double genislik, List<Satir> satirlar)
        {
            var satir = new Satir();
            foreach (var k in kelimeler)
            {
                // The gap counts only after the first word of a line. With width 100 and a line at
                // 80, a word of 20 after a space of 3 needs 103, so it wraps.
                double ek = (satir.Kelimeler.Count == 0 ? 0 : k.Bosluk) + k.G;
                // The 0.01 tolerance absorbs rounding of summed widths. The count test lets an
                // overwide word stand alone on a line.
                if (satir.Kelimeler.Count > 0 && satir.G + ek > genislik + 0.01)
                {
                    satirlar.Add(satir);
                    satir = new Satir();
                    // When the line wraps, the space before the word is dropped, because the word
                    // starts the new line.
                    ek = k.G;
                }
                satir.Kelimeler.Add(k);
                satir.G += ek;
            }
            // With no words this still adds one empty line with Son set.
            satir.Son = true;
            satirlar.Add(satir);
        }

        private void SatirCiz(XGraphics g, Satir satir, double boyut, double x, double y, double genislik, Hiza hiza, XColor renk)
        {
            var firca = new XSolidBrush(renk);
            double bosluk = 0;
            double basla = x;
            switch (hiza)
            {
                case Hiza.Sag:
                    // The line starts at its right edge minus its own width.
                    basla = x + genislik - satir.G;
                    break;
                case Hiza.IkiYana:
                    if (!satir.Son && satir.Kelimeler.Count > 1)
                    {
                        bosluk = (genislik - satir.G) / (satir.Kelimeler.Count - 1);
                        // Stretch is cancelled when gaps would shrink or exceed 1.5 × size (13.95
                        // at 9.3). A very loose line is then drawn left-aligned.
                        if (bosluk < 0 || bosluk > boyut * 1.5) bosluk = 0;
                    }
                    break;
            }
            double cx = basla;
            // Text drawn from its top: move it down so the glyphs sit in the middle of the line box.
            double ty = y + (SatirYuksekligi(boyut) - boyut * 1.17) / 2;
            for (int i = 0; i < satir.Kelimeler.Count; i++)
            {
                var k = satir.Kelimeler[i];
                if (i > 0) cx += k.Bosluk + bosluk;
                foreach (var p in k.Parcalar)
                {
                    g.DrawString(p.Metin, Yazi(boyut, p.Kalin), firca, cx, ty, XStringFormats.TopLeft);
                    // Parts are drawn back to back by their measured widths, so a mixed-weight
                    // word shows no gap.
                    cx += p.G;
                }
            }
        }

        private void MetinCiz(XGraphics g, Metin m, double x, double y, double genislik, Hiza hiza, XColor renk)
        {
            foreach (var s in m.Satirlar)
            {
                SatirCiz(g, s, m.Boyut, x, y, genislik, hiza, renk);
                y += m.SatirH;
            }
        }

        // ---- blocks to units ----------------------------------------------------------------

        private readonly List<Birim> birimler = new();

        /// <summary>
        /// Units are appended in layout order. The returned unit may be changed later: Kutu grows
        /// and wraps the last one, and Tablo sets Baslik.
        /// </summary>
        private Birim Ekle(double h, double once, Action<XGraphics, double>? ciz)
        {
            var b = new Birim { H = h, Once = once, Ciz = ciz };
            birimler.Add(b);
            return b;
        }

        private void UstKisim()
        {
            // The date is plain text in a right column of at most 35% of the content width,
            // formatted the same in every culture.
            var sag = Sar("Tarih: " + belge.Tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), 8.8, false, IcG * 0.35, true);
            double sagG = sag.EnGenis;
            // The header lines get what the date leaves, minus a 16-point gap.
            double solG = IcG - sagG - 16;
            var satirlar = belge.UstBilgi.Select((u, i) => i == 0
                ? (M: Sar(u, 13, true, solG, true), R: Vurgu)
                : (M: Sar(u, 8.3, false, solG, true), R: Gri)).ToList();
            // The extra 2 points apply only when a second line follows the first, matching the gap
            // in the draw loop below.
            double solH = satirlar.Sum(s => s.M.H) + (satirlar.Count > 1 ? 2 : 0);
            // The rule is drawn at y + h. The unit's extra 1.2 leaves room for the rule's
            // thickness.
            double h = Math.Max(solH, sag.H) + 8;
            Ekle(h + 1.2, 0, (g, y) =>
            {
                double cy = y;
                for (int i = 0; i < satirlar.Count; i++)
                {
                    MetinCiz(g, satirlar[i].M, Sol, cy, solG, Hiza.Sol, satirlar[i].R);
                    cy += satirlar[i].M.H + (i == 0 ? 2 : 0);
                }
                MetinCiz(g, sag, Sol + IcG - sagG, y + 2, sagG, Hiza.Sag, Gri);
                g.DrawLine(new XPen(Vurgu, 1.2), Sol, y + h, Sol + IcG, y + h);
            });

            var bas = Sar(belge.Baslik, 16, true, IcG, true);
            // Without a subtitle the unit is just the title's height; with one, 2 points separate
            // the two.
            var alt = string.IsNullOrEmpty(belge.AltBaslik) ? null : Sar(belge.AltBaslik, 10.3, false, IcG, true);
            double bh = bas.H + (alt != null ? alt.H + 2 : 0);
            Ekle(bh, 12, (g, y) =>
            {
                MetinCiz(g, bas, Sol, y, IcG, Hiza.Sol, Koyu);
                if (alt != null) MetinCiz(g, alt, Sol, y + bas.H + 2, IcG, Hiza.Sol, Gri);
            });
        }

        /// <summary>
        /// x and g are the left edge and width. Box contents arrive narrowed by their padding on
        /// both sides.
        /// </summary>
        private void Bloklar(List<Blok> bloklar, double x, double g)
        {
            foreach (var blok in bloklar)
            {
                switch (blok)
                {
                    case BolumBlok b: Bolum(b, x, g); break;
                    case ParagrafBlok p: Paragraf(p.Metin, Taban, p.Kalin, p.Hiza, Koyu, 5, x, g); break;
                    case UzunMetinBlok u: UzunMetin(u, x, g); break;
                    case NotBlok n: Paragraf(n.Metin, 7.8, false, Hiza.Sol, Gri, 10, x, g); break;
                    case KutuBlok k: Kutu(k, x, g); break;
                    case KutularBlok ks: Kutular(ks, x, g); break;
                    case TanimBlok t: Tanim(t, x, g); break;
                    case ToplamBlok t: Toplam(t, x, g); break;
                    case TabloBlok t: Tablo(t, x, g); break;
                    case GorselBlok gb: Gorsel(gb, x, g); break;
                    case ImzaBlok i: Imzalar(i, x, g); break;
                }
            }
        }

        private void Bolum(BolumBlok b, double x, double g)
        {
            var m = Sar(b.Baslik, 11.3, true, g);
            // The rule sits 2 points under the heading text. The unit is 4 points taller to hold
            // it.
            Ekle(m.H + 4, 14, (gr, y) =>
            {
                MetinCiz(gr, m, x, y, g, Hiza.Sol, Vurgu);
                gr.DrawLine(new XPen(Cizgi, 0.8), x, y + m.H + 2, x + g, y + m.H + 2);
            });
        }

        private void Paragraf(string metin, double boyut, bool kalin, Hiza hiza, XColor renk, double once,
            double x, double g)
        {
            var m = Sar(metin, boyut, kalin, g);
            bool ilk = true;
            foreach (var satir in m.Satirlar)
            {
                // One unit per line lets a paragraph split across pages. Only the first line
                // carries the space above.
                Ekle(m.SatirH, ilk ? once : 0, (gr, y) => SatirCiz(gr, satir, boyut, x, y, g, hiza, renk));
                ilk = false;
            }
        }

        private void UzunMetin(UzunMetinBlok u, double x, double g)
        {
            var bas = Sar(u.Baslik, 10, true, g);
            Ekle(bas.H + 1, 11, (gr, y) => MetinCiz(gr, bas, x, y, g, Hiza.Sol, Vurgu));
            var m = Sar(u.Metin, Taban, false, g);
            bool ilk = true, yeniParagraf = false;
            foreach (var satir in m.Satirlar)
            {
                // The body gets 3 points above its first line and 2.5 above the first line of each
                // later paragraph.
                Ekle(m.SatirH, ilk ? 3 : yeniParagraf ? 2.5 : 0,
                    (gr, y) => SatirCiz(gr, satir, Taban, x, y, g, Hiza.IkiYana, Koyu));
                ilk = false;
                // The line after a paragraph's last line opens a new paragraph.
                yeniParagraf = satir.Son;
            }
        }

        private void Kutu(KutuBlok k, double x, double g)
        {
            const double pad = 7;
            var bas = Sar(k.Baslik, 9.8, true, g - 2 * pad);
            double bantH = bas.H + 8;
            // The title unit notes the page and the top it is drawn at; the box's last unit, which also
            // takes the bottom padding, draws the frame when it is on that same page.
            XGraphics? ustSayfa = null;
            double ustY = 0;
            // The unit is bantH + 3 tall, leaving a 3-point gap under the band before the
            // contents.
            Ekle(bantH + pad - 4, 9, (gr, y) =>
            {
                ustSayfa = gr;
                ustY = y;
                gr.DrawRectangle(new XSolidBrush(Zemin), x, y, g, bantH);
                gr.DrawLine(new XPen(Cizgi, 0.6), x, y + bantH, x + g, y + bantH);
                MetinCiz(gr, bas, x + pad, y + 4, g - 2 * pad, Hiza.Sol, Vurgu);
            });
            // The contents become units of their own, so a box can split across pages. A split box
            // gets no frame.
            Bloklar(k.Icerik, x + pad, g - 2 * pad);
            // For a box with no contents the last unit is the title unit itself, and the wrapped
            // callback frames it right after drawing it.
            var son = birimler[^1];
            // The bottom padding is added to the last unit, so the frame and the next block clear
            // the contents.
            son.H += pad;
            double sonH = son.H;
            var icerik = son.Ciz;
            son.Ciz = (gr, y) =>
            {
                icerik?.Invoke(gr, y);
                // Each page has its own XGraphics, so reference equality shows whether the last
                // unit landed on the title's page. Pages and units are drawn in order, so ustSayfa
                // and ustY are set before this runs.
                if (ReferenceEquals(gr, ustSayfa)) gr.DrawRectangle(new XPen(Cizgi, 0.8), x, ustY, g, y + sonH - ustY);
            };
        }

        private void Kutular(KutularBlok ks, double x, double g)
        {
            const double ara = 10, pad = 7;
            bool ilkSira = true;
            // Each row of up to three boxes is one unit and never splits across pages. A shorter
            // last row makes wider boxes.
            foreach (var sira in ks.Kutular.Chunk(3))
            {
                int n = sira.Length;
                // With g = 499.28 and three boxes: (499.28 − 20) / 3 = 159.76 each.
                double kg = (g - ara * (n - 1)) / n;
                var olculer = sira.Select(k => (
                    Bas: Sar(k.Baslik, 9.3, true, kg - 2 * pad),
                    Satirlar: k.Satirlar.Select(s => Sar(s, 8.9, false, kg - 2 * pad)).ToList())).ToList();
                // All boxes in a row share the tallest band and the tallest contents, so the bands
                // line up and the frames are equal.
                double bantH = olculer.Max(o => o.Bas.H) + 7;
                // Lines of a box are 1.5 points apart, so there is one gap fewer than lines.
                double icH = olculer.Max(o => o.Satirlar.Sum(s => s.H) + Math.Max(0, o.Satirlar.Count - 1) * 1.5);
                double h = bantH + pad - 2 + icH + pad;
                Ekle(h, ilkSira ? 9 : 8, (gr, y) =>
                {
                    for (int i = 0; i < n; i++)
                    {
                        double kx = x + i * (kg + ara);
                        var o = olculer[i];
                        gr.DrawRectangle(new XSolidBrush(Zemin), kx, y, kg, bantH);
                        gr.DrawLine(new XPen(Cizgi, 0.6), kx, y + bantH, kx + kg, y + bantH);
                        MetinCiz(gr, o.Bas, kx + pad, y + 3.5, kg - 2 * pad, Hiza.Sol, Vurgu);
                        double cy = y + bantH + pad - 2;
                        foreach (var s in o.Satirlar)
                        {
                            MetinCiz(gr, s, kx + pad, cy, kg - 2 * pad, Hiza.Sol, Koyu);
                            cy += s.H + 1.5;
                        }
                        // Each frame spans the full row height, whatever the box's own content.
                        gr.DrawRectangle(new XPen(Cizgi, 0.8), kx, y, kg, h);
                    }
                });
                ilkSira = false;
            }
        }

        private void Tanim(TanimBlok t, double x, double g)
        {
            const double padY = 3.2, etiketBoyut = 8.6;
            double enUzunEtiket = t.Satirlar.Max(s => Sar(s.Item1, etiketBoyut, false, 10000).EnGenis);
            // The label column is the widest unwrapped label plus 8, kept within 22%–42% of g
            // (109.84–209.70 at g = 499.28).
            double eg = Math.Clamp(enUzunEtiket + 8, g * 0.22, g * 0.42);
            double dg = g - eg - 6;
            bool ilk = true;
            foreach (var (etiket, deger) in t.Satirlar)
            {
                // Labels wrap 4 points short of their column, which keeps them off the value
                // column.
                var e = Sar(etiket, etiketBoyut, false, eg - 4);
                var d = Sar(deger, Taban, false, dg);
                double h = Math.Max(e.H, d.H) + 2 * padY;
                // Only the first row draws a top rule. Every row draws its bottom rule, so
                // neighbouring rows share one line.
                bool ustCizgi = ilk;
                Ekle(h, ilk ? 6 : 0, (gr, y) =>
                {
                    var kalem = new XPen(Cizgi, 0.5);
                    if (ustCizgi) gr.DrawLine(kalem, x, y, x + g, y);
                    // Label text is a little smaller; put it on the baseline of the first value line.
                    MetinCiz(gr, e, x, y + padY + (Taban - etiketBoyut), eg - 4, Hiza.Sol, Gri);
                    MetinCiz(gr, d, x + eg + 6, y + padY, dg, Hiza.Sol, Koyu);
                    gr.DrawLine(kalem, x, y + h, x + g, y + h);
                });
                ilk = false;
            }
        }

        private void Toplam(ToplamBlok t, double x, double g)
        {
            const double padY = 3.2, padX = 5;
            // The totals use the right 58% of the width, starting at 42%.
            double tx = x + g * 0.42, tg = g * 0.58;
            // Values are measured in bold so the emphasised last row fits. The column is capped at
            // 45% of the block.
            double dg = Math.Min(tg * 0.45, t.Satirlar.Max(s => Sar(s.Item2, Taban, true, 10000).EnGenis) + 2);
            double eg = tg - dg - 2 * padX - 8;
            for (int i = 0; i < t.Satirlar.Count; i++)
            {
                // The last row is emphasised only when there are at least two rows. A single row
                // is drawn like the others.
                bool son = i == t.Satirlar.Count - 1 && t.Satirlar.Count > 1;
                var e = Sar(t.Satirlar[i].Item1, Taban, son, eg);
                var d = Sar(t.Satirlar[i].Item2, Taban, son, dg);
                double h = Math.Max(e.H, d.H) + 2 * padY;
                Ekle(h, i == 0 ? 7 : 0, (gr, y) =>
                {
                    if (son)
                    {
                        gr.DrawRectangle(new XSolidBrush(Zemin), tx, y, tg, h);
                        gr.DrawLine(new XPen(Vurgu, 0.9), tx, y, tx + tg, y);
                    }
                    MetinCiz(gr, e, tx + padX, y + padY, eg, Hiza.Sol, son ? Koyu : Gri);
                    MetinCiz(gr, d, tx + tg - padX - dg, y + padY, dg, Hiza.Sag, Koyu);
                    // Rules separate the plain rows. The emphasised row has its accent line on top
                    // instead.
                    if (!son) gr.DrawLine(new XPen(Cizgi, 0.5), tx, y + h, tx + tg, y + h);
                });
            }
        }

        private void Tablo(TabloBlok t, double x, double g)
        {
            const double padX = 4, padY = 3, boyut = 8.6, basBoyut = 8.4;
            var basliklar = t.Basliklar;
            int n = basliklar.Count;

            // Column widths from the natural (unwrapped) and minimal (longest word) widths.
            var dogal = new double[n];
            // asgari[i] is the widest single word in a column, the narrowest the column can be
            // without breaking words.
            var asgari = new double[n];
            for (int i = 0; i < n; i++)
            {
                var hepsi = new List<(string, double, bool)> { (basliklar[i], basBoyut, true) };
                hepsi.AddRange(t.Satirlar.Select(r => (r[i], boyut, false)));
                foreach (var (m, b, k) in hepsi)
                {
                    // At width 100000 only explicit line breaks wrap. EnGenis is then the widest
                    // line, and each word's G is its unbreakable width.
                    var genis = Sar(m, b, k, 100000);
                    dogal[i] = Math.Max(dogal[i], genis.EnGenis);
                    foreach (var s in genis.Satirlar)
                    {
                        foreach (var w in s.Kelimeler) asgari[i] = Math.Max(asgari[i], w.G);
                    }
                }
                dogal[i] += 2 * padX + 0.5;
                // Padding is 4 points on each side plus 0.5. The minimum is capped at 45% of g so
                // one long word cannot take the table.
                asgari[i] = Math.Min(asgari[i] + 2 * padX + 0.5, g * 0.45);
                dogal[i] = Math.Max(dogal[i], asgari[i]);
            }
            var gen = new double[n];
            // If natural widths fit, spare space follows them: g = 500 with natural widths 100 and
            // 200 gives 166.67 and 333.33.
            if (dogal.Sum() <= g)
            {
                double fazla = g - dogal.Sum(), top = dogal.Sum();
                for (int i = 0; i < n; i++) gen[i] = dogal[i] + fazla * dogal[i] / top;
            }
            else if (asgari.Sum() <= g)
            {
                double kalan = g - asgari.Sum(), fark = dogal.Sum() - asgari.Sum();
                // Each column gets its minimum plus a share of the rest in proportion to how much
                // it wants beyond that, or an equal share when no column wants more.
                for (int i = 0; i < n; i++) gen[i] = asgari[i] + (fark > 0 ? kalan * (dogal[i] - asgari[i]) / fark : kalan / n);
            }
            else
            {
                double top = asgari.Sum();
                // Even the minimums overflow, so they are scaled down to fit exactly. Long words
                // may then run past their cell.
                for (int i = 0; i < n; i++) gen[i] = g * asgari[i] / top;
            }
            var xs = new double[n];
            // Column left offsets are running sums of the widths before them.
            for (int i = 1; i < n; i++) xs[i] = xs[i - 1] + gen[i - 1];
            Hiza SutunHizasi(int i) => t.SagaYasli.Contains(i) ? Hiza.Sag : Hiza.Sol;

            var basM = basliklar.Select((b, i) => Sar(b, basBoyut, true, gen[i] - 2 * padX)).ToList();
            // The header is one point taller, and its text sits half a point lower.
            double basH = basM.Max(m => m.H) + 2 * padY + 1;
            var baslikBirimi = Ekle(basH, 8, (gr, y) =>
            {
                gr.DrawRectangle(new XSolidBrush(Zemin), x, y, g, basH);
                gr.DrawLine(new XPen(Cizgi, 0.8), x, y + basH, x + g, y + basH);
                for (int i = 0; i < n; i++)
                {
                    MetinCiz(gr, basM[i], x + xs[i] + padX, y + padY + 0.5, gen[i] - 2 * padX, SutunHizasi(i), Vurgu);
                }
            });

            // A table without rows gets one grey message row, which has no header link.
            if (t.Satirlar.Count == 0)
            {
                var bos = Sar("Kayıt yok.", boyut, false, g - 2 * padX);
                double h = bos.H + 2 * padY;
                Ekle(h, 0, (gr, y) =>
                {
                    MetinCiz(gr, bos, x + padX, y + padY, g - 2 * padX, Hiza.Sol, Gri);
                    gr.DrawLine(new XPen(Cizgi, 0.5), x, y + h, x + g, y + h);
                });
                return;
            }
            foreach (var r in t.Satirlar)
            {
                // Each row is read at indexes 0 to n − 1 of the headers. The row height is set by
                // its tallest cell.
                var hucreler = Enumerable.Range(0, n).Select(i => Sar(r[i], boyut, false, gen[i] - 2 * padX)).ToList();
                double h = hucreler.Max(m => m.H) + 2 * padY;
                var b = Ekle(h, 0, (gr, y) =>
                {
                    for (int i = 0; i < n; i++)
                    {
                        MetinCiz(gr, hucreler[i], x + xs[i] + padX, y + padY, gen[i] - 2 * padX, SutunHizasi(i), Koyu);
                    }
                    gr.DrawLine(new XPen(Cizgi, 0.5), x, y + h, x + g, y + h);
                });
                // Linking every row to the header lets placement repeat the header on each page
                // the table continues on.
                b.Baslik = baslikBirimi;
            }
        }

        private void Gorsel(GorselBlok gb, double x, double g)
        {
            XImage resim;
            try
            {
                // An unreadable image adds no unit at all, including the space above it.
                resim = XImage.FromFile(gb.Yol);
            }
            catch (Exception)
            {
                // An unreadable image leaves the document without it.
                return;
            }
            gorseller.Add(resim);
            // The image is never wider than its column.
            double w = Math.Min(gb.Genislik, g);
            // The height follows the pixel ratio: 1200×600 pixels drawn at 200 points give 100
            // points.
            double h = w * resim.PixelHeight / resim.PixelWidth;
            Ekle(h, 6, (gr, y) => gr.DrawImage(resim, x, y, w, h));
        }

        private void Imzalar(ImzaBlok ib, double x, double g)
        {
            const double ara = 28, bosluk = 34;
            bool ilk = true;
            foreach (var sira in ib.Imzalar.Chunk(3))
            {
                // At least two columns are used, so a lone signature takes half the width, not all
                // of it.
                int n = Math.Max(sira.Length, 2);
                // With g = 499.28: two columns give 235.64, three give 147.76.
                double sg = (g - ara * (n - 1)) / n;
                var olculer = sira.Select(i => (
                    Rol: Sar(i.Rol, 8.4, true, sg, true),
                    Ad: Sar(i.Ad.Length > 0 ? i.Ad : " ", Taban, false, sg, true),
                    Alt: string.IsNullOrEmpty(i.AltYazi) ? null : Sar(i.AltYazi!, 7.8, false, sg, true))).ToList();
                double rolH = olculer.Max(o => o.Rol.H);
                double adH = olculer.Max(o => o.Ad.H);
                double altH = olculer.Max(o => o.Alt?.H ?? 0);
                // Row heights come from the tallest role, name and caption. 34 points are left
                // blank for signing above the line.
                double h = rolH + bosluk + 3 + adH + altH;
                Ekle(h, ilk ? 22 : 14, (gr, y) =>
                {
                    for (int i = 0; i < olculer.Count; i++)
                    {
                        double cx = x + i * (sg + ara);
                        var o = olculer[i];
                        MetinCiz(gr, o.Rol, cx, y, sg, Hiza.Sol, Gri);
                        double cy = y + rolH + bosluk;
                        gr.DrawLine(new XPen(Gri, 0.6), cx, cy, cx + sg, cy);
                        // The name sits 3 points under the signature line and the caption directly
                        // under the tallest name.
                        MetinCiz(gr, o.Ad, cx, cy + 3, sg, Hiza.Sol, Koyu);
                        if (o.Alt != null) MetinCiz(gr, o.Alt, cx, cy + 3 + adH, sg, Hiza.Sol, Gri);
                    }
                });
                ilk = false;
            }
        }

        // ---- pages ----------------------------------------------------------------------------

        public byte[] Calistir()
        {
            // The title units come first, so they open page one before any block.
            UstKisim();
            Bloklar(belge.Bloklar, Sol, IcG);

            const double ustSinir = Ust, altSinir = SayfaH - Alt;
            // A page starts empty. The first unit on it loses its space above, and y restarts at
            // the top margin.
            var sayfalar = new List<List<Yer>> { new() };
            double y = ustSinir;

            bool SayfaBasi() => sayfalar[^1].Count == 0;
            void YeniSayfa()
            {
                sayfalar.Add(new List<Yer>());
                y = ustSinir;
            }

            foreach (var b in birimler)
            {
                double once = SayfaBasi() ? 0 : b.Once;
                // A unit that does not fit moves to a new page. The page-start test places a unit
                // taller than the free space on the current page when that page is still empty.
                if (y + once + b.H > altSinir + 0.01 && !SayfaBasi())
                {
                    YeniSayfa();
                    once = 0;
                    // The repeated table header goes first on the new page, and the row is placed
                    // below it.
                    if (b.Baslik != null)
                    {
                        sayfalar[^1].Add(new Yer(b.Baslik, y));
                        y += b.Baslik.H;
                    }
                }
                y += once;
                sayfalar[^1].Add(new Yer(b, y));
                y += b.H;
            }

            var doc = new PdfDocument();
            doc.Info.Title = belge.Baslik;
            for (int s = 0; s < sayfalar.Count; s++)
            {
                var sayfa = doc.AddPage();
                sayfa.Width = XUnit.FromPoint(SayfaG);
                sayfa.Height = XUnit.FromPoint(SayfaH);
                // Each page gets its own graphics object, which Kutu's frame check relies on.
                using var gr = XGraphics.FromPdfPage(sayfa);
                foreach (var yer in sayfalar[s])
                {
                    yer.B.Ciz?.Invoke(gr, yer.Y);
                }
                // The footer is drawn after the content because it needs the final page count.
                Altlik(gr, s + 1, sayfalar.Count);
            }
            using var ms = new MemoryStream();
            // The false argument saves without closing the stream, so the bytes can still be read.
            doc.Save(ms, false);
            return ms.ToArray();
        }

        private void Altlik(XGraphics gr, int no, int toplam)
        {
            // The footer rule sits 18 points into the bottom margin, at 805.89.
            double y = SayfaH - Alt + 18;
            gr.DrawLine(new XPen(Cizgi, 0.5), Sol, y, Sol + IcG, y);
            string sag = "Sayfa " + no.ToString(CultureInfo.InvariantCulture) + " / " + toplam.ToString(CultureInfo.InvariantCulture);
            // The page label is right-aligned by starting it its own measured width left of the
            // content edge.
            gr.DrawString(sag, Yazi(7.3, false), new XSolidBrush(Gri), Sol + IcG - Olc(sag, 7.3, false), y + 4, XStringFormats.TopLeft);
        }
    }
}
