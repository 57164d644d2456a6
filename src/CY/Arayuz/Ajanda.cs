using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Built-in page "__ajanda": the week's activities by day (parameter "hafta" = its Monday).</summary>
public static class Ajanda
{
    private const string Varlik = "aktivite";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] KisaGunler = { "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz" };

    public static object Olustur(Uygulama app, SayfaBaglami b)
    {
        var v = app.Sema.Bul(Varlik);
        if (v is null) return Ui.Bos("Bu uygulamada ajanda kaydı (aktivite) tanımlı değil.", "takvim");
        if (!app.Kimlik.Izin(Varlik, "oku")) return Ui.Uyari("Ajandayı görme yetkiniz yok.", "hata");

        var bugun = Saat.Bugun.Date;
        var pazartesi = HaftaBasi(Alan.TarihCoz(b.Al("hafta")) is { } h ? DateTime.ParseExact(h, "yyyy-MM-dd", Inv) : bugun);
        var pazar = pazartesi.AddDays(6);

        var baslangicAlani = IlkAlan(v, "baslangic", "tarih", "baslangic_tarihi") ?? "baslangic";
        var baslikAlani = IlkAlan(v, "baslik", "konu", "aciklama");
        bool saatli = v.Alan(baslangicAlani)?.Tip != "tarih";

        var kosul = new Kosul();
        if (app.Davranis.ListeKosullari.TryGetValue(Varlik, out var lk) && lk(app) is { } ek)
            foreach (var (a, d) in ek) kosul[a] = d;
        kosul[baslangicAlani + " >="] = pazartesi.ToString("yyyy-MM-dd", Inv) + (saatli ? " 00:00:00" : "");
        kosul[baslangicAlani + " <="] = pazar.ToString("yyyy-MM-dd", Inv) + (saatli ? " 23:59:59" : "");
        var kayitlar = app.Listele(Varlik, kosul, baslangicAlani + " ASC");

        bool yazabilir = app.Kimlik.Izin(Varlik, "yaz");
        var gunler = new List<UIElement>();
        for (int i = 0; i < 7; i++)
        {
            var gun = pazartesi.AddDays(i);
            var gunMetni = gun.ToString("yyyy-MM-dd", Inv);
            var oGun = kayitlar.Where(k => k.Metin(baslangicAlani).StartsWith(gunMetni, StringComparison.Ordinal)).ToList();
            gunler.Add(GunSutunu(app, v, gun, gun == bugun, oGun, baslangicAlani, baslikAlani, yazabilir));
        }

        var izgara = new Grid();
        for (int i = 0; i < 7; i++)
        {
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 110 });
            var g = gunler[i];
            Grid.SetColumn(g, i);
            if (g is FrameworkElement fe) fe.Margin = new Thickness(i == 0 ? 0 : 5, 0, i == 6 ? 0 : 5, 0);
            izgara.Children.Add(g);
        }

        void Haftaya(DateTime p) => b.Parametre("hafta", p.ToString("yyyy-MM-dd", Inv)).Yenile();
        var govde = Ui.Dikey(14,
            Ui.Yatay(8,
                Ui.Buton("Önceki hafta", "ikincil", null, () => Haftaya(pazartesi.AddDays(-7))),
                Ui.Buton("Bu hafta", "hayalet", "takvim", () => Haftaya(HaftaBasi(Saat.Bugun.Date))),
                Ui.Buton("Sonraki hafta", "ikincil", null, () => Haftaya(pazartesi.AddDays(7))),
                Ui.Yazi(kayitlar.Count + " kayıt", true)),
            Ui.GenisTablo(izgara, 900));

        var sayfa = new SayfaIcerigi(govde, "Ajanda") { AltBaslik = HaftaMetni(pazartesi, pazar) };
        if (yazabilir)
        {
            var ilkGun = bugun >= pazartesi && bugun <= pazar ? bugun : pazartesi;
            sayfa.Aksiyonlar.Add(Ui.Buton("Yeni randevu", "ana", "ekle", () => YeniRandevu(app, v, ilkGun, baslangicAlani, saatli)));
        }
        sayfa.Aksiyonlar.Add(Ui.Buton("Tüm aktiviteler", "hayalet", "liste", () => Gezgin.Liste(Varlik)));
        return sayfa;
    }

    private static UIElement GunSutunu(Uygulama app, VarlikTanimi v, DateTime gun, bool bugunMu, List<Kayit> kayitlar,
        string baslangicAlani, string? baslikAlani, bool yazabilir)
    {
        var vurgu = Kabuk.Vurgu();
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (yazabilir)
        {
            bool saatli = v.Alan(baslangicAlani)?.Tip != "tarih";
            var ekle = Ui.Baglanti("+ Ekle", () => YeniRandevu(app, v, gun, baslangicAlani, saatli));
            ekle.ToolTip = "Bu güne randevu ekle";
            DockPanel.SetDock(ekle, Dock.Right);
            ust.Children.Add(ekle);
        }
        var gunYazi = new StackPanel();
        gunYazi.Children.Add(Kabuk.Yazi(KisaGunler[((int)gun.DayOfWeek + 6) % 7], 11.5, true, bugunMu ? vurgu : Kabuk.Soluk, false));
        gunYazi.Children.Add(Kabuk.Yazi(gun.Day.ToString(Inv) + " " + Tr.AyAdi(gun.Month), 14, true, bugunMu ? vurgu : Kabuk.Koyu, false));
        ust.Children.Add(gunYazi);

        var liste = new StackPanel();
        liste.Children.Add(ust);
        if (kayitlar.Count == 0)
        {
            liste.Children.Add(Kabuk.Yazi("—", 12, false, Kabuk.Soluk));
        }
        foreach (var k in kayitlar)
        {
            liste.Children.Add(Oge(app, v, k, baslangicAlani, baslikAlani));
        }

        return new Border
        {
            Background = Kabuk.Yuzey,
            BorderBrush = bugunMu ? vurgu : Kabuk.Cizgi,
            BorderThickness = new Thickness(bugunMu ? 2 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            MinHeight = 220,
            Child = liste,
        };
    }

    private static UIElement Oge(Uygulama app, VarlikTanimi v, Kayit k, string baslangicAlani, string? baslikAlani)
    {
        var bas = k.Metin(baslangicAlani);
        var saat = bas.Length >= 16 ? bas[11..16] : "";
        var bitis = v.Alan("bitis") is not null ? k.Metin("bitis") : "";
        if (saat.Length > 0 && bitis.Length >= 16 && bitis.StartsWith(bas[..10], StringComparison.Ordinal)) saat += "–" + bitis[11..16];
        var metin = baslikAlani is not null ? k.Metin(baslikAlani) : "";
        if (metin.Trim().Length == 0) metin = app.GorunumAdi(Varlik, k.Id);
        var id = k.Id;

        var s = new StackPanel();
        if (saat.Length > 0) s.Children.Add(Kabuk.Yazi(saat, 11.5, true, Kabuk.Soluk, false));
        var bag = Ui.Baglanti(Tr.Kisalt(metin, 48), () => Gezgin.Ac(Varlik, id));
        bag.ToolTip = metin;
        bag.HorizontalAlignment = HorizontalAlignment.Left;
        s.Children.Add(bag);
        if (v.Alan("musteri_id") is { Tip: "ref" } && k.Tam("musteri_id") != 0)
        {
            s.Children.Add(Kabuk.Yazi(app.GorunumAdi("musteri", k.Tam("musteri_id")), 11.5, false, Kabuk.Soluk));
        }
        var rozetler = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
        if (v.Alan("tur") is { } tur && tur.SecimMi && k.Metin("tur").Length > 0)
            rozetler.Children.Add(Ui.SecimRozeti(app, Varlik, "tur", k["tur"]));
        if (v.Alan("durum") is { } durum && durum.SecimMi && k.Metin("durum").Length > 0)
        {
            var r = Ui.SecimRozeti(app, Varlik, "durum", k["durum"]);
            if (r is FrameworkElement fe) fe.Margin = new Thickness(4, 0, 0, 0);
            rozetler.Children.Add(r);
        }
        if (rozetler.Children.Count > 0) s.Children.Add(rozetler);

        // Row colour of the sector (e.g. an overdue planned call is yellow) as a left stripe.
        Brush serit = Kabuk.Cizgi;
        if (app.Davranis.SatirRenkleri.TryGetValue(Varlik, out var renkF))
        {
            try
            {
                if (renkF(k, app) is { Length: > 0 } renk) serit = Tema.Renk(renk);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failing colour hook only loses the stripe.
            }
        }
        return new Border
        {
            BorderBrush = serit,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(8, 4, 4, 4),
            Margin = new Thickness(0, 0, 0, 8),
            Child = s,
        };
    }

    private static void YeniRandevu(Uygulama app, VarlikTanimi v, DateTime gun, string baslangicAlani, bool saatli)
    {
        var on = new Dictionary<string, object?>();
        if (v.Alan("tur") is { } tur && tur.Secenekler.Any(s => s.Kod == "randevu")) on["tur"] = "randevu";
        if (v.Alan("durum") is { } durum && durum.Secenekler.Any(s => s.Kod == "planlandi")) on["durum"] = "planlandi";
        on[baslangicAlani] = gun.ToString("yyyy-MM-dd", Inv) + (saatli ? " 09:00:00" : "");
        // The form announces the change; the agenda redraws on KayitIslemleri.Degisti.
        Gezgin.YeniKayit(Varlik, on);
    }

    private static string? IlkAlan(VarlikTanimi v, params string[] adlar) => adlar.FirstOrDefault(a => v.Alanlar.ContainsKey(a));

    private static DateTime HaftaBasi(DateTime t) => t.Date.AddDays(-(((int)t.DayOfWeek + 6) % 7));

    private static string HaftaMetni(DateTime bas, DateTime son)
    {
        if (bas.Month == son.Month)
            return bas.Day.ToString(Inv) + "–" + son.Day.ToString(Inv) + " " + Tr.AyAdi(son.Month) + " " + son.Year.ToString(Inv);
        if (bas.Year == son.Year)
            return bas.Day.ToString(Inv) + " " + Tr.AyAdi(bas.Month) + " – " + son.Day.ToString(Inv) + " " + Tr.AyAdi(son.Month) + " " + son.Year.ToString(Inv);
        return Tr.TarihUzun(bas.ToString("yyyy-MM-dd", Inv)) + " – " + Tr.TarihUzun(son.ToString("yyyy-MM-dd", Inv));
    }
}
