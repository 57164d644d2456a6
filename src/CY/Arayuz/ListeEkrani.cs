/*
 * Builds the generic list screen: a search box, a mode segment, a "new" button when writing is
 * allowed, and a table in a card. Yukle queries the records using the filter, the selected mode
 * and the sector's list condition, and computes each row's cell texts, search text and colour
 * once. TabloCiz then only filters those rows in memory by the search text and redraws the table.
 * The screen reloads through EkranOrtak.DegisinceYenile when its entity is announced as changed.
 * EkranOrtak holds the value formatting, column and subscription helpers shared with other
 * screens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Genel liste ekranı: şemanın liste sütunları, arama, liste modları, alan filtreleri,
/// d.ListeKosul, d.SatirRengi, maskeli satırlar.</summary>
public static class ListeEkrani
{
    /// <summary>
    /// Precomputed data per row, so redrawing on each keystroke needs no formatting or query.
    /// </summary>
    private sealed record Satir(Kayit Kayit, string[] Metinler, string AramaMetni, string? Renk, bool Maskeli);

    public static FrameworkElement Olustur(Uygulama app, string varlik, Dictionary<string, string> filtre)
    {
        var v = app.Varlik(varlik);
        // The mode comes from the filter's "mod" key; a missing or unknown name leaves it null,
        // which means "Tümü".
        var mod = v.Modlar.FirstOrDefault(x => x.Ad == filtre.GetValueOrDefault("mod"));

        // Placeholders whose Content is replaced on each redraw, so the toolbar and root stay the
        // same objects.
        var tabloYeri = new ContentControl { IsTabStop = false, Focusable = false };
        var modYeri = new ContentControl { IsTabStop = false, Focusable = false };
        var satirlar = new List<Satir>();
        var arama = Ui.Metin(null, null, "Ara…");
        arama.Width = 260;
        // Typing only refilters the rows already loaded; it does not query again.
        arama.Kutu.TextChanged += (_, _) => TabloCiz();
        var cubuk = Ui.Yatay(12, arama, modYeri);
        // The new-record button is added only with the "yaz" permission for this entity.
        if (app.Kimlik.Izin(varlik, "yaz"))
            cubuk.Children.Add(Ui.Buton("Yeni " + Tr.TrKucuk(v.Etiket), "ana", "ekle", () => Gezgin.YeniKayit(varlik)));
        var kok = Ui.Dikey(8, cubuk, tabloYeri);

        void ModCiz()
        {
            // With no modes, the segment area stays empty.
            if (v.Modlar.Count == 0) return;
            modYeri.Content = Ui.Segment(v.Modlar.Select(m => (m.Etiket, mod == m, (Action)(() => ModSec(m))))
                .Prepend(("Tümü", mod is null, () => ModSec(null))).ToArray());
        }

        void ModSec(ListeModu? yeni)
        {
            // The new mode is stored first, because both ModCiz and the query in Yukle read it.
            mod = yeni;
            ModCiz();
            Yukle();
        }

        // Kayıtları okur; hücre metinleri, arama metni ve satır rengi bir kez hesaplanır.
        void Yukle()
        {
            // Alan filtreleri alanın tipine çevrilir; alan olmayan anahtarlar ("mod") koşula girmez.
            var kosul = new Kosul();
            foreach (var (anahtar, metin) in filtre)
                if (v.Alan(Kosul.Ayir(anahtar).Alan) is { } alan) kosul[anahtar] = Alan.GirdidenAl(alan, metin);
            // The mode's condition and then the sector's list condition are merged in with
            // KosulEkle, so an equality on an already-filtered field is kept rather than
            // overwritten.
            KosulEkle(kosul, mod?.Kosul);
            if (app.Davranis.ListeKosullari.TryGetValue(varlik, out var listeKosulu)) KosulEkle(kosul, listeKosulu(app));
            app.Davranis.SatirRenkleri.TryGetValue(varlik, out var renk);
            // One cache for the whole load, so each distinct choice or reference label is resolved
            // once, not once per row.
            var onbellek = new Dictionary<string, string>();
            satirlar = app.Listele(varlik, kosul).Select(k =>
            {
                bool maskeli = EkranOrtak.Maskeli(k);
                // In masked rows, columns listed in MaskeliGizli show "***" instead of the value.
                var metinler = v.ListeSutunlari
                    .Select(ad => maskeli && v.MaskeliGizli.Contains(ad) ? "***" : EkranOrtak.Metin(app, v, ad, k[ad], onbellek))
                    .ToArray();
                // The search text is all cell texts joined with spaces and lowercased with
                // Tr.TrKucuk, so the masked "***" is searchable but hidden values are not.
                return new Satir(k, metinler, Tr.TrKucuk(string.Join(" ", metinler)), renk?.Invoke(k, app), maskeli);
            }).ToList();
            TabloCiz();
        }

        void TabloCiz()
        {
            var sorgu = Tr.TrKucuk(arama.Deger.Trim());
            // Both sides are lowercased the same way before an ordinal Contains; an empty query
            // matches every row.
            var gorunen = satirlar.Where(s => s.AramaMetni.Contains(sorgu, StringComparison.Ordinal)).ToList();
            // Choice columns with text that is not masked get a coloured badge; every other cell
            // gets its precomputed text.
            var hucreler = gorunen.Select(s => v.ListeSutunlari.Select((ad, i) =>
                v.Alanlar[ad].Tip == "secim" && s.Metinler[i].Length > 0 && !(s.Maskeli && v.MaskeliGizli.Contains(ad))
                    ? Ui.SecimRozeti(app, varlik, ad, s.Kayit[ad])
                    : (object?)s.Metinler[i]).ToArray());
            // Clicks and colours index into gorunen, the filtered list, so the row number maps to
            // the record currently shown.
            tabloYeri.Content = Ui.Kart(Ui.Tablo(EkranOrtak.Sutunlar(v), hucreler, null,
                i => Gezgin.Ac(varlik, gorunen[i].Kayit.Id), "Kayıt bulunamadı.", true, i => gorunen[i].Renk));
        }

        // The segment is drawn and the rows loaded once, before the screen subscribes to change
        // announcements.
        ModCiz();
        Yukle();
        // Only announcements for this entity trigger a reload.
        EkranOrtak.DegisinceYenile(kok, degisen => degisen == varlik, Yukle);
        return kok;
    }

    /// <summary>ek koşulu hedefe VE ile ekler. Hedefte aynı anahtar varsa (alan filtresi ile d.ListeKosul'un
    /// aynı alan eşitliği) koşul "alan =" yazımıyla eklenir, böylece SQL ikisini de uygular.</summary>
    private static void KosulEkle(Kosul hedef, Kosul? ek)
    {
        // A null ek adds nothing.
        foreach (var (anahtar, deger) in ek ?? new Kosul())
        {
            var (alan, op) = Kosul.Ayir(anahtar);
            // A key not yet in hedef is copied as it is; a key already present is written under
            // the field name, a space and its operator, so the earlier value stays in place.
            hedef[hedef.ContainsKey(anahtar) ? alan + " " + op : anahtar] = deger;
        }
    }
}

/// <summary>Liste ve detay ekranlarının ortak yardımcıları (değer gösterimi, tablo sütunları,
/// değişiklik aboneliği).</summary>
internal static class EkranOrtak
{
    /// <summary>
    /// A record is masked when its pp_erisim text is "maskeli".
    /// </summary>
    public static bool Maskeli(Kayit k) => k.Metin("pp_erisim") == "maskeli";

    /// <summary>Tablo sütunları: alan başlıkları, sayısal alanlar sağa yaslı.</summary>
    public static List<TabloSutunu> Sutunlar(VarlikTanimi v) =>
        v.ListeSutunlari.Select(ad => new TabloSutunu(v.Alanlar[ad].Etiket, v.Alanlar[ad].Tip is "para" or "tam" or "ondalik")).ToList();

    /// <summary>Bir alan değerinin okunur metni: seçim/referans/evet-hayır etiketleri (onbellek'te tutulur),
    /// para, sayı, tarih, telefon, dosya adı.</summary>
    public static string Metin(Uygulama app, VarlikTanimi v, string ad, object? deger, Dictionary<string, string> onbellek)
    {
        // Null or empty values show as an empty string.
        if (Cevir.NullVeyaBos(deger)) return "";
        switch (v.Alanlar[ad].Tip)
        {
            case "secim" or "coklusecim" or "ref" or "evethayir":
                var anahtar = ad + "\u0001" + Cevir.Metin(deger);
                if (!onbellek.TryGetValue(anahtar, out var metin)) onbellek[anahtar] = metin = app.Goster(v.Ad, ad, deger);
                return metin;
            case "para": return Tr.ParaBicim(deger);
            case "ondalik": return Tr.SayiKisa(deger);
            case "tarih": return Tr.TarihBicim(deger);
            case "tarihsaat": return Tr.TarihSaatBicim(deger);
            case "telefon": return Tr.TelefonBicim(Cevir.Metin(deger));
            // Only the file name is shown, not the full path.
            case "dosya" or "gorsel": return Path.GetFileName(Cevir.Metin(deger));
            default: return Cevir.Metin(deger);
        }
    }

    /// <summary>Ekran görünürken KayitIslemleri.Degisti'ye abone olur; ilgili bir değişiklikte yenile çağrılır.
    /// Aynı anda gelen duyurular tek yenilemede toplanır.</summary>
    public static void DegisinceYenile(FrameworkElement kok, Func<string, bool> ilgili, Action yenile)
    {
        // Coalescing flag: the first relevant announcement queues one Background dispatcher call,
        // and further ones are ignored until that call resets the flag and refreshes.
        bool bekliyor = false;
        Action<string> isleyici = degisen =>
        {
            if (bekliyor || !ilgili(degisen)) return;
            bekliyor = true;
            kok.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                bekliyor = false;
                yenile();
            }));
        };
        kok.Loaded += (_, _) =>
        {
            // Removing before adding keeps a second Loaded event from subscribing the same handler
            // twice.
            KayitIslemleri.Degisti -= isleyici;
            KayitIslemleri.Degisti += isleyici;
        };
        // Unsubscribing on Unloaded stops the static event from reaching a screen that is no
        // longer shown.
        kok.Unloaded += (_, _) => KayitIslemleri.Degisti -= isleyici;
    }
}
