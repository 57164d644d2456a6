using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Genel liste ekranı: şemanın liste sütunları, arama, liste modları, alan filtreleri,
/// d.ListeKosul, d.SatirRengi, maskeli satırlar, Excel'e aktarma.</summary>
public static class ListeEkrani
{
    /// <summary>Tabloda en çok bu kadar satır çizilir (arama daraltır; dışa aktarma hepsini yazar).</summary>
    private const int EnCokSatir = 500;

    private sealed record Satir(Kayit Kayit, string[] Metinler, string AramaMetni, string? Renk, bool Maskeli);

    public static FrameworkElement Olustur(Uygulama app, string varlik, Dictionary<string, string> filtre)
    {
        var v = app.Varlik(varlik);
        filtre ??= new Dictionary<string, string>();
        string? mod = filtre.TryGetValue("mod", out var m) && !string.IsNullOrWhiteSpace(m) && v.Modlar.Any(x => x.Ad == m) ? m : null;
        // Yalnızca varlığın alanlarına (sanal olanlar dahil) ait filtreler uygulanır; diğer anahtarlar yok sayılır.
        var sanallar = app.Davranis.Sanallar.TryGetValue(varlik, out var sv) ? sv.Keys.ToHashSet(StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
        var alanFiltreleri = filtre
            .Where(kv => kv.Key is not ("mod" or "ara"))
            .Where(kv => EkranOrtak.AnahtarAyir(kv.Key) is var (ad, _) && (v.Alanlar.ContainsKey(ad) || sanallar.Contains(ad)))
            .ToList();
        var sutunlar = EkranOrtak.ListeSutunlari(v);

        var kok = new StackPanel();
        var tabloYeri = new ContentControl { IsTabStop = false, Focusable = false };
        var sayac = Ui.Yazi("", true, 12);
        var modYeri = new ContentControl { IsTabStop = false, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        List<Satir> satirlar = new();

        // --- arama kutusu (boşken ipucu metni gösterir) ---
        var arama = new TextBox { Width = 260, MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 2, 6, 2) };
        if (filtre.TryGetValue("ara", out var ilkArama)) arama.Text = ilkArama;
        var ipucu = new TextBlock
        {
            Text = "Ara…",
            IsHitTestVisible = false,
            Opacity = 0.55,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = arama.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        var aramaKutusu = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 8) };
        aramaKutusu.Children.Add(arama);
        aramaKutusu.Children.Add(ipucu);
        var zamanlayici = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        zamanlayici.Tick += (_, _) => { zamanlayici.Stop(); TabloCiz(); };
        arama.TextChanged += (_, _) =>
        {
            ipucu.Visibility = arama.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            zamanlayici.Stop();
            zamanlayici.Start();
        };
        arama.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && arama.Text.Length > 0) { arama.Text = ""; e.Handled = true; }
        };

        // --- araç çubuğu ---
        var sag = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        var excel = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisariAktar(), "Listedeki kayıtları Excel/CSV dosyasına yazar");
        excel.Margin = new Thickness(8, 0, 0, 8);
        sag.Children.Add(excel);
        if (!v.Kalem && app.Kimlik.Izin(varlik, "yaz"))
        {
            var yeni = Ui.Buton("Yeni " + EkranOrtak.Kucuk(v.Etiket), "ana", "ekle", () => Gezgin.YeniKayit(varlik, new { }));
            yeni.Margin = new Thickness(8, 0, 0, 8);
            sag.Children.Add(yeni);
        }
        var sol = new WrapPanel { Orientation = Orientation.Horizontal };
        sol.Children.Add(aramaKutusu);
        if (v.Modlar.Count > 0)
        {
            modYeri.Margin = new Thickness(0, 0, 12, 8);
            sol.Children.Add(modYeri);
        }
        var cubuk = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(sag, Dock.Right);
        cubuk.Children.Add(sag);
        cubuk.Children.Add(sol);
        kok.Children.Add(cubuk);

        // --- etkin alan filtreleri ---
        if (alanFiltreleri.Count > 0)
        {
            var bilgi = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var etiket = Ui.Yazi("Filtre:", true, 12);
            etiket.VerticalAlignment = VerticalAlignment.Center;
            etiket.Margin = new Thickness(0, 0, 8, 0);
            bilgi.Children.Add(etiket);
            foreach (var (anahtar, deger) in alanFiltreleri)
            {
                var rozet = Ui.Rozet(FiltreMetni(app, v, anahtar, deger), "mavi");
                rozet.Margin = new Thickness(0, 0, 6, 0);
                rozet.VerticalAlignment = VerticalAlignment.Center;
                bilgi.Children.Add(rozet);
            }
            var temizle = Ui.Baglanti("Filtreyi kaldır", () => Gezgin.Liste(varlik));
            temizle.VerticalAlignment = VerticalAlignment.Center;
            temizle.Margin = new Thickness(6, 0, 0, 0);
            bilgi.Children.Add(temizle);
            kok.Children.Add(bilgi);
        }

        kok.Children.Add(tabloYeri);
        sayac.Margin = new Thickness(2, 8, 0, 0);
        kok.Children.Add(sayac);

        void ModCiz()
        {
            if (v.Modlar.Count == 0) return;
            var secenekler = new List<(string Etiket, bool Secili, Action Tiklandi)> { ("Tümü", mod is null, () => ModSec(null)) };
            foreach (var lm in v.Modlar)
            {
                var ad = lm.Ad;
                secenekler.Add((lm.Etiket, mod == ad, () => ModSec(ad)));
            }
            modYeri.Content = Ui.Segment(secenekler.ToArray());
        }

        void ModSec(string? yeniMod)
        {
            if (mod == yeniMod) return;
            mod = yeniMod;
            ModCiz();
            Yukle();
        }

        void Yukle()
        {
            try
            {
                satirlar = SatirlariOku(app, v, mod, alanFiltreleri, sutunlar);
            }
            catch (Hata h)
            {
                satirlar = new List<Satir>();
                tabloYeri.Content = Ui.Uyari(h.Message, "hata");
                sayac.Text = "";
                return;
            }
            TabloCiz();
        }

        void TabloCiz()
        {
            var sorgu = Tr.TrKucuk(arama.Text.Trim());
            var gorunen = sorgu.Length == 0 ? satirlar : satirlar.Where(s => s.AramaMetni.Contains(sorgu, StringComparison.Ordinal)).ToList();
            if (gorunen.Count == 0)
            {
                if (satirlar.Count == 0 && sorgu.Length == 0 && mod is null && alanFiltreleri.Count == 0)
                {
                    UIElement? eylem = !v.Kalem && app.Kimlik.Izin(varlik, "yaz")
                        ? Ui.Buton("İlk " + EkranOrtak.Kucuk(v.Etiket) + " kaydını ekle", "ana", "ekle", () => Gezgin.YeniKayit(varlik, new { }))
                        : null;
                    tabloYeri.Content = eylem is null
                        ? Ui.Kart(Ui.Bos("Henüz " + EkranOrtak.Kucuk(v.CogulEtiket) + " kaydı yok.", string.IsNullOrEmpty(v.Ikon) ? "liste" : v.Ikon))
                        : Ui.Kart(Ui.Bos("Henüz " + EkranOrtak.Kucuk(v.CogulEtiket) + " kaydı yok.", string.IsNullOrEmpty(v.Ikon) ? "liste" : v.Ikon, eylem));
                }
                else
                {
                    tabloYeri.Content = Ui.Kart(Ui.Bos(sorgu.Length > 0 ? "Aramayla eşleşen kayıt yok." : "Bu görünümde kayıt yok.", "ara"));
                }
                sayac.Text = satirlar.Count > 0 ? "0 / " + satirlar.Count + " kayıt" : "";
                return;
            }

            var cizilecek = gorunen.Count > EnCokSatir ? gorunen.Take(EnCokSatir).ToList() : gorunen;
            var basliklar = sutunlar.Select(s => EkranOrtak.SayisalMi(v, s)
                ? new TabloSutunu(EkranOrtak.Etiket(v, s), true)
                : new TabloSutunu(EkranOrtak.Etiket(v, s))).ToList();
            var hucreler = new List<object?[]>(cizilecek.Count);
            foreach (var s in cizilecek)
            {
                var satir = new object?[sutunlar.Count];
                long kid = s.Kayit.Id;
                for (int i = 0; i < sutunlar.Count; i++)
                {
                    var ad = sutunlar[i];
                    var metin = s.Metinler[i];
                    if (i == 0)
                    {
                        // İlk hücre kaydı açan bağlantıdır.
                        satir[i] = Ui.Baglanti(metin.Length > 0 ? metin : "#" + kid.ToString(CultureInfo.InvariantCulture), () => Gezgin.Ac(varlik, kid));
                    }
                    else if (!s.Maskeli || !v.MaskeliGizli.Contains(ad))
                    {
                        var deger = s.Kayit[ad];
                        satir[i] = v.Alanlar.TryGetValue(ad, out var alan) && alan.Tip == "secim" && !EkranOrtak.Bos(deger)
                            ? Ui.SecimRozeti(app, varlik, ad, deger)
                            : metin;
                    }
                    else
                    {
                        satir[i] = metin;
                    }
                }
                hucreler.Add(satir);
            }
            var renkler = cizilecek.Select(s => s.Renk).ToArray();
            var idler = cizilecek.Select(s => s.Kayit.Id).ToArray();
            // Satıra tıklamak kaydı açar (ilk hücredeki bağlantı klavyeyle de açar).
            tabloYeri.Content = Ui.Kart(Ui.Tablo(basliklar, hucreler, null,
                i => { if (i >= 0 && i < idler.Length) Gezgin.Ac(varlik, idler[i]); },
                "Kayıt bulunamadı.", true,
                i => i >= 0 && i < renkler.Length ? renkler[i] : null, false));
            string sayi = gorunen.Count == satirlar.Count ? satirlar.Count + " kayıt" : gorunen.Count + " / " + satirlar.Count + " kayıt";
            if (gorunen.Count > EnCokSatir) sayi += " · ilk " + EnCokSatir + " gösteriliyor, aramayla daraltın";
            sayac.Text = sayi;
        }

        void DisariAktar()
        {
            var sorgu = Tr.TrKucuk(arama.Text.Trim());
            var gorunen = sorgu.Length == 0 ? satirlar : satirlar.Where(s => s.AramaMetni.Contains(sorgu, StringComparison.Ordinal)).ToList();
            var basliklar = sutunlar.Select(s => EkranOrtak.Etiket(v, s)).ToList();
            var veri = new List<IReadOnlyList<object?>>(gorunen.Count);
            foreach (var s in gorunen)
            {
                var satir = new object?[sutunlar.Count];
                for (int i = 0; i < sutunlar.Count; i++)
                {
                    var ad = sutunlar[i];
                    bool gizli = s.Maskeli && v.MaskeliGizli.Contains(ad);
                    // Sayısal alanlar hesap tablosunda sayı olarak kalsın.
                    satir[i] = !gizli && EkranOrtak.SayisalMi(v, ad) && !EkranOrtak.Bos(s.Kayit[ad])
                        ? s.Kayit.Ondalik(ad)
                        : s.Metinler[i];
                }
                veri.Add(satir);
            }
            var dosyaAdi = varlik + "-" + Tr.Bugun();
            var yol = DisaAktar.Tablo(app, dosyaAdi, v.CogulEtiket, basliklar, veri);
            if (yol != null)
                app.KayitEkle("disa", varlik, null, v.CogulEtiket + " listesi dışa aktarıldı (" + Path.GetExtension(yol).TrimStart('.').ToUpperInvariant() + "): " + veri.Count + " kayıt");
        }

        ModCiz();
        Yukle();
        EkranOrtak.DegisinceYenile(kok, degisen => degisen == varlik || degisen == v.KalemVarlik, Yukle);
        return kok;
    }

    /// <summary>Koşulları birleştirip kayıtları okur, hücre metinlerini ve satır renklerini bir kez hesaplar.</summary>
    private static List<Satir> SatirlariOku(Uygulama app, VarlikTanimi v, string? mod,
        List<KeyValuePair<string, string>> alanFiltreleri, List<string> sutunlar)
    {
        var kosul = new Kosul();
        var sonradan = new List<(string Alan, string Op, object? Deger)>();
        bool bos = false;

        if (mod != null)
        {
            var lm = v.Modlar.First(x => x.Ad == mod);
            EkranOrtak.Birlestir(kosul, lm.Kosul, sonradan, ref bos);
        }

        var ek = new Kosul();
        foreach (var (anahtar, metin) in alanFiltreleri)
        {
            var (ad, op) = EkranOrtak.AnahtarAyir(anahtar);
            if (v.Alanlar.TryGetValue(ad, out var alan) && !alan.Sanal)
            {
                ek[anahtar] = EkranOrtak.FiltreDegeri(alan, metin);
            }
            else
            {
                // Sanal (veya şemada olmayan) alan: okunan satırlar üzerinde süzülür.
                sonradan.Add((ad, op, metin));
            }
        }
        EkranOrtak.Birlestir(kosul, ek, sonradan, ref bos);

        if (app.Davranis.ListeKosullari.TryGetValue(v.Ad, out var lkf) && lkf(app) is { } lk)
            EkranOrtak.Birlestir(kosul, lk, sonradan, ref bos);

        if (bos) return new List<Satir>();

        var kayitlar = app.Listele(v.Ad, kosul, string.IsNullOrWhiteSpace(v.Siralama) ? "id DESC" : v.Siralama);
        if (sonradan.Count > 0)
            kayitlar = kayitlar.Where(k => sonradan.All(s => EkranOrtak.Saglar(k[s.Alan], s.Op, s.Deger))).ToList();

        app.Davranis.SatirRenkleri.TryGetValue(v.Ad, out var renkFn);
        var onbellek = new Dictionary<string, string>(StringComparer.Ordinal);
        var sonuc = new List<Satir>(kayitlar.Count);
        foreach (var k in kayitlar)
        {
            bool maskeli = EkranOrtak.Maskeli(k);
            var metinler = new string[sutunlar.Count];
            for (int i = 0; i < sutunlar.Count; i++)
            {
                var ad = sutunlar[i];
                metinler[i] = maskeli && v.MaskeliGizli.Contains(ad) ? "***" : EkranOrtak.Metin(app, v, ad, k[ad], onbellek);
            }
            string? renk = null;
            if (renkFn != null)
            {
                try { renk = renkFn(k, app); }
                catch (Hata) { renk = null; }
            }
            sonuc.Add(new Satir(k, metinler, Tr.TrKucuk(string.Join(" ", metinler)), renk, maskeli));
        }
        return sonuc;
    }

    private static string FiltreMetni(Uygulama app, VarlikTanimi v, string anahtar, string deger)
    {
        var (ad, op) = EkranOrtak.AnahtarAyir(anahtar);
        string goster = deger;
        if (v.Alanlar.TryGetValue(ad, out var alan))
        {
            var d = EkranOrtak.FiltreDegeri(alan, deger);
            var m = EkranOrtak.Metin(app, v, ad, d, null);
            if (m.Length > 0) goster = m;
        }
        return EkranOrtak.Etiket(v, ad) + " " + (op == "=" ? ":" : op) + " " + goster;
    }
}

/// <summary>Liste, detay ve form ekranlarının ortak yardımcıları (değer gösterimi, koşul birleştirme,
/// değişiklik aboneliği).</summary>
internal static class EkranOrtak
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    private static readonly Dictionary<string, string> Kelimeler = new(StringComparer.Ordinal)
    {
        ["portfoy"] = "portföy", ["portfoyde"] = "portföyde", ["gun"] = "gün", ["musteri"] = "müşteri",
        ["sayisi"] = "sayısı", ["ozet"] = "özet", ["borc"] = "borç", ["aktarilacak"] = "aktarılacak",
        ["danisman"] = "danışman", ["iletisim"] = "iletişim", ["notu"] = "notu", ["tutar"] = "tutar",
        ["odenen"] = "ödenen", ["odeme"] = "ödeme", ["islem"] = "işlem", ["sure"] = "süre", ["goster"] = "",
        ["tarihi"] = "tarihi", ["yas"] = "yaş", ["sozlesme"] = "sözleşme", ["gorusme"] = "görüşme",
    };

    public static bool Bos(object? d) => d is null || d is DBNull || (d is string s && s.Trim().Length == 0);

    public static bool Maskeli(Kayit k) => string.Equals(k.Metin("pp_erisim"), "maskeli", StringComparison.Ordinal);

    public static string Kucuk(string? metin) => string.IsNullOrEmpty(metin) ? "" : metin.ToLower(TrKultur);

    /// <summary>Listede gösterilecek sütunlar: şemanınkiler (gizli alanlar hariç) ya da ilk altı görünür alan.</summary>
    public static List<string> ListeSutunlari(VarlikTanimi v)
    {
        var liste = v.ListeSutunlari
            .Where(s => !(v.Alanlar.TryGetValue(s, out var a) && a.Gizli))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (liste.Count == 0)
            liste = v.AlanListesi.Where(a => !a.Gizli && a.Tip != "uzunmetin").Take(6).Select(a => a.Ad).ToList();
        if (liste.Count == 0) liste.Add("id");
        return liste;
    }

    /// <summary>Alanın (ya da sanal alanın) başlığı.</summary>
    public static string Etiket(VarlikTanimi v, string ad)
    {
        if (v.Alanlar.TryGetValue(ad, out var alan) && !string.IsNullOrWhiteSpace(alan.Etiket)) return alan.Etiket;
        if (ad == "id") return "No";
        var parcalar = ad.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Kelimeler.TryGetValue(p, out var k) ? k : p)
            .Where(p => p.Length > 0)
            .ToList();
        if (parcalar.Count == 0) return ad;
        var metin = string.Join(" ", parcalar);
        return metin.Substring(0, 1).ToUpper(TrKultur) + metin.Substring(1);
    }

    public static bool SayisalMi(VarlikTanimi v, string ad) =>
        v.Alanlar.TryGetValue(ad, out var alan) && alan.Tip is "para" or "tam" or "ondalik";

    /// <summary>Bir alan değerinin okunur metni: seçim/referans etiketleri, para, tarih, evet/hayır.</summary>
    public static string Metin(Uygulama app, VarlikTanimi v, string ad, object? deger, Dictionary<string, string>? onbellek)
    {
        if (Bos(deger)) return "";
        if (!v.Alanlar.TryGetValue(ad, out var alan) || (alan.Sanal && alan.Tip == "metin")) return SanalMetin(deger);
        switch (alan.Tip)
        {
            case "secim":
            case "coklusecim":
            case "ref":
            {
                string anahtar = ad + "\u0001" + Convert.ToString(deger, Inv);
                if (onbellek != null && onbellek.TryGetValue(anahtar, out var hazir)) return hazir;
                string sonuc = app.Goster(v.Ad, ad, deger) ?? "";
                if (string.IsNullOrWhiteSpace(sonuc) && alan.Tip == "ref" && !string.IsNullOrEmpty(alan.Referans) && Cevir.Tam(deger) > 0)
                    sonuc = app.GorunumAdi(alan.Referans, Cevir.Tam(deger));
                if (string.IsNullOrWhiteSpace(sonuc)) sonuc = Cevir.Metin(deger);
                if (onbellek != null) onbellek[anahtar] = sonuc;
                return sonuc;
            }
            case "para":
                return Tr.ParaBicim(deger);
            case "tarih":
                return Tr.TarihBicim(deger);
            case "tarihsaat":
                return Tr.TarihSaatBicim(deger);
            case "evethayir":
                return Cevir.Bool(deger) ? "Evet" : "Hayır";
            case "telefon":
                return Tr.TelefonBicim(Cevir.Metin(deger));
            case "tam":
                return Cevir.Tam(deger).ToString(Inv);
            case "ondalik":
                return OndalikMetin(deger);
            case "dosya":
            case "gorsel":
                return string.Join(", ", Dosyalar(deger).Select(Path.GetFileName));
            default:
                return Cevir.Metin(deger);
        }
    }

    private static string SanalMetin(object? deger) => deger switch
    {
        null => "",
        decimal d => d.ToString("#,##0.##", TrKultur),
        double d => d.ToString("#,##0.##", TrKultur),
        float f => f.ToString("#,##0.##", TrKultur),
        bool b => b ? "Evet" : "Hayır",
        IFormattable f => f.ToString(null, Inv),
        _ => Cevir.Metin(deger),
    };

    private static string OndalikMetin(object? deger)
    {
        if (deger is decimal d) return d.ToString("#,##0.##", TrKultur);
        if (deger is double db) return db.ToString("#,##0.##", TrKultur);
        if (deger is long or int) return Convert.ToInt64(deger, Inv).ToString(Inv);
        var s = Cevir.Metin(deger);
        return decimal.TryParse(s, NumberStyles.Number, Inv, out var x) ? x.ToString("#,##0.##", TrKultur) : s;
    }

    /// <summary>Dosya/görsel alanındaki yollar (birden çok yol ; | ya da satır sonuyla ayrılabilir).</summary>
    public static List<string> Dosyalar(object? deger) =>
        Cevir.Metin(deger).Split(new[] { '\n', '\r', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>"alan" ya da "alan OP" anahtarını ayırır.</summary>
    public static (string Alan, string Op) AnahtarAyir(string anahtar)
    {
        var t = anahtar.Trim();
        int bosluk = t.IndexOf(' ');
        return bosluk < 0 ? (t, "=") : (t.Substring(0, bosluk), t.Substring(bosluk + 1).Trim());
    }

    /// <summary>Metin filtre değerini alan tipine göre saklanan değere çevirir.</summary>
    public static object? FiltreDegeri(Alan alan, string? metin)
    {
        if (metin is null) return null;
        if (metin.Contains(',') && alan.Tip is "secim" or "ref")
        {
            // "a,b" → IN (a, b)
            var parcalar = metin.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => SaklanacakDeger(alan, Alan.GirdidenAl(alan, p))).ToArray();
            return parcalar;
        }
        return SaklanacakDeger(alan, Alan.GirdidenAl(alan, metin));
    }

    /// <summary>GirdidenAl sonucunu veritabanındaki biçime getirir (tarihler metin olarak).</summary>
    public static object? SaklanacakDeger(Alan alan, object? d) => d switch
    {
        DateTime t => t.ToString(alan.Tip == "tarih" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        DateTimeOffset t => t.ToString(alan.Tip == "tarih" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        _ => d,
    };

    /// <summary>ek koşulu hedefe VE ile ekler. Aynı anahtar iki yerde varsa eşitlikler kesiştirilir
    /// (kesişim boşsa bos = true); karşılaştırma anahtarları satırlar okunduktan sonra uygulanır.</summary>
    public static void Birlestir(Kosul hedef, Kosul? ek, List<(string Alan, string Op, object? Deger)> sonradan, ref bool bos)
    {
        if (ek is null) return;
        foreach (var kv in ek)
        {
            if (!hedef.ContainsKey(kv.Key))
            {
                hedef[kv.Key] = kv.Value;
                continue;
            }
            var mevcut = hedef[kv.Key];
            if (DegerMetni(mevcut) == DegerMetni(kv.Value)) continue;
            var (ad, op) = AnahtarAyir(kv.Key);
            if (op == "=")
            {
                var b = Kume(kv.Value).Select(DegerMetni).ToHashSet(StringComparer.Ordinal);
                var kesisim = Kume(mevcut).Where(x => b.Contains(DegerMetni(x))).ToList();
                if (kesisim.Count == 0) { bos = true; continue; }
                hedef[kv.Key] = kesisim.Count == 1 ? kesisim[0] : kesisim.ToArray();
            }
            else
            {
                sonradan.Add((ad, op, kv.Value));
            }
        }
    }

    private static List<object?> Kume(object? d) =>
        d is IEnumerable e && d is not string ? e.Cast<object?>().ToList() : new List<object?> { d };

    private static string DegerMetni(object? d) => d switch
    {
        null => "\u0000",
        string s => s,
        bool b => b ? "1" : "0",
        IEnumerable e => string.Join("\u0001", e.Cast<object?>().Select(DegerMetni)),
        IFormattable f => f.ToString(null, Inv),
        _ => d.ToString() ?? "",
    };

    /// <summary>Bellekte uygulanan tek koşul (sanal alan filtreleri ve çakışan karşılaştırmalar).</summary>
    public static bool Saglar(object? satir, string op, object? deger)
    {
        if (deger is IEnumerable e && deger is not string)
        {
            var kume = e.Cast<object?>().Select(x => Cevir.Metin(x)).ToHashSet(StringComparer.Ordinal);
            bool icinde = kume.Contains(Cevir.Metin(satir)) || (satir is not null && satir is not string && SayiMi(satir, out var sx) && kume.Any(k => decimal.TryParse(k, NumberStyles.Number, Inv, out var kx) && kx == sx));
            return op == "!=" ? !icinde : icinde;
        }
        if (deger is null || (deger is string ds && ds.Length == 0 && op is "=" or "!="))
        {
            bool yok = Bos(satir);
            return op == "!=" ? !yok : yok;
        }
        int fark;
        if (SayiMi(satir, out var a) && SayiMi(deger, out var b)) fark = a.CompareTo(b);
        else if (satir is null) return op == "!=";
        else fark = string.CompareOrdinal(Cevir.Metin(satir), Cevir.Metin(deger));
        return op switch
        {
            "=" => fark == 0,
            "!=" => fark != 0,
            ">" => fark > 0,
            ">=" => fark >= 0,
            "<" => fark < 0,
            "<=" => fark <= 0,
            _ => fark == 0,
        };
    }

    private static bool SayiMi(object? d, out decimal sonuc)
    {
        sonuc = 0;
        switch (d)
        {
            case null: return false;
            case bool b: sonuc = b ? 1 : 0; return true;
            case long or int or short or byte or decimal or double or float:
                sonuc = Convert.ToDecimal(d, Inv); return true;
            case string s: return decimal.TryParse(s, NumberStyles.Number, Inv, out sonuc);
            default: return false;
        }
    }

    /// <summary>Ekran görünürken KayitIslemleri.Degisti'ye abone olur; ilgili bir değişiklikte (ve ekran
    /// yeniden gösterildiğinde) yenile çağrılır. Aynı anda gelen duyurular tek yenilemede toplanır.</summary>
    public static void DegisinceYenile(FrameworkElement kok, Func<string, bool> ilgili, Action yenile)
    {
        bool ilkYukleme = true;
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
            KayitIslemleri.Degisti -= isleyici;
            KayitIslemleri.Degisti += isleyici;
            if (!ilkYukleme) yenile();
            ilkYukleme = false;
        };
        kok.Unloaded += (_, _) => KayitIslemleri.Degisti -= isleyici;
    }
}
