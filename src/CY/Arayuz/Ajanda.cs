/*
 * Builds a one-week agenda of "aktivite" records. The week is the one holding the "hafta"
 * parameter, or today when it is absent or unparsable, always normalised to its Monday. Activities
 * are loaded by a text range on baslangic and spread over seven day columns by matching the
 * "yyyy-MM-dd" prefix. The week buttons rewrite "hafta" and rebuild the page.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Built-in page "__ajanda": the week's activities by day (parameter "hafta" = its Monday).</summary>
public static class Ajanda
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Olustur(Uygulama app, SayfaBaglami b)
    {
        var bugun = Saat.Bugun;
        var t = Tr.TarihAl(b.Al("hafta"))?.Date ?? bugun;
        // Days back to Monday: (DayOfWeek + 6) % 7 maps Monday 1→0, Wednesday 3→2 and Sunday 0→6,
        // so a Sunday steps back six days to the Monday before it.
        var pazartesi = t.AddDays(-(((int)t.DayOfWeek + 6) % 7));
        var pazar = pazartesi.AddDays(6);

        // The bounds are text, which works because "yyyy-MM-dd HH:mm:ss" sorts in time order; the
        // ascending sort keeps each day's column in time order.
        var kayitlar = app.Listele("aktivite", new Kosul
        {
            ["baslangic >="] = Gun(pazartesi) + " 00:00:00",
            ["baslangic <="] = Gun(pazar) + " 23:59:59",
        }, "baslangic ASC");
        var gunler = Enumerable.Range(0, 7).Select(i => pazartesi.AddDays(i))
            .Select(g => GunSutunu(g, g == bugun, kayitlar.Where(k => k.Metin("baslangic").StartsWith(Gun(g), StringComparison.Ordinal))))
            .ToArray();

        // Hafta is set to a Monday seven days away; that date normalises to itself on the next
        // build.
        void Haftaya(int gun) => b.Parametre("hafta", Gun(pazartesi.AddDays(gun))).Yenile();
        var sayfa = new SayfaIcerigi(Ui.Dikey(14,
            Ui.Yatay(8,
                Ui.Buton("Önceki hafta", "ikincil", null, () => Haftaya(-7)),
                Ui.Buton("Sonraki hafta", "ikincil", null, () => Haftaya(7))),
            Ui.GenisTablo(Ui.Izgara(gunler, 7, 10, 0), 900)), "Ajanda")
        {
            AltBaslik = Tr.TarihUzun(pazartesi) + " – " + Tr.TarihUzun(pazar),
        };
        // A new appointment at 09:00 today (or on the shown week's Monday); tur and durum take the schema defaults.
        var yeniGun = bugun >= pazartesi && bugun <= pazar ? bugun : pazartesi;
        sayfa.Aksiyonlar.Add(Ui.Buton("Yeni randevu", "ana", "ekle", () =>
        {
            // The page refreshes only when the new-record dialog returns a record, not when it is
            // cancelled.
            if (Gezgin.YeniKayit("aktivite", new { baslangic = Gun(yeniGun) + " 09:00:00" }) is not null) b.Yenile();
        }));
        return sayfa;
    }

    private static UIElement GunSutunu(DateTime gun, bool bugunMu, IEnumerable<Kayit> kayitlar)
    {
        var liste = Ui.Dikey(8, Kabuk.Yazi(gun.ToString("dddd d MMMM", Tr.Kultur), 12.5, true, bugunMu ? Tema.Vurgu : Tema.Soluk));
        foreach (var k in kayitlar)
        {
            var id = k.Id;
            var bas = k.Metin("baslangic");
            // From "yyyy-MM-dd HH:mm:ss", characters 11..16 are "HH:mm"; a shorter value shows no
            // time.
            liste.Children.Add(Ui.Dikey(0,
                Kabuk.Yazi(bas.Length >= 16 ? bas[11..16] : "", 11.5, true, Tema.Soluk, false),
                Ui.Baglanti(k.Metin("baslik"), () => Gezgin.Ac("aktivite", id))));
        }
        return new Border
        {
            Background = Tema.Yuzey,
            BorderBrush = bugunMu ? Tema.Vurgu : Tema.Cizgi,
            BorderThickness = new Thickness(bugunMu ? 2 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            MinHeight = 220,
            Child = liste,
        };
    }

    /// <summary>
    /// Invariant culture keeps the format identical to the stored dates whatever the user's locale.
    /// </summary>
    private static string Gun(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
}
