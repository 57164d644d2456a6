using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt formu (modal pencere): d.Varsayilan, ön değerler, d.FormOnce, kalem satırları,
/// alan yanında doğrulama hataları. Kaydedilen kaydın id'sini, vazgeçilince null döner.</summary>
public static class FormPenceresi
{
    /// <summary>
    /// Pairs a line-item record with the inputs built from it.
    /// </summary>
    private sealed record KalemSatiri(Kayit Kayit, List<AlanKontrolu> Kontroller);

    /// <summary>Formu açar; yetki yoksa, kayıt bulunamazsa ya da d.FormOnce reddederse Hata fırlatır.</summary>
    public static long? Ac(Uygulama app, string varlik, long? id, Dictionary<string, object?>? onDegerler)
    {
        var v = app.Varlik(varlik);
        if (!app.Kimlik.Izin(varlik, "yaz")) throw new Hata(v.CogulEtiket + " üzerinde değişiklik yetkiniz yok.");

        // --- kaydın başlangıç değerleri ---
        var kayit = id is long mevcutId
            ? app.Bul(varlik, mevcutId) ?? throw new Hata(v.Etiket + " bulunamadı; silinmiş olabilir.")
            : YeniKayit(app, v);
        // Pre-values override both loaded values and defaults, and may carry keys that are not
        // fields.
        foreach (var kv in onDegerler ?? new()) kayit[kv.Key] = kv.Value;
        // FormOnce hooks run after the pre-values, so they see them and may overwrite them. id is
        // null for a new record.
        if (app.Davranis.FormOnceler.TryGetValue(varlik, out var formOnceler))
            foreach (var kanca in formOnceler) kanca(kayit, app, id);

        // --- girdiler ---
        var kontroller = Girdiler(app, v, kayit, null);
        var icerik = Ui.Dikey(16, Ui.Form(Yerlesim(kontroller)));

        // --- kalem satırları ---
        VarlikTanimi? kalemTanimi = v.KalemVarlik is null ? null : app.Varlik(v.KalemVarlik);
        var kalemSatirlari = new List<KalemSatiri>();
        if (kalemTanimi != null)
        {
            var kalemPanel = Ui.Dikey(10);
            void KalemEkle(Kayit kalem)
            {
                // The line item's link field (KalemBag) gets no input.
                var satir = new KalemSatiri(kalem, Girdiler(app, kalemTanimi, kalem, v.KalemBag));
                var kutu = new DockPanel();
                var kaldir = Ui.Buton("Kaldır", "hayalet", "sil", () =>
                {
                    // Removing from both the list and the panel keeps kalemSatirlari in the same
                    // order as the items sent on save. The error index below relies on this.
                    kalemSatirlari.Remove(satir);
                    kalemPanel.Children.Remove(kutu);
                });
                kaldir.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(kaldir, Dock.Right);
                kutu.Children.Add(kaldir);
                kutu.Children.Add(Ui.Form(Yerlesim(satir.Kontroller)));
                kalemSatirlari.Add(satir);
                kalemPanel.Children.Add(kutu);
            }

            if (id is long kayitId)
                foreach (var kalem in app.Kalemler(varlik, kayitId)) KalemEkle(kalem);
            icerik.Children.Add(Ui.Kart(kalemPanel, kalemTanimi.CogulEtiket, Ui.Buton("Satır ekle", "ikincil", "ekle", () => KalemEkle(YeniKayit(app, kalemTanimi)))));
        }

        // --- kaydet: Hata iletisini Kabuk.Diyalog gösterir, pencere açık kalır ---
        long? sonuc = null;
        bool Kaydet()
        {
            // Clears the previous attempt's errors before validating again.
            foreach (var c in kontroller.Concat(kalemSatirlari.SelectMany(s => s.Kontroller))) c.Hata = null;
            // Yeni kayıtta varsayılanlar, ön değerler (alan olmayan anahtarlar da) ve FormOnce'ın eklediği değerler de gider.
            var gonder = id is null ? kayit.Kopya() : new Kayit();
            DegerleriYaz(gonder, kontroller);
            // Values are written into each row's own record, so loaded rows keep their fields that
            // have no inputs.
            var kalemler = kalemTanimi is null ? null : kalemSatirlari.Select(s => DegerleriYaz(s.Kayit, s.Kontroller)).ToList();
            try
            {
                sonuc = app.Kaydet(varlik, gonder, id, kalemler);
            }
            catch (DogrulamaHatasi dh)
            {
                foreach (var (anahtar, mesaj) in dh.Hatalar)
                {
                    // Kalem hatası: "<kalem varlığı>[sıra].alan".
                    var m = Regex.Match(anahtar, @"\[(\d+)\]\.(\w+)$");
                    var yer = m.Success ? kalemSatirlari[int.Parse(m.Groups[1].Value)].Kontroller : kontroller;
                    var c = yer.FirstOrDefault(x => x.Alan.Ad == (m.Success ? m.Groups[2].Value : anahtar));
                    if (c != null) c.Hata = mesaj;
                }
                throw;
            }
            KayitIslemleri.Duyur(varlik);
            return true;
        }

        string baslik = id is long duzenlenenId ? v.Etiket + " düzenle — " + app.GorunumAdi(varlik, duzenlenenId) : "Yeni " + Tr.TrKucuk(v.Etiket);
        var kaydirici = new ScrollViewer
        {
            Content = icerik,
            MaxHeight = SystemParameters.WorkArea.Height * 0.75,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Returns the saved id only when the dialog was confirmed. The dialog is wider when there
        // are line items.
        return Kabuk.Diyalog(baslik, kaydirici, "Kaydet", Kaydet, "Vazgeç", kalemTanimi is null ? 780 : 900) ? sonuc : null;
    }

    /// <summary>Formda girdi olarak gösterilen alanların girdileri (formül, gizli, salt okunur/sanal alanlar ve kalem bağı hariç).</summary>
    private static List<AlanKontrolu> Girdiler(Uygulama app, VarlikTanimi v, Kayit kayit, string? bag) =>
        v.AlanListesi
            .Where(a => string.IsNullOrEmpty(a.Formul) && !a.Gizli && !a.SaltOkunur && a.Ad != bag)
            .Select(a => Ui.AlanGirdisi(app, a, kayit[a.Ad]))
            .ToList();

    private static (UIElement, AlanGenisligi)[] Yerlesim(List<AlanKontrolu> kontroller) =>
        kontroller.Select(c => (c.Girdi, AlanGirdisi.Genislik(c.Alan))).ToArray();

    /// <summary>Girdilerin değerlerini alan tipine çevirip kayda yazar.</summary>
    private static Kayit DegerleriYaz(Kayit k, List<AlanKontrolu> kontroller)
    {
        // Every input value is converted to the field's type before it is written.
        foreach (var c in kontroller) k[c.Alan.Ad] = Alan.GirdidenAl(c.Alan, c.Deger);
        return k;
    }

    /// <summary>Yeni kayıt: şema varsayılanları, ardından d.Varsayilan değerleri.</summary>
    private static Kayit YeniKayit(Uygulama app, VarlikTanimi v)
    {
        var k = new Kayit();
        foreach (var alan in v.AlanListesi)
            if (alan.Varsayilan is not null) k[alan.Ad] = alan.Varsayilan;
        if (app.Davranis.Varsayilanlar.TryGetValue(v.Ad, out var varsayilanlar))
            foreach (var (alan, f) in varsayilanlar) k[alan] = f(app);
        return k;
    }
}
