using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>İkon adları → Windows ikon yazı tipinin (Segoe Fluent Icons / Segoe MDL2 Assets) glifleri.</summary>
public static class Ikonlar
{
    /// <summary>Glifleri çizen yazı tipi; Windows 11'de Fluent, 10'da MDL2 (kod noktaları aynı).</summary>
    private static readonly FontFamily YaziTipi = new("Segoe Fluent Icons, Segoe MDL2 Assets, Segoe UI Symbol");

    // Yalnız çağıranların (sayfalar, kabuk, şema, marka) verdiği adlar.
    private static readonly Dictionary<string, char> Glifler = new()
    {
        // kişiler ve iletişim
        ["kullanici"] = '\uE77B', ["kisi"] = '\uE77B', ["kullanicilar"] = '\uE716',
        ["telefon"] = '\uE717', ["mesaj"] = '\uE8BD', ["whatsapp"] = '\uE8F2', ["gonder"] = '\uE724', ["zil"] = '\uEA8F',
        // yer
        ["bina"] = '\uEC06', ["ev"] = '\uE80F', ["harita"] = '\uE707', ["hedef"] = '\uE81D', ["dunya"] = '\uE774',
        // zaman
        ["saat"] = '\uE823', ["takvim"] = '\uE787',
        // para ve hesap
        ["para"] = '\uE825', ["cuzdan"] = '\uE8C7', ["hesap"] = '\uE8EF', ["yuzde"] = '\uE94C', ["fis"] = '\uE7C3',
        ["artis"] = '\uE74A', ["grafik"] = '\uE9D2',
        // belge ve dosya
        ["belge"] = '\uE8A5', ["sertifika"] = '\uEB95', ["klasor"] = '\uE8B7', ["yazdir"] = '\uE749', ["excel"] = '\uE8A9',
        ["indir"] = '\uE896', ["liste"] = '\uE8FD',
        // güvenlik
        ["kalkan"] = '\uEA18', ["anahtar"] = '\uE8D7',
        // işlemler
        ["ekle"] = '\uE710', ["duzenle"] = '\uE70F', ["sil"] = '\uE74D', ["kaydet"] = '\uE74E', ["kapat"] = '\uE711',
        ["ara"] = '\uE721', ["filtre"] = '\uE71C', ["onay"] = '\uE73E', ["goz"] = '\uE890',
        ["ayarlar"] = '\uE713', ["geri"] = '\uE72B',
        // durum
        ["uyari"] = '\uE7BA', ["hata"] = '\uE783', ["bilgi"] = '\uE946', ["basari"] = '\uE930',
    };

    /// <summary>Adın glifi; null ya da boş ad için "", bilinmeyen ad için genel sayfa glifi.</summary>
    private static string Glif(string? ad) =>
        string.IsNullOrEmpty(ad) ? "" : Glifler.TryGetValue(ad, out var g) ? g.ToString() : "\uE7C3";

    /// <summary>İkonu çizen bir TextBlock (renk verilmezse üstten devralır).</summary>
    public static TextBlock Olustur(string? ad, double boyut, Brush? renk = null)
    {
        var t = new TextBlock
        {
            Text = Glif(ad),
            FontFamily = YaziTipi,
            FontSize = boyut,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        if (renk is not null) t.Foreground = renk;
        return t;
    }
}
