using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Dashboard: six count tiles of the main entities (the sector's parts use slots 6 and up), then the sector's
/// d.PanoOzel parts in index order as cards.
/// </summary>
public static class Pano
{
    private const int KutuSiniri = 6;
    private static readonly string[] Renkler = { "mavi", "yesil", "mor", "turuncu", "turkuaz", "sari" };

    public static UIElement Olustur(Uygulama app)
    {
        var kok = new ContentControl { IsTabStop = false, Focusable = false };
        void Ciz()
        {
            try
            {
                kok.Content = Govde(app);
            }
            catch (Hata h)
            {
                kok.Content = Ui.Uyari(h.Message, "hata");
            }
        }
        Ciz();
        // The tiles and parts show records of any entity, so every announcement redraws.
        EkranOrtak.DegisinceYenile(kok, _ => true, Ciz);
        return kok;
    }

    private static UIElement Govde(Uygulama app)
    {
        var parcalar = app.Davranis.PanoParcalari;

        // Six count tiles. Main entities: the first of each navigation
        // group, then those with list modes, then the rest; shown in schema order.
        var varliklar = app.Sema.Varliklar.Where(v => !v.Kalem).ToList();
        var kutular = varliklar.GroupBy(v => v.Grup).Select(g => g.First())
            .Concat(varliklar.Where(v => v.Modlar.Count > 0)).Concat(varliklar).Distinct()
            .Take(KutuSiniri).OrderBy(varliklar.IndexOf)
            .Select((v, i) => SayiKutusu(app, v, Renkler[i % Renkler.Length])).ToArray();

        return Ui.Dikey(18,
            Ui.Izgara(kutular, 3, 14, 0),
            Ui.Izgara(parcalar.Values.Select(p => Ui.Kart((UIElement)p(app))).ToArray(), 2, 16, 0));
    }

    private static UIElement SayiKutusu(Uygulama app, VarlikTanimi v, string renk)
    {
        // The sector's list restriction (d.ListeKosul), so counts match what the list shows.
        var kosul = app.Davranis.ListeKosullari.TryGetValue(v.Ad, out var f) ? f(app) : null;
        var sayi = Tr.SayiBicim(app.Say(v.Ad, kosul), 0);
        return Ui.Istatistik(v.CogulEtiket, sayi, v.Ikon, renk, null, () => Gezgin.Liste(v.Ad));
    }
}
