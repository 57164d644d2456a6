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

    public static object Olustur(Uygulama app)
    {
        var parcalar = app.Davranis.PanoParcalari;
        var kutular = new List<UIElement>();
        var kartlar = new List<UIElement>();

        // Free slots 0..5 take one count tile each. Main entities: the first of each navigation
        // group, then those with list modes, then the rest; shown in schema order.
        var bosYerler = Enumerable.Range(0, KutuSiniri).Count(i => !parcalar.ContainsKey(i));
        var okunur = app.Sema.Varliklar.Where(v => !v.Kalem && app.Kimlik.Izin(v.Ad, "oku")).ToList();
        var secilen = okunur.GroupBy(v => v.Grup).Select(g => g.First()).ToList();
        foreach (var v in okunur.Where(v => v.Modlar.Count > 0)) if (!secilen.Contains(v)) secilen.Add(v);
        foreach (var v in okunur) if (!secilen.Contains(v)) secilen.Add(v);
        var anaVarliklar = secilen.Take(bosYerler).OrderBy(v => okunur.IndexOf(v)).ToList();
        for (int i = 0; i < anaVarliklar.Count; i++)
        {
            kutular.Add(SayiKutusu(app, anaVarliklar[i], Renkler[i % Renkler.Length]));
        }

        foreach (var (sira, parca) in parcalar)
        {
            kartlar.Add(Parca(app, parca));
        }

        var govde = Ui.Dikey(18);
        if (kutular.Count > 0)
        {
            int sutun = kutular.Count <= 4 ? kutular.Count : 3;
            govde.Children.Add(Ui.Izgara(kutular.ToArray(), sutun, 14, 0));
        }
        if (kartlar.Count > 0)
        {
            govde.Children.Add(Ui.Izgara(kartlar.ToArray(), kartlar.Count == 1 ? 1 : 2, 16, 0));
        }
        if (kutular.Count == 0 && kartlar.Count == 0)
        {
            govde.Children.Add(Ui.Bos("Panoda gösterilecek bir şey yok.", "grafik"));
        }

        var ad = app.Kimlik.Ad ?? "";
        var ilkAd = ad.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var firma = app.Ayar("firma_adi");
        var tarih = Tr.TarihUzun(Tr.Bugun(), true);
        return new SayfaIcerigi(govde, Selam() + (ilkAd.Length > 0 ? ", " + ilkAd : ""))
        {
            AltBaslik = string.IsNullOrWhiteSpace(firma) ? tarih : firma + " · " + tarih,
        };
    }

    private static string Selam()
    {
        var saat = Saat.Simdi.Hour;
        return saat < 5 ? "İyi geceler" : saat < 12 ? "Günaydın" : saat < 18 ? "İyi günler" : "İyi akşamlar";
    }

    private static UIElement SayiKutusu(Uygulama app, VarlikTanimi v, string renk)
    {
        string deger;
        string? alt = null;
        try
        {
            var kosul = ListeKosulu(app, v.Ad);
            deger = app.Say(v.Ad, kosul).ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));
            // The first list mode (e.g. "aktif") gives a second figure under the total.
            var mod = v.Modlar.FirstOrDefault();
            if (mod is not null)
            {
                var k2 = new Kosul();
                if (kosul is not null) foreach (var (a, d) in kosul) k2[a] = d;
                foreach (var (a, d) in mod.Kosul) k2[a] = d;
                alt = mod.Etiket + ": " + app.Say(v.Ad, k2).ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            deger = "—";
            alt = ex is Hata ? ex.Message : null;
        }
        var ad = v.Ad;
        var baslik = string.IsNullOrWhiteSpace(v.CogulEtiket) ? v.Etiket : v.CogulEtiket;
        return Ui.Istatistik(baslik, deger, string.IsNullOrWhiteSpace(v.Ikon) ? "liste" : v.Ikon, renk, alt, () => Gezgin.Liste(ad));
    }

    /// <summary>The sector's list restriction (d.ListeKosul), so counts match what the list shows.</summary>
    private static Kosul? ListeKosulu(Uygulama app, string varlik) =>
        app.Davranis.ListeKosullari.TryGetValue(varlik, out var f) ? f(app) : null;

    private static UIElement Parca(Uygulama app, Func<Uygulama, object> parca)
    {
        object? sonuc;
        try
        {
            sonuc = parca(app);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Baslat.HataGunlugu(app, ex);
            sonuc = Ui.Uyari("Bu bölüm yüklenemedi: " + ex.Message, "hata");
        }
        switch (sonuc)
        {
            case SayfaIcerigi si:
                Gezgin.Ayir(si.Icerik);
                return Ui.Kart(si.Icerik, si.Baslik);
            case UIElement e:
                return Ui.Kart(e);
            default:
                return Ui.Kart(Ui.Yazi(sonuc?.ToString() ?? "", false, 13, false, true));
        }
    }
}
