using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Genel kayıt detayı: alanlar (maskeli kayıtta gizli alanlar hariç), d.DetayEk paneli, kalemler,
/// kayıt işlemleri (d.IslemKosulu), belgeler (d.BelgeKosulu), düzenle/sil, değişiklik geçmişi.</summary>
public static class DetayEkrani
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static FrameworkElement Olustur(Uygulama app, string varlik, long id)
    {
        var kok = new ContentControl { IsTabStop = false, Focusable = false };
        void Ciz()
        {
            try
            {
                kok.Content = Govde(app, varlik, id);
            }
            catch (Hata h)
            {
                kok.Content = Ui.Uyari(h.Message, "hata");
            }
        }
        Ciz();
        // Detay panelleri ilişkili kayıtları da gösterdiği için her duyuruda yenilenir.
        EkranOrtak.DegisinceYenile(kok, _ => true, Ciz);
        return kok;
    }

    private static UIElement Govde(Uygulama app, string varlik, long id)
    {
        var v = app.Varlik(varlik);
        var k = app.Bul(varlik, id);
        if (k is null)
        {
            return Ui.Kart(Ui.Bos(v.Etiket + " bulunamadı; silinmiş olabilir.", string.IsNullOrEmpty(v.Ikon) ? "liste" : v.Ikon,
                Ui.Buton(v.CogulEtiket + " listesine dön", "ikincil", "liste", () => Gezgin.Liste(varlik))));
        }

        bool maskeli = EkranOrtak.Maskeli(k);
        bool yazabilir = app.Kimlik.Izin(varlik, "yaz");
        var yigin = Ui.Dikey(16);

        // --- başlık ve düğmeler ---
        var dugmeler = new WrapPanel();
        void Ekle(UIElement? e)
        {
            if (e is null) return;
            if (e is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 8);
            dugmeler.Children.Add(e);
        }
        if (yazabilir && !maskeli)
            Ekle(Ui.Buton("Düzenle", "ana", "duzenle", () => FormPenceresi.Ac(app, varlik, id, null)));
        for (int n = 0; n < v.Islemler.Count; n++)
        {
            var islem = v.Islemler[n];
            if (app.Davranis.IslemKosullari.TryGetValue((varlik, n), out var kosul) && !Izinli(() => kosul(k, app)))
                continue;
            var parametreler = new Dictionary<string, string>(islem.Parametreler ?? new Dictionary<string, string>(), StringComparer.Ordinal)
            {
                ["v"] = varlik,
                ["id"] = id.ToString(Inv),
            };
            Ekle(Ui.Buton(islem.Etiket, "ikincil", string.IsNullOrEmpty(islem.Ikon) ? null : islem.Ikon,
                () => Gezgin.Sayfa(islem.Sayfa, parametreler)));
        }
        // Belgeler maskeli kayıtta da sunulur; belge yazıcıları erişimi kendileri denetler (ör. KVKK formu).
        foreach (var belge in v.Belgeler)
        {
            if (app.Davranis.BelgeKosullari.TryGetValue(belge.Kod, out var bk) && !Izinli(() => bk(k, app)))
                continue;
            var kod = belge.Kod;
            Ekle(Ui.Buton(belge.Etiket, "hayalet", "yazdir", () => Gezgin.Yazdir(varlik, id, kod), "Belgeyi PDF olarak hazırlar"));
        }
        if (yazabilir && !maskeli)
            Ekle(Ui.Buton("Sil", "hayalet", "sil", () => Sil(app, v, id)));

        var baslik = Ui.Yazi(app.GorunumAdi(varlik, id), false, 18, true, true);
        baslik.Margin = new Thickness(0, 0, 0, 8);
        var ust = Ui.Dikey(0, baslik);
        if (dugmeler.Children.Count > 0) ust.Children.Add(dugmeler);
        yigin.Children.Add(ust);

        // --- maskeli kayıt: sanal notlar uyarı olarak ---
        if (maskeli)
        {
            var notlar = app.Davranis.Sanallar.TryGetValue(varlik, out var sanallar)
                ? sanallar.Keys.Where(a => a.EndsWith("_notu", StringComparison.Ordinal)).ToList()
                : new List<string>();
            foreach (var not in notlar)
            {
                var metin = Cevir.Metin(k[not]).Trim();
                if (metin.Length > 0) yigin.Children.Add(Ui.Uyari(metin, "uyari"));
            }
            if (notlar.Count == 0 && v.MaskeliGizli.Count > 0)
                yigin.Children.Add(Ui.Uyari("Bu kayıt size kısıtlı gösteriliyor; bazı alanlar gizlidir.", "uyari"));
        }

        // --- alanlar ---
        yigin.Children.Add(Ui.Kart(Ui.TanimListesi(Alanlar(app, v, k, maskeli), 2), "Bilgiler"));

        // --- d.DetayEk ---
        if (app.Davranis.DetayEkleri.TryGetValue(varlik, out var detayEk))
        {
            try
            {
                if (detayEk(k, app) is UIElement ek) yigin.Children.Add(ek);
            }
            catch (Hata h)
            {
                yigin.Children.Add(Ui.Uyari(h.Message, "hata"));
            }
            catch (Exception e)
            {
                // A faulty sector panel must not take the whole record screen down.
                yigin.Children.Add(Ui.Uyari("Ek panel gösterilemedi: " + e.Message, "hata"));
            }
        }

        // --- kalemler ---
        if (!string.IsNullOrEmpty(v.KalemVarlik))
            yigin.Children.Add(KalemTablosu(app, v, id));

        // --- değişiklik geçmişi ---
        yigin.Children.Add(Gecmis(app, varlik, id, maskeli));
        return yigin;
    }

    private static bool Izinli(Func<bool> kosul)
    {
        try { return kosul(); }
        catch (Hata) { return false; }
    }

    private static List<KeyValuePair<string, object>> Alanlar(Uygulama app, VarlikTanimi v, Kayit k, bool maskeli)
    {
        var liste = new List<KeyValuePair<string, object>>();
        var onbellek = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var alan in v.AlanListesi)
        {
            if (alan.Gizli || IcAlan(alan.Ad)) continue;
            if (maskeli && v.MaskeliGizli.Contains(alan.Ad)) continue;
            liste.Add(new(alan.Etiket, Deger(app, v, alan, k, onbellek)));
        }
        // Listede gösterilen sanal alanlar da (iç kullanım alanları hariç) bilgi olarak eklenir.
        foreach (var ad in v.ListeSutunlari)
        {
            if (v.Alanlar.ContainsKey(ad) || IcAlan(ad)) continue;
            if (maskeli && v.MaskeliGizli.Contains(ad)) continue;
            if (!k.Var(ad)) continue;
            var metin = EkranOrtak.Metin(app, v, ad, k[ad], onbellek);
            liste.Add(new(EkranOrtak.Etiket(v, ad), metin.Length > 0 ? metin : Ui.Yazi("—", true)));
        }
        return liste;
    }

    /// <summary>Erişim işareti ve maskeli kayıt notları alan olarak gösterilmez (notlar uyarı olur).</summary>
    private static bool IcAlan(string ad) => ad == "pp_erisim" || ad.EndsWith("_notu", StringComparison.Ordinal);

    /// <summary>Detayda bir alanın değeri: rozet, bağlantı, sarılan metin ya da düz metin.</summary>
    private static object Deger(Uygulama app, VarlikTanimi v, Alan alan, Kayit k, Dictionary<string, string> onbellek)
    {
        var deger = k[alan.Ad];
        if (EkranOrtak.Bos(deger)) return Ui.Yazi("—", true);
        switch (alan.Tip)
        {
            case "secim":
                return Ui.SecimRozeti(app, v.Ad, alan.Ad, deger);
            case "ref":
            {
                var metin = EkranOrtak.Metin(app, v, alan.Ad, deger, onbellek);
                long rid = Cevir.Tam(deger);
                var hedef = alan.Referans;
                if (!string.IsNullOrEmpty(hedef) && rid > 0 && app.Kimlik.Izin(hedef, "oku") && app.Sema.Varliklar.Any(x => x.Ad == hedef))
                {
                    var b = Ui.Baglanti(metin, () => Gezgin.Ac(hedef, rid));
                    b.HorizontalAlignment = HorizontalAlignment.Left;
                    return b;
                }
                return metin;
            }
            case "uzunmetin":
                return Ui.Yazi(Cevir.Metin(deger), false, 13, false, true);
            case "gorsel":
            case "dosya":
                return Dosyalar(app, alan, deger);
            default:
                return EkranOrtak.Metin(app, v, alan.Ad, deger, onbellek);
        }
    }

    private static UIElement Dosyalar(Uygulama app, Alan alan, object? deger)
    {
        var panel = new WrapPanel();
        foreach (var yol in EkranOrtak.Dosyalar(deger))
        {
            string tam = app.DosyaYolu(yol);
            bool mevcut = File.Exists(tam);
            if (alan.Tip == "gorsel" && mevcut && Gorsel(tam) is { } resim)
            {
                resim.Margin = new Thickness(0, 0, 8, 4);
                resim.Cursor = System.Windows.Input.Cursors.Hand;
                resim.ToolTip = Path.GetFileName(yol);
                resim.MouseLeftButtonUp += (_, _) => Ileti.Baglanti(tam);
                panel.Children.Add(resim);
                continue;
            }
            UIElement oge = mevcut
                ? Ui.Baglanti(Path.GetFileName(yol), () => Ileti.Baglanti(tam))
                : Ui.Yazi(Path.GetFileName(yol) + " (dosya bulunamadı)", true);
            if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 10, 4);
            panel.Children.Add(oge);
        }
        return panel;
    }

    private static Image? Gorsel(string yol)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad; // dosya kilitlenmesin
            bmp.DecodePixelWidth = 240;
            bmp.UriSource = new Uri(yol, UriKind.Absolute);
            bmp.EndInit();
            bmp.Freeze();
            return new Image { Source = bmp, MaxHeight = 120, MaxWidth = 240, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static UIElement KalemTablosu(Uygulama app, VarlikTanimi v, long id)
    {
        var cv = app.Varlik(v.KalemVarlik!);
        var sutunlar = KalemSutunlari(v, cv);
        var onbellek = new Dictionary<string, string>(StringComparer.Ordinal);
        var satirlar = new List<object?[]>();
        foreach (var kalem in app.Kalemler(v.Ad, id))
        {
            var satir = new object?[sutunlar.Count];
            for (int i = 0; i < sutunlar.Count; i++)
            {
                var ad = sutunlar[i];
                var deger = kalem[ad];
                if (cv.Alanlar.TryGetValue(ad, out var alan) && !EkranOrtak.Bos(deger))
                {
                    if (alan.Tip == "secim") { satir[i] = Ui.SecimRozeti(app, cv.Ad, ad, deger); continue; }
                    if (alan.Tip == "ref" && !string.IsNullOrEmpty(alan.Referans) && Cevir.Tam(deger) > 0 && app.Kimlik.Izin(alan.Referans, "oku"))
                    {
                        var hedef = alan.Referans;
                        long rid = Cevir.Tam(deger);
                        satir[i] = Ui.Baglanti(EkranOrtak.Metin(app, cv, ad, deger, onbellek), () => Gezgin.Ac(hedef, rid));
                        continue;
                    }
                }
                satir[i] = EkranOrtak.Metin(app, cv, ad, deger, onbellek);
            }
            satirlar.Add(satir);
        }
        var basliklar = sutunlar.Select(s => EkranOrtak.SayisalMi(cv, s)
            ? new TabloSutunu(EkranOrtak.Etiket(cv, s), true)
            : new TabloSutunu(EkranOrtak.Etiket(cv, s))).ToList();
        var baslik = (string.IsNullOrWhiteSpace(cv.CogulEtiket) ? "Kalemler" : cv.CogulEtiket) + " (" + satirlar.Count + ")";
        return Ui.Kart(Ui.Tablo(basliklar, satirlar, null, null, "Kalem yok.", true, null, false), baslik);
    }

    /// <summary>Kalem tablosunun sütunları: alt varlığın liste sütunları ya da bağ alanı ve gizliler dışındaki alanlar.</summary>
    internal static List<string> KalemSutunlari(VarlikTanimi v, VarlikTanimi cv)
    {
        var liste = cv.ListeSutunlari.Where(s => s != v.KalemBag && !(cv.Alanlar.TryGetValue(s, out var a) && a.Gizli)).ToList();
        if (liste.Count == 0)
            liste = cv.AlanListesi.Where(a => a.Ad != v.KalemBag && !a.Gizli).Select(a => a.Ad).ToList();
        return liste;
    }

    private static UIElement Gecmis(Uygulama app, string varlik, long id, bool maskeli)
    {
        var satirlar = new List<object?[]>();
        foreach (var r in app.Db.Satirlar(
            "SELECT `tarih`, `kullanici_ad`, `islem`, `ozet` FROM `sistem_kayit` WHERE `varlik` = ? AND `kayit_id` = ? ORDER BY `id` DESC LIMIT 20",
            varlik, id))
        {
            var islem = r.Metin("islem");
            // Özetler alan değerlerini (eski → yeni) içerir; maskeli kayıtta gösterilmez.
            object ozet = maskeli ? "***" : Ui.Yazi(r.Metin("ozet"), false, 12.5, false, true);
            satirlar.Add(new object?[] { Tr.TarihSaatBicim(r["tarih"]), r.Metin("kullanici_ad"), IslemAdi(islem), ozet });
        }
        return Ui.Kart(Ui.Tablo(new TabloSutunu[]
            {
                new("Tarih"), new("Kullanıcı"), new("İşlem"), new("Özet", false, "3*"),
            }, satirlar, null, null, "Bu kayıt için geçmiş yok.", true, null, true), "Değişiklik geçmişi");
    }

    private static string IslemAdi(string islem) => islem switch
    {
        "ekle" => "Oluşturma",
        "guncelle" => "Güncelleme",
        "sil" => "Silme",
        "disa" => "Dışa aktarım",
        "yazdir" => "Yazdırma",
        _ => islem,
    };

    private static void Sil(Uygulama app, VarlikTanimi v, long id)
    {
        var ad = app.GorunumAdi(v.Ad, id);
        if (!Ileti.Sor(ad + " kaydı silinsin mi? Bu işlem geri alınamaz.", v.Etiket + " sil", "Sil", "Vazgeç")) return;
        if (KayitIslemleri.Dene(app, () => app.Sil(v.Ad, id)))
        {
            KayitIslemleri.Duyur(v.Ad);
            Gezgin.Liste(v.Ad);
        }
    }
}
