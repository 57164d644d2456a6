using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt formu (modal pencere): d.Varsayilan, ön değerler, d.FormOnce, kalem satırları,
/// alan yanında doğrulama hataları. Kaydedilen kaydın id'sini, vazgeçilince null döner.</summary>
public static class FormPenceresi
{
    private sealed class KalemSatiri
    {
        public required Kayit Orijinal { get; init; }
        public required List<AlanKontrolu> Kontroller { get; init; }
        public required FrameworkElement Kutu { get; init; }
    }

    public static long? Ac(Uygulama app, string varlik, long? id, Dictionary<string, object?>? onDegerler)
    {
        var v = app.Varlik(varlik);
        if (id is <= 0) id = null;
        if (!app.Kimlik.Izin(varlik, "yaz"))
        {
            Ileti.Hata(v.CogulEtiket + " üzerinde değişiklik yetkiniz yok.");
            return null;
        }

        // --- kaydın başlangıç değerleri ---
        Kayit kayit;
        if (id is long mevcutId)
        {
            var bulunan = app.Bul(varlik, mevcutId);
            if (bulunan is null)
            {
                Ileti.Hata(v.Etiket + " bulunamadı; silinmiş olabilir.");
                return null;
            }
            kayit = bulunan;
        }
        else
        {
            kayit = YeniKayit(app, v);
        }
        if (onDegerler != null)
            foreach (var kv in onDegerler) kayit[kv.Key] = kv.Value;

        // --- d.FormOnce: Hata formu açtırmaz ---
        if (app.Davranis.FormOnceler.TryGetValue(varlik, out var formOnceler))
        {
            try
            {
                foreach (var kanca in formOnceler) kanca(kayit, app, id);
            }
            catch (Hata h)
            {
                Ileti.Hata(h.Message);
                return null;
            }
        }

        // --- girdiler ---
        var kontroller = new List<AlanKontrolu>();
        foreach (var alan in v.AlanListesi)
        {
            if (!FormdaMi(alan)) continue;
            kontroller.Add(Ui.AlanGirdisi(app, alan, kayit[alan.Ad]));
        }

        var icerik = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        var hataYeri = new ContentControl { IsTabStop = false, Focusable = false };
        icerik.Children.Add(hataYeri);
        var form = kontroller.Count > 0
            ? Ui.Form(kontroller.Select(c => ((UIElement)c.Girdi, AlanGirdisi.Genislik(c.Alan))).ToArray())
            : Ui.Yazi("Bu kayıtta formdan girilen alan yok.", true);
        icerik.Children.Add(form);

        // --- kalem satırları ---
        VarlikTanimi? cv = string.IsNullOrEmpty(v.KalemVarlik) ? null : app.Varlik(v.KalemVarlik);
        var kalemSatirlari = new List<KalemSatiri>();
        var kalemPanel = new StackPanel();
        if (cv != null)
        {
            void KalemEkle(Kayit kalem)
            {
                var satirKontrolleri = cv.AlanListesi
                    .Where(a => a.Ad != v.KalemBag && FormdaMi(a))
                    .Select(a => Ui.AlanGirdisi(app, a, kalem[a.Ad]))
                    .ToList();
                var kutu = new Border
                {
                    BorderThickness = new Thickness(1),
                    BorderBrush = Tema.Cizgi,
                    Background = Tema.Yuzey,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 10, 12, 6),
                    Margin = new Thickness(0, 0, 0, 10),
                };
                KalemSatiri? satir = null;
                var kaldir = Ui.Buton("Kaldır", "hayalet", "sil", () =>
                {
                    if (satir is null) return;
                    kalemSatirlari.Remove(satir);
                    kalemPanel.Children.Remove(satir.Kutu);
                }, "Bu satırı kaldırır");
                kaldir.VerticalAlignment = VerticalAlignment.Top;
                kaldir.Margin = new Thickness(10, 0, 0, 0);
                var ic = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(kaldir, Dock.Right);
                ic.Children.Add(kaldir);
                ic.Children.Add(satirKontrolleri.Count > 0
                    ? Ui.Form(satirKontrolleri.Select(c => ((UIElement)c.Girdi, AlanGirdisi.Genislik(c.Alan))).ToArray())
                    : Ui.Yazi("Satır", true));
                kutu.Child = ic;
                satir = new KalemSatiri { Orijinal = kalem, Kontroller = satirKontrolleri, Kutu = kutu };
                kalemSatirlari.Add(satir);
                kalemPanel.Children.Add(kutu);
            }

            if (id is long kid)
                foreach (var kalem in app.Kalemler(varlik, kid)) KalemEkle(kalem.Kopya());

            var kalemBaslik = new DockPanel { Margin = new Thickness(0, 18, 0, 10), LastChildFill = true };
            var ekle = Ui.Buton("Satır ekle", "ikincil", "ekle", () => KalemEkle(YeniKayit(app, cv)));
            DockPanel.SetDock(ekle, Dock.Right);
            kalemBaslik.Children.Add(ekle);
            var kb = Ui.Yazi(string.IsNullOrWhiteSpace(cv.CogulEtiket) ? "Kalemler" : cv.CogulEtiket, false, 15, true);
            kb.VerticalAlignment = VerticalAlignment.Center;
            kalemBaslik.Children.Add(kb);
            icerik.Children.Add(kalemBaslik);
            icerik.Children.Add(kalemPanel);
        }

        // --- pencere ---
        string baslik = id is long bid
            ? v.Etiket + " düzenle — " + app.GorunumAdi(varlik, bid)
            : "Yeni " + EkranOrtak.Kucuk(v.Etiket);
        var pencere = new Window
        {
            Title = baslik,
            Width = cv != null ? 900 : 780,
            MinWidth = 480,
            MinHeight = 260,
            SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height * 0.92),
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                    ?? Application.Current?.MainWindow;
        if (sahip != null && sahip != pencere && sahip.IsVisible)
        {
            pencere.Owner = sahip;
            pencere.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        var kaydirici = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = icerik,
        };

        long? sonuc = null;
        var vazgec = Ui.Buton("Vazgeç", "hayalet", null, () => pencere.Close());
        vazgec.IsCancel = true;
        vazgec.Margin = new Thickness(0, 0, 8, 0);
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () => Kaydet(), "Kaydet (Ctrl+S)");
        var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        dugmeler.Children.Add(vazgec);
        dugmeler.Children.Add(kaydet);
        var alt = new Border
        {
            Padding = new Thickness(20, 12, 20, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = Tema.Cizgi,
            Child = dugmeler,
        };
        var ust = Ui.Yazi(baslik, false, 18, true, true);
        ust.Margin = new Thickness(20, 16, 20, 0);
        var duzen = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        duzen.Children.Add(ust);
        duzen.Children.Add(alt);
        duzen.Children.Add(kaydirici);
        pencere.Content = duzen;

        pencere.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
                Kaydet();
            }
        };
        pencere.Loaded += (_, _) => form.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));

        void Kaydet()
        {
            foreach (var c in kontroller) c.Hata = null;
            foreach (var s in kalemSatirlari)
                foreach (var c in s.Kontroller) c.Hata = null;
            hataYeri.Content = null;

            var gonder = new Kayit();
            if (id is null)
            {
                // Yeni kayıt: varsayılanlar, ön değerler (alan olmayan anahtarlar da) ve FormOnce'ın eklediği değerler.
                var sanallar = Sanallar(app, varlik);
                foreach (var kv in kayit)
                {
                    if (sanallar.Contains(kv.Key) || kv.Key == "pp_erisim") continue;
                    // Ön değerler metin olarak da gelebilir; şema alanları tipine çevrilir.
                    gonder[kv.Key] = v.Alanlar.TryGetValue(kv.Key, out var alan) && kv.Value is string
                        ? EkranOrtak.SaklanacakDeger(alan, Alan.GirdidenAl(alan, kv.Value))
                        : kv.Value;
                }
            }
            else if (onDegerler != null)
            {
                foreach (var kv in onDegerler) gonder[kv.Key] = kv.Value;
            }
            foreach (var c in kontroller) gonder[c.Alan.Ad] = Deger(c);

            List<Kayit>? kalemler = null;
            if (cv != null)
            {
                var cSanallar = Sanallar(app, cv.Ad);
                kalemler = new List<Kayit>();
                foreach (var s in kalemSatirlari)
                {
                    var k = new Kayit();
                    foreach (var kv in s.Orijinal)
                        if (!cSanallar.Contains(kv.Key)) k[kv.Key] = kv.Value;
                    foreach (var c in s.Kontroller) k[c.Alan.Ad] = Deger(c);
                    // Dokunulmamış boş yeni satır kaydedilmez.
                    if (k.Id == 0 && s.Kontroller.All(c => Cevir.Bos(k[c.Alan.Ad]))) continue;
                    kalemler.Add(k);
                }
            }

            long kaydedilen;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                kaydedilen = app.Kaydet(varlik, gonder, id, kalemler);
            }
            catch (DogrulamaHatasi dh)
            {
                Mouse.OverrideCursor = null;
                var kalan = new List<string>();
                foreach (var (anahtar, mesaj) in dh.Hatalar)
                    if (!HataYerlestir(anahtar, mesaj)) kalan.Add(mesaj);
                var ozet = kalan.Count > 0
                    ? string.Join("\n", kalan)
                    : "Kaydedilemedi: işaretli alanları düzeltin.";
                hataYeri.Content = Bosluklu(Ui.Uyari(ozet, "hata"));
                kaydirici.ScrollToTop();
                return;
            }
            catch (Hata h)
            {
                Mouse.OverrideCursor = null;
                hataYeri.Content = Bosluklu(Ui.Uyari(h.Message, "hata"));
                kaydirici.ScrollToTop();
                Ileti.Hata(h.Message);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            sonuc = kaydedilen;
            KayitIslemleri.Duyur(varlik);
            pencere.DialogResult = true;
        }

        bool HataYerlestir(string anahtar, string mesaj)
        {
            var ana = kontroller.FirstOrDefault(c => c.Alan.Ad == anahtar);
            if (ana != null)
            {
                ana.Hata = mesaj;
                return true;
            }
            // Kalem hatası: "kalemler[1].alan", "kalem.1.alan", "1.alan" gibi anahtarlar.
            var m = Regex.Match(anahtar, @"(\d+)\D+([A-Za-z_][A-Za-z0-9_]*)$");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var sira) && sira >= 0 && sira < kalemSatirlari.Count)
            {
                var c = kalemSatirlari[sira].Kontroller.FirstOrDefault(x => x.Alan.Ad == m.Groups[2].Value);
                if (c != null)
                {
                    c.Hata = mesaj;
                    return true;
                }
            }
            return false;
        }

        return pencere.ShowDialog() == true ? sonuc : null;
    }

    /// <summary>Formda girdi olarak gösterilen alan mı (formül, gizli ve sistem alanları hariç).</summary>
    private static bool FormdaMi(Alan alan) => string.IsNullOrEmpty(alan.Formul) && !alan.Gizli && !alan.SaltOkunur && !alan.Sanal;

    /// <summary>Yeni kayıt: şema varsayılanları, ardından d.Varsayilan değerleri.</summary>
    private static Kayit YeniKayit(Uygulama app, VarlikTanimi v)
    {
        var k = new Kayit();
        foreach (var alan in v.AlanListesi)
            if (alan.Varsayilan is not null) k[alan.Ad] = alan.Varsayilan;
        if (app.Davranis.Varsayilanlar.TryGetValue(v.Ad, out var varsayilanlar))
        {
            foreach (var (alan, f) in varsayilanlar)
            {
                try { k[alan] = f(app); }
                catch (Hata) { /* varsayılan hesaplanamazsa alan boş kalır */ }
            }
        }
        return k;
    }

    /// <summary>Saklanmayan alanlar: d.Sanal kayıtları ve şemada Sanal işaretli alanlar.</summary>
    private static HashSet<string> Sanallar(Uygulama app, string varlik)
    {
        var s = app.Davranis.Sanallar.TryGetValue(varlik, out var d) ? d.Keys.ToHashSet(StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in app.Varlik(varlik).AlanListesi)
            if (a.Sanal) s.Add(a.Ad);
        return s;
    }

    /// <summary>Girdi değerini saklanacak değere çevirir (tarihler metin).</summary>
    private static object? Deger(AlanKontrolu c) => EkranOrtak.SaklanacakDeger(c.Alan, Alan.GirdidenAl(c.Alan, c.Deger));

    private static UIElement Bosluklu(UIElement e)
    {
        if (e is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 0, 12);
        return e;
    }
}
