using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Built-in page "__ayarlar": firm details, the schema's sector settings (stored as "sektor_" + key),
/// users (manager only), the own password and the data file.
/// </summary>
public static class Ayarlar
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly Dictionary<string, string> VarsayilanRolAdlari = new()
    {
        ["yonetici"] = "Yönetici",
        ["danisman"] = "Danışman",
        ["asistan"] = "Asistan",
        ["muhasebe"] = "Muhasebe",
    };

    public static object Olustur(Uygulama app, SayfaBaglami b)
    {
        bool yonetici = app.Kimlik.Rol == "yonetici";
        var govde = Ui.Dikey(18);
        if (!yonetici)
            govde.Children.Add(Ui.Uyari("Ofis ve sektör ayarlarını yalnız yönetici değiştirebilir.", "bilgi"));
        govde.Children.Add(FirmaBolumu(app, b, yonetici));
        if (app.Sema.Ayarlar.Count > 0) govde.Children.Add(SektorBolumu(app, b, yonetici));
        if (yonetici) govde.Children.Add(KullaniciBolumu(app, b));
        return new SayfaIcerigi(govde, "Ayarlar")
        {
            AltBaslik = app.Sektor.Marka.Ad + " " + app.Sektor.Marka.Surum + " · " + (app.Ayar("firma_adi") ?? ""),
        };
    }

    /// <summary>Label of a role code (schema RolAdlari, else a built-in name).</summary>
    internal static string RolAdi(Uygulama app, string? rol)
    {
        if (string.IsNullOrEmpty(rol)) return "";
        if (app.Sema.RolAdlari.TryGetValue(rol, out var ad) && !string.IsNullOrWhiteSpace(ad)) return ad;
        return VarsayilanRolAdlari.TryGetValue(rol, out var v) ? v : Gezgin.Guzellestir(rol);
    }

    private static List<KeyValuePair<string, string>> Roller(Uygulama app)
    {
        var kodlar = new List<string> { "yonetici" };
        foreach (var r in app.Sema.Roller.Keys) if (!kodlar.Contains(r)) kodlar.Add(r);
        foreach (var r in app.Sema.RolAdlari.Keys) if (!kodlar.Contains(r)) kodlar.Add(r);
        return kodlar.Select(k => new KeyValuePair<string, string>(k, RolAdi(app, k))).ToList();
    }

    // --- Firm ---------------------------------------------------------------

    private static UIElement FirmaBolumu(Uygulama app, SayfaBaglami b, bool duzenle)
    {
        var firma = app.Sektor.FirmaEtiketi;
        var alanlar = new (string Anahtar, string Etiket, string? Ipucu)[]
        {
            ("firma_adi", firma + " adı", app.Sektor.FirmaOrnegi),
            ("firma_adres", "Adres", null),
            ("firma_telefon", "Telefon", null),
            ("firma_eposta", "E-posta", null),
            ("firma_vergi_dairesi", "Vergi dairesi", null),
            ("firma_vergi_no", "Vergi no", null),
            ("firma_iban", "IBAN", "TR.. ile başlayan 26 karakter"),
        };
        if (!duzenle)
        {
            return Ui.Kart(Ui.TanimListesi(alanlar.Select(a => (a.Etiket, (object?)(app.Ayar(a.Anahtar) ?? ""))).ToArray()), firma + " bilgileri");
        }
        var girdiler = new List<(string Anahtar, MetinAlani Girdi)>();
        var form = new List<(UIElement, AlanGenisligi)>();
        foreach (var (anahtar, etiket, ipucu) in alanlar)
        {
            var g = Ui.Metin(etiket, app.Ayar(anahtar) ?? "", ipucu, anahtar == "firma_adi");
            girdiler.Add((anahtar, g));
            form.Add((g, anahtar is "firma_adi" or "firma_adres" ? AlanGenisligi.Tam : AlanGenisligi.Yarim));
        }
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            if (KayitIslemleri.Dene(app, () =>
            {
                var ad = girdiler.First(g => g.Anahtar == "firma_adi").Girdi.Deger.Trim();
                if (ad.Length == 0) throw new Hata(firma + " adı boş bırakılamaz.");
                foreach (var (anahtar, girdi) in girdiler)
                {
                    var d = girdi.Deger.Trim();
                    app.AyarYaz(anahtar, d.Length == 0 ? null : d);
                }
            }))
            {
                Bildirim.Basari("Ayarlar kaydedildi", firma + " bilgileri güncellendi.");
                b.Yenile();
            }
        });
        return Ui.Kart(Ui.Dikey(12, Ui.Form(form.ToArray()), kaydet), firma + " bilgileri");
    }

    // --- Sector settings ------------------------------------------------------

    private static UIElement SektorBolumu(Uygulama app, SayfaBaglami b, bool duzenle)
    {
        var tanimlar = app.Sema.Ayarlar;
        if (!duzenle)
        {
            return Ui.Kart(Ui.TanimListesi(tanimlar.Select(t => (t.Etiket, (object?)Gosterim(app, t))).ToArray()), "Uygulama ayarları");
        }
        var kontroller = new List<(AyarTanimi Tanim, Alan Alan, AlanKontrolu Kontrol)>();
        var form = new List<(UIElement, AlanGenisligi)>();
        foreach (var t in tanimlar)
        {
            var alan = AyarAlani(t);
            var kayitli = app.Ayar("sektor_" + t.Anahtar);
            var deger = Alan.GirdidenAl(alan, string.IsNullOrEmpty(kayitli) ? t.Varsayilan : kayitli);
            var k = Ui.AlanGirdisi(app, alan, deger);
            kontroller.Add((t, alan, k));
            form.Add((k.Girdi, AlanGenisligi.UcteBir));
        }
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            if (KayitIslemleri.Dene(app, () =>
            {
                foreach (var (t, alan, k) in kontroller)
                {
                    var metin = AyarMetni(Alan.GirdidenAl(alan, k.Deger));
                    // Empty, or equal to the default: store nothing so the default keeps applying.
                    app.AyarYaz("sektor_" + t.Anahtar, metin is null || metin == t.Varsayilan ? null : metin);
                }
            }))
            {
                Bildirim.Basari("Ayarlar kaydedildi", "Uygulama ayarları güncellendi.");
                b.Yenile();
            }
        });
        var varsayilan = Ui.Buton("Varsayılanlara dön", "hayalet", null, () =>
        {
            if (!Ileti.Sor("Tüm uygulama ayarları varsayılan değerlerine dönsün mü?", "Varsayılanlar", "Evet, dön", "Vazgeç")) return;
            if (KayitIslemleri.Dene(app, () => { foreach (var t in tanimlar) app.AyarYaz("sektor_" + t.Anahtar, null); }))
                b.Yenile();
        });
        return Ui.Kart(Ui.Dikey(12,
            Ui.Ipucu("Boş bırakılan bir ayar varsayılan değerini kullanır."),
            Ui.Form(form.ToArray()),
            Ui.Yatay(8, kaydet, varsayilan)), "Uygulama ayarları");
    }

    private static Alan AyarAlani(AyarTanimi t)
    {
        var tip = t.Tip switch
        {
            "metin" or "uzunmetin" or "tam" or "para" or "ondalik" or "tarih" or "evethayir" or "telefon" or "eposta" => t.Tip,
            "sayi" => "ondalik",
            "oran" or "yuzde" => "ondalik",
            "bool" => "evethayir",
            _ => "metin",
        };
        var etiket = t.Etiket + (string.IsNullOrEmpty(t.Varsayilan) ? "" : " (varsayılan: " + t.Varsayilan + ")");
        return new Alan { Ad = "sektor_" + t.Anahtar, Etiket = etiket, Tip = tip };
    }

    private static string Gosterim(Uygulama app, AyarTanimi t)
    {
        var d = app.Ayar("sektor_" + t.Anahtar);
        if (string.IsNullOrEmpty(d)) return string.IsNullOrEmpty(t.Varsayilan) ? "—" : t.Varsayilan + " (varsayılan)";
        return t.Tip switch
        {
            "tarih" => Tr.TarihBicim(d),
            "evethayir" => Cevir.Bool(d) ? "Evet" : "Hayır",
            _ => d,
        };
    }

    private static string? AyarMetni(object? d) => d switch
    {
        null => null,
        string s => s.Trim().Length == 0 ? null : s.Trim(),
        bool x => x ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        decimal m => m.ToString("0.##########", Inv),
        double m => m.ToString("0.##########", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => d.ToString(),
    };

    // --- Users ------------------------------------------------------------------

    private static UIElement KullaniciBolumu(Uygulama app, SayfaBaglami b)
    {
        var kullanicilar = app.Kullanicilar();
        var satirlar = new List<object?[]>();
        foreach (var k in kullanicilar)
        {
            var id = k.Id;
            var ad = k.Metin("ad");
            var rol = k.Metin("rol");
            bool aktif = !k.Var("aktif") || Cevir.Bool(k["aktif"]);
            satirlar.Add(new object?[]
            {
                Ui.Yazi(ad + (id == app.Kimlik.KullaniciId ? " (siz)" : ""), false, 13, id == app.Kimlik.KullaniciId),
                k.Metin("eposta"),
                RolAdi(app, rol),
                Ui.Rozet(aktif ? "Aktif" : "Pasif", aktif ? "yesil" : "gri"),
                Ui.Yatay(10,
                    Ui.Baglanti("Rolü değiştir", () => RolDegistir(app, b, id, ad, rol, kullanicilar)),
                    Ui.Baglanti("Şifre sıfırla", () => SifreSifirla(app, id, ad))),
            });
        }
        var tablo = Ui.Tablo(new TabloSutunu[]
            {
                new("Ad", false, "1.4*"), new("E-posta", false, "1.6*"), "Rol", "Durum", new("İşlem", false, "Auto"),
            }, satirlar, null, null, "Kullanıcı yok.", true, null, false);
        var yeni = Ui.Buton("Yeni kullanıcı", "ikincil", "ekle", () => YeniKullanici(app, b));
        return Ui.Kart(tablo, "Kullanıcılar", yeni);
    }

    private static void YeniKullanici(Uygulama app, SayfaBaglami b)
    {
        var ad = Ui.Metin("Ad soyad", null, null, true);
        var eposta = Ui.Metin("E-posta", null, "ad@ofis.com", true);
        var sifre = Kabuk.Sifre();
        var roller = Roller(app);
        var rol = Ui.Secim("Rol", roller, roller.Count > 1 ? roller[1].Key : "yonetici");
        var icerik = Ui.Dikey(10, ad, eposta, Kabuk.Etiketli("Geçici şifre", sifre, "En az 6 karakter. Kullanıcı ilk girişten sonra Ayarlar'dan değiştirebilir."), rol);
        bool tamam = Kabuk.Diyalog("Yeni kullanıcı", icerik, "Oluştur", () =>
        {
            var a = ad.Deger.Trim();
            var e = eposta.Deger.Trim();
            if (a.Length == 0) throw new Hata("Ad soyad yazın.");
            if (!EpostaGecerli(e)) throw new Hata("Geçerli bir e-posta adresi yazın.");
            if (sifre.Password.Length < 6) throw new Hata("Şifre en az 6 karakter olmalı.");
            if (app.Kullanicilar().Any(k => string.Equals(k.Metin("eposta"), e, StringComparison.OrdinalIgnoreCase)))
                throw new Hata("Bu e-posta ile bir kullanıcı zaten var.");
            return KayitIslemleri.Dene(app, () => app.KullaniciOlustur(a, e, sifre.Password, rol.SeciliDeger ?? "danisman"));
        }, "Vazgeç", 440);
        if (tamam)
        {
            Bildirim.Basari("Kullanıcı oluşturuldu", ad.Deger.Trim() + " · " + RolAdi(app, rol.SeciliDeger));
            b.Yenile();
        }
    }

    private static void RolDegistir(Uygulama app, SayfaBaglami b, long id, string ad, string mevcut, List<Kayit> kullanicilar)
    {
        var roller = Roller(app);
        var secim = Ui.Secim("Yeni rol", roller, mevcut);
        var icerik = Ui.Dikey(10, Ui.Yazi(ad + " için rol seçin.", true), secim);
        bool tamam = Kabuk.Diyalog("Rolü değiştir", icerik, "Kaydet", () =>
        {
            var yeni = secim.SeciliDeger;
            if (string.IsNullOrEmpty(yeni) || yeni == mevcut) return true;
            int yoneticiler = kullanicilar.Count(k => k.Metin("rol") == "yonetici" && (!k.Var("aktif") || Cevir.Bool(k["aktif"])));
            if (mevcut == "yonetici" && yoneticiler <= 1)
                throw new Hata("Son yöneticinin rolü değiştirilemez; önce başka bir yönetici tanımlayın.");
            return KayitIslemleri.Dene(app, () => app.KullaniciGuncelle(id, yeni, null));
        }, "Vazgeç", 400);
        if (tamam && secim.SeciliDeger != mevcut)
        {
            Bildirim.Basari("Rol değiştirildi", ad + " · " + RolAdi(app, secim.SeciliDeger));
            b.Yenile();
        }
    }

    private static void SifreSifirla(Uygulama app, long id, string ad)
    {
        var sifre = Kabuk.Sifre();
        var tekrar = Kabuk.Sifre();
        var icerik = Ui.Dikey(4,
            Ui.Yazi(ad + " için yeni bir şifre belirleyin.", true, 13, false, true),
            Kabuk.Etiketli("Yeni şifre", sifre, "En az 6 karakter."),
            Kabuk.Etiketli("Yeni şifre (tekrar)", tekrar));
        bool tamam = Kabuk.Diyalog("Şifre sıfırla", icerik, "Şifreyi değiştir", () =>
        {
            if (sifre.Password.Length < 6) throw new Hata("Şifre en az 6 karakter olmalı.");
            if (sifre.Password != tekrar.Password) throw new Hata("Şifreler aynı değil.");
            return KayitIslemleri.Dene(app, () => app.KullaniciGuncelle(id, null, sifre.Password));
        }, "Vazgeç", 420);
        if (tamam) Bildirim.Basari("Şifre değiştirildi", ad);
    }

    internal static bool EpostaGecerli(string e)
    {
        var at = e.IndexOf('@');
        return at > 0 && at < e.Length - 1 && e.IndexOf('@', at + 1) < 0 && e.IndexOf('.', at) > at + 1 && !e.Contains(' ');
    }
}
