using System.Globalization;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Dashboard: count tiles of the main entities in the free slots below 6, then the sector's
/// d.PanoOzel parts in index order as cards.
/// </summary>
public static class Pano
{
    private const int KutuSiniri = 6;
    private static readonly string[] Renkler = { "mavi", "yesil", "mor", "turuncu", "turkuaz", "sari" };

    public static UIElement Olustur(Uygulama app)
    {
        var parcalar = app.Davranis.PanoParcalari;

        // Free slots 0..5 take one count tile each. Main entities: the first of each navigation
        // group, then those with list modes, then the rest; shown in schema order.
        var bosYerler = Enumerable.Range(0, KutuSiniri).Count(i => !parcalar.ContainsKey(i));
        var varliklar = app.Sema.Varliklar.Where(v => !v.Kalem).ToList();
        var kutular = varliklar.GroupBy(v => v.Grup).Select(g => g.First())
            .Concat(varliklar.Where(v => v.Modlar.Count > 0)).Concat(varliklar).Distinct()
            .Take(bosYerler).OrderBy(varliklar.IndexOf)
            .Select((v, i) => SayiKutusu(app, v, Renkler[i % Renkler.Length])).ToArray();

        return Ui.Dikey(18,
            Ui.Izgara(kutular, 3, 14, 0),
            Ui.Izgara(parcalar.Values.Select(p => Ui.Kart((UIElement)p(app))).ToArray(), 2, 16, 0));
    }

    private static UIElement SayiKutusu(Uygulama app, VarlikTanimi v, string renk)
    {
        // The sector's list restriction (d.ListeKosul), so counts match what the list shows.
        var kosul = app.Davranis.ListeKosullari.TryGetValue(v.Ad, out var f) ? f(app) : null;
        var sayi = app.Say(v.Ad, kosul).ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));
        return Ui.Istatistik(v.CogulEtiket, sayi, v.Ikon, renk, null, () => Gezgin.Liste(v.Ad));
    }
}
