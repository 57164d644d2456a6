using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>İkon adları → Windows ikon yazı tipinin (Segoe Fluent Icons / Segoe MDL2 Assets) glifleri.</summary>
public static class Ikonlar
{
    /// <summary>Glifleri çizen yazı tipi; Windows 11'de Fluent, 10'da MDL2 (kod noktaları aynı).</summary>
    public static readonly FontFamily Yazi = new("Segoe Fluent Icons, Segoe MDL2 Assets, Segoe UI Symbol");

    private static readonly Dictionary<string, char> Glifler = new(StringComparer.OrdinalIgnoreCase)
    {
        // kişiler ve iletişim
        ["kullanici"] = '\uE77B', ["kisi"] = '\uE77B', ["musteri"] = '\uE77B',
        ["kullanicilar"] = '\uE716', ["ekip"] = '\uE716', ["danisman"] = '\uE716',
        ["telefon"] = '\uE717', ["mesaj"] = '\uE8BD', ["whatsapp"] = '\uE8F2', ["sohbet"] = '\uE8F2',
        ["eposta"] = '\uE715', ["posta"] = '\uE715', ["gonder"] = '\uE724', ["zil"] = '\uEA8F', ["bildirim"] = '\uEA8F',
        // yer
        ["bina"] = '\uEC06', ["ev"] = '\uE80F', ["pano"] = '\uE80F', ["harita"] = '\uE707', ["konum"] = '\uE707',
        ["hedef"] = '\uE81D', ["dunya"] = '\uE774', ["web"] = '\uE774',
        // zaman
        ["saat"] = '\uE823', ["gecmis"] = '\uE81C', ["takvim"] = '\uE787', ["ajanda"] = '\uE787',
        // para ve hesap
        ["para"] = '\uE825', ["banka"] = '\uE825', ["cuzdan"] = '\uE8C7', ["kart"] = '\uE8C7',
        ["hesap"] = '\uE8EF', ["yuzde"] = '\uE94C', ["fis"] = '\uE7C3', ["fatura"] = '\uE7C3',
        ["artis"] = '\uE74A', ["azalis"] = '\uE74B', ["grafik"] = '\uE9D2', ["rapor"] = '\uE9D2',
        // belge ve dosya
        ["belge"] = '\uE8A5', ["dosya"] = '\uE8A5', ["sozlesme"] = '\uE8A5', ["sertifika"] = '\uEB95',
        ["klasor"] = '\uE8B7', ["gorsel"] = '\uE8B9', ["resim"] = '\uE8B9', ["ek"] = '\uE723', ["baglanti"] = '\uE71B',
        ["yazdir"] = '\uE749', ["excel"] = '\uE8A9', ["tablo"] = '\uE8A9', ["indir"] = '\uE896', ["yukle"] = '\uE898',
        ["kopyala"] = '\uE8C8', ["etiket"] = '\uE8EC', ["liste"] = '\uE8FD',
        // güvenlik
        ["kalkan"] = '\uEA18', ["anahtar"] = '\uE8D7', ["kilit"] = '\uE72E', ["yetki"] = '\uE8D7',
        // işlemler
        ["ekle"] = '\uE710', ["duzenle"] = '\uE70F', ["sil"] = '\uE74D', ["kaydet"] = '\uE74E', ["kapat"] = '\uE711',
        ["iptal"] = '\uE711', ["ara"] = '\uE721', ["filtre"] = '\uE71C', ["yenile"] = '\uE72C', ["paylas"] = '\uE72D',
        ["onay"] = '\uE73E', ["tamam"] = '\uE930', ["goz"] = '\uE890', ["ayarlar"] = '\uE713', ["ayar"] = '\uE713',
        ["cikis"] = '\uE7E8', ["menu"] = '\uE700', ["diger"] = '\uE712', ["yildiz"] = '\uE734', ["bayrak"] = '\uE7C1',
        ["geri"] = '\uE72B', ["ileri"] = '\uE72A', ["sol"] = '\uE76B', ["sag"] = '\uE76C', ["asagi"] = '\uE70D', ["yukari"] = '\uE70E',
        ["is"] = '\uE821', ["canta"] = '\uE821',
        // durum
        ["uyari"] = '\uE7BA', ["hata"] = '\uE783', ["bilgi"] = '\uE946', ["basari"] = '\uE930',
    };

    /// <summary>Adın glifi; null ya da boş ad için "", bilinmeyen ad için genel sayfa glifi.</summary>
    public static string Glif(string? ad)
    {
        if (string.IsNullOrWhiteSpace(ad)) return "";
        if (Glifler.TryGetValue(ad.Trim(), out var g)) return g.ToString();
        // Doğrudan verilmiş bir özel alan karakteri olduğu gibi kullanılır.
        if (ad.Length == 1 && ad[0] >= '\uE000' && ad[0] <= '\uF8FF') return ad;
        return "\uE7C3";
    }

    /// <summary>İkonu çizen bir TextBlock (renk verilmezse üstten devralır).</summary>
    public static TextBlock Olustur(string? ad, double boyut = 14, Brush? renk = null)
    {
        var t = new TextBlock
        {
            Text = Glif(ad),
            FontFamily = Yazi,
            FontSize = boyut,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        if (renk is not null) t.Foreground = renk;
        return t;
    }
}
