/*
 * Builds the settings page. It has a firm card with fixed setting keys and a card of the schema's
 * sector settings stored as "sektor_"+key, and the manager also gets a user table. For others the
 * forms are disabled, have no save button and a notice is shown on top. Each card's "Kaydet"
 * writes all of that card's inputs at once and then rebuilds the page.
 */
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Built-in page "__ayarlar": firm details, the schema's sector settings (stored as "sektor_" + key)
/// and the users. Only the manager changes them.
/// </summary>
public static class Ayarlar
{
    public static object Olustur(Uygulama app, SayfaBaglami b)
    {
        // Only the exact role code "yonetici" counts as manager.
        bool yonetici = app.Kimlik.Rol == "yonetici";
        var firma = app.Sektor.FirmaEtiketi;
        var firmaAlanlari = new[]
        {
            ("firma_adi", firma + " adı"), ("firma_adres", "Adres"), ("firma_telefon", "Telefon"), ("firma_eposta", "E-posta"),
            ("firma_vergi_dairesi", "Vergi dairesi"), ("firma_vergi_no", "Vergi no"), ("firma_iban", "IBAN"),
        };
        // For a sector setting with no stored value, the schema default is both the starting value
        // and part of the label. The label part is added only when the default is not empty.
        return new SayfaIcerigi(Ui.Dikey(18,
            yonetici ? null : Ui.Uyari("Ayarları yalnız yönetici değiştirebilir.", "bilgi"),
            Bolum(app, b, firma + " bilgileri", yonetici,
                firmaAlanlari.Select(a => (a.Item1, new Alan { Ad = a.Item1, Etiket = a.Item2 }, app.Ayar(a.Item1)))),
            Bolum(app, b, "Uygulama ayarları", yonetici, app.Sema.Ayarlar.Select(t => ("sektor_" + t.Anahtar,
                new Alan { Ad = t.Anahtar, Etiket = t.Etiket + (t.Varsayilan.Length == 0 ? "" : " (varsayılan: " + t.Varsayilan + ")"), Tip = t.Tip },
                (string?)(app.Ayar("sektor_" + t.Anahtar) ?? t.Varsayilan)))),
            yonetici ? KullaniciBolumu(app, b) : null), "Ayarlar");
    }

    /// <summary>A card of setting inputs; the manager saves them with "Kaydet" (an empty one is removed).</summary>
    private static UIElement Bolum(Uygulama app, SayfaBaglami b, string baslik, bool yonetici, IEnumerable<(string Anahtar, Alan Alan, string? Deger)> ayarlar)
    {
        // The stored text is turned into the input's value by the field type. The list is
        // materialised so the save closure reads the same controls that are shown.
        var kontroller = ayarlar.Select(a => (a.Anahtar, Kontrol: Ui.AlanGirdisi(app, a.Alan, Alan.GirdidenAl(a.Alan, a.Deger)))).ToList();
        var form = Ui.Form(kontroller.Select(k => (k.Kontrol.Girdi, AlanGenisligi.Yarim)).ToArray());
        // Disabling the form disables every input inside it for non-managers.
        form.IsEnabled = yonetici;
        var kaydet = !yonetici ? null : Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            // When Dene reports failure, no toast is shown and the page is not rebuilt.
            if (!KayitIslemleri.Dene(app, () =>
            {
                foreach (var (anahtar, k) in kontroller)
                {
                    // Values are trimmed, so "  " becomes "" and is written as null, which removes
                    // the setting.
                    var d = Cevir.Metin(k.Deger).Trim();
                    app.AyarYaz(anahtar, d.Length == 0 ? null : d);
                }
            })) return;
            Bildirim.Basari("Ayarlar kaydedildi", baslik + " güncellendi.");
            b.Yenile();
        });
        return Ui.Kart(Ui.Dikey(12, form, kaydet), baslik);
    }

    // --- Users ------------------------------------------------------------------

    private static UIElement KullaniciBolumu(Uygulama app, SayfaBaglami b)
    {
        // The number is what a sector card (e.g. danisman.kullanici_id) links a user by.
        var satirlar = app.Kullanicilar().Select(k => new object?[]
        {
            k.Metin("id"), k.Metin("ad"), k.Metin("eposta"), app.Sema.RolAdlari.GetValueOrDefault(k.Metin("rol"), k.Metin("rol")),
        });
        // The role column shows the schema's display name for the role code, or the raw code when
        // it has none.
        var tablo = Ui.Tablo(new TabloSutunu[] { "No", "Ad", "E-posta", "Rol" }, satirlar, "Kullanıcı yok.");
        return Ui.Kart(tablo, "Kullanıcılar", Ui.Buton("Yeni kullanıcı", "ikincil", "ekle", () => YeniKullanici(app, b)));
    }

    /// <summary>
    /// Asks for name, e-mail, temporary password and role in a dialog, defaulting to role
    /// "danisman". The user is created in the dialog's confirm callback. The toast and refresh
    /// follow only when the dialog reports success, and a missing role selection is passed as "".
    /// </summary>
    private static void YeniKullanici(Uygulama app, SayfaBaglami b)
    {
        var ad = Ui.Metin("Ad soyad", null, null, true);
        var eposta = Ui.Metin("E-posta", null, "ad@ofis.com", true);
        var sifre = Kabuk.Sifre();
        var rol = Ui.Secim("Rol", app.Sema.RolAdlari, "danisman");
        if (!Kabuk.Diyalog("Yeni kullanıcı", Ui.Dikey(10, ad, eposta, Kabuk.Etiketli("Geçici şifre", sifre), rol), "Oluştur",
            () => { app.KullaniciOlustur(ad.Deger, eposta.Deger, sifre.Password, rol.SeciliDeger ?? ""); return true; })) return;
        Bildirim.Basari("Kullanıcı oluşturuldu", ad.Deger.Trim());
        b.Yenile();
    }
}
