/*
 * Builds the detail screen of one record, rebuilt whenever any change is announced. Govde loads
 * the record and throws Hata when it is gone, which Ciz turns into an error notice. A masked
 * record gets no edit or delete and loses its MaskeliGizli fields. Its non-empty "_notu" virtual
 * fields are shown as warnings. Field values and line-item cells go through Deger, which picks a
 * badge, link or text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Genel kayıt detayı: alanlar (maskeli kayıtta gizli alanlar yerine sanal notlar), d.DetayEk paneli,
/// kalemler, kayıt işlemleri (d.IslemKosulu), belgeler (d.BelgeKosulu), düzenle/sil.</summary>
public static class DetayEkrani
{
    public static FrameworkElement Olustur(Uygulama app, string varlik, long id)
    {
        var kok = new ContentControl { IsTabStop = false, Focusable = false };
        void Ciz()
        {
            try
            {
                // The whole body is rebuilt, so buttons, fields and line items always reflect the
                // current data.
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
        var k = app.Bul(varlik, id) ?? throw new Hata(v.Etiket + " bulunamadı; silinmiş olabilir.");
        bool maskeli = EkranOrtak.Maskeli(k);
        // Editing and deleting need both an unmasked record and "yaz" permission on the entity.
        bool degistirebilir = !maskeli && app.Kimlik.Izin(varlik, "yaz");
        var ad = app.GorunumAdi(v, k);

        // --- başlık ve düğmeler ---
        var dugmeler = new WrapPanel();
        void Ekle(Button b)
        {
            b.Margin = new Thickness(0, 0, 8, 8);
            dugmeler.Children.Add(b);
        }
        if (degistirebilir)
            Ekle(Ui.Buton("Düzenle", "ana", "duzenle", () => KayitIslemleri.Dene(app, () => FormPenceresi.Ac(app, varlik, id, null))));
        // Operations are checked by their index in the schema list; a refused one gets no button.
        for (int n = 0; n < v.Islemler.Count; n++)
        {
            if (!app.Davranis.IslemAcik(varlik, n, k, app)) continue;
            var islem = v.Islemler[n];
            // The operation's parameters are copied so the schema dictionary is untouched. "v" and
            // "id" override any same-named parameters, and the id is written with invariant
            // digits.
            var parametreler = new Dictionary<string, string>(islem.Parametreler)
            {
                ["v"] = varlik,
                ["id"] = id.ToString(CultureInfo.InvariantCulture),
            };
            Ekle(Ui.Buton(islem.Etiket, "ikincil", islem.Ikon, () => Gezgin.Sayfa(islem.Sayfa, parametreler)));
        }
        // Belgeler maskeli kayıtta da sunulur; belge yazıcıları erişimi kendileri denetler (ör. KVKK formu).
        foreach (var belge in v.Belgeler.Where(b => app.Davranis.BelgeAcik(b.Kod, k, app)))
            Ekle(Ui.Buton(belge.Etiket, "hayalet", "yazdir", () => Gezgin.Yazdir(varlik, id, belge.Kod)));
        if (degistirebilir)
            Ekle(Ui.Buton("Sil", "hayalet", "sil", () => Sil(app, v, id, ad)));

        var yigin = Ui.Dikey(16, Ui.Dikey(8, Ui.Yazi(ad, false, 18, true, true), dugmeler));

        // --- maskeli kayıt: sanal notlar uyarı olarak ---
        if (maskeli)
            foreach (var not in v.AlanListesi.Where(a => a.Sanal && a.Ad.EndsWith("_notu", StringComparison.Ordinal) && !Cevir.NullVeyaBos(k[a.Ad])))
                yigin.Children.Add(Ui.Uyari(Cevir.Metin(k[not.Ad]), "uyari"));

        // --- alanlar ---
        var onbellek = new Dictionary<string, string>();
        // Gizli fields are never shown; MaskeliGizli fields are dropped only for a masked record.
        var alanlar = v.AlanListesi
            .Where(a => !a.Gizli && !(maskeli && v.MaskeliGizli.Contains(a.Ad)))
            .Select(a => new KeyValuePair<string, object>(a.Etiket, Deger(app, v, a.Ad, k[a.Ad], onbellek)));
        yigin.Children.Add(Ui.Kart(Ui.TanimListesi(alanlar, 2), "Bilgiler"));

        // --- d.DetayEk ---
        if (app.Davranis.DetayEkleri.TryGetValue(varlik, out var detayEk) && detayEk(k, app) is UIElement ek)
            yigin.Children.Add(ek);

        // --- kalemler ---
        if (v.KalemVarlik is { } kalemVarlik)
        {
            var kalemTanimi = app.Varlik(kalemVarlik);
            // Each line item becomes a row of its entity's list columns; the card title adds the
            // row count, e.g. "(3)".
            var satirlar = app.Kalemler(varlik, id)
                .Select(kalem => kalemTanimi.ListeSutunlari.Select(s => (object?)Deger(app, kalemTanimi, s, kalem[s], onbellek)).ToArray())
                .ToList();
            yigin.Children.Add(Ui.Kart(Ui.Tablo(EkranOrtak.Sutunlar(kalemTanimi), satirlar, "Kalem yok."),
                kalemTanimi.CogulEtiket + " (" + satirlar.Count + ")"));
        }
        return yigin;
    }

    /// <summary>Detayda ve kalem tablosunda bir değer: seçim rozeti, okunabilen kayda ya da var olan dosyaya
    /// bağlantı, yoksa okunur metin.</summary>
    private static object Deger(Uygulama app, VarlikTanimi v, string ad, object? deger, Dictionary<string, string> onbellek)
    {
        var alan = v.Alanlar[ad];
        var metin = EkranOrtak.Metin(app, v, ad, deger, onbellek);
        // An empty display text shows a dash whatever the field type.
        if (metin.Length == 0) return Ui.Yazi("—", true);
        switch (alan.Tip)
        {
            case "secim":
                return Ui.SecimRozeti(app, v.Ad, ad, deger);
            // When the user may not read the referenced entity, this case is skipped and the value
            // falls to plain text.
            case "ref" when app.Kimlik.Izin(alan.Referans!, "oku"):
                return Ui.Baglanti(metin, () => Gezgin.Ac(alan.Referans!, Cevir.Tam(deger)));
            case "dosya" or "gorsel":
                var yol = app.DosyaYolu(Cevir.Metin(deger));
                // A missing file gives plain text with " (dosya bulunamadı)" instead of a link.
                return File.Exists(yol) ? Ui.Baglanti(metin, () => Ileti.Baglanti(yol)) : metin + " (dosya bulunamadı)";
            default:
                return metin;
        }
    }

    private static void Sil(Uygulama app, VarlikTanimi v, long id, string ad)
    {
        // Deletion runs only after confirmation. The change is announced and the list opened only
        // when the delete succeeded.
        if (Ileti.Sor(ad + " kaydı silinsin mi? Bu işlem geri alınamaz.", v.Etiket + " sil", "Sil", "Vazgeç")
            && KayitIslemleri.Dene(app, () => app.Sil(v.Ad, id)))
        {
            KayitIslemleri.Duyur(v.Ad);
            Gezgin.Liste(v.Ad);
        }
    }
}
