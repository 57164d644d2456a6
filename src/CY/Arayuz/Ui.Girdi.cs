using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    // ========== Girdiler ==========

    /// <summary>Tek satırlık metin girdisi; ipucu = yer tutucu, aciklama = altta yardım satırı,
    /// degisti = her değişiklikte yeni metin, enCokUzunluk = karakter sınırı.</summary>
    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null, bool zorunlu = false,
        string? aciklama = null, Action<string>? degisti = null, int? enCokUzunluk = null)
    {
        var m = new MetinAlani(etiket, deger, ipucu) { Zorunlu = zorunlu, Aciklama = aciklama };
        if (enCokUzunluk is > 0) m.EnCokUzunluk = enCokUzunluk.Value;
        if (degisti is not null) m.Degisti += (_, _) => degisti(m.Deger);
        return m;
    }

    /// <summary>Çok satırlı metin girdisi.</summary>
    public static MetinAlani UzunMetin(string? etiket, string? deger = null, string? ipucu = null) =>
        new(etiket, deger, ipucu, uzun: true);

    /// <summary>Açılır liste (SecimOgesi listesinden).</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? ipucu = null) =>
        new(etiket, secenekler, secili, ipucu);

    /// <summary>Açılır liste (kod → etiket sözlüğünden).</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<KeyValuePair<string, string>> secenekler, string? secili = null, string? ipucu = null) =>
        new(etiket, secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), secili, ipucu);

    /// <summary>Açık/kapalı anahtarı.</summary>
    public static AnahtarAlani Anahtar(string etiket) => new(etiket);

    /// <summary>Tarih seçici.</summary>
    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    /// <summary>Girdileri 12 birimlik satırlara dizer; satıra sığmayan öğe alt satıra geçer.</summary>
    public static UIElement Form(params (UIElement Girdi, AlanGenisligi Genislik)[] alanlar)
    {
        var g = new Grid { Margin = new Thickness(-6, 0, -6, -10) };
        for (int i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int sutun = 12, satir = -1;
        foreach (var (girdi, genislik) in alanlar)
        {
            if (girdi is null) continue;
            int w = Math.Clamp((int)genislik, 1, 12);
            if (sutun + w > 12)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                satir++;
                sutun = 0;
            }
            var kutu = new Border { Child = girdi, Padding = new Thickness(6, 0, 6, 10) };
            Grid.SetRow(kutu, satir); Grid.SetColumn(kutu, sutun); Grid.SetColumnSpan(kutu, w);
            g.Children.Add(kutu);
            sutun += w;
        }
        return g;
    }

    /// <summary>Şema alanı için tipine uygun girdi.</summary>
    public static AlanKontrolu AlanGirdisi(Uygulama app, Alan alan, object? deger) => new(app, alan, deger);
}

/// <summary>Şema alanlarının varsayılan form genişliği.</summary>
public static class AlanGirdisi
{
    public static AlanGenisligi Genislik(Alan tanim) => tanim.Tip switch
    {
        "uzunmetin" or "coklusecim" or "dosya" or "gorsel" => AlanGenisligi.Tam,
        "metin" or "ref" or "eposta" => AlanGenisligi.Yarim,
        _ => AlanGenisligi.UcteBir,
    };

    public static AlanKontrolu Olustur(Uygulama app, Alan tanim, object? deger) => new(app, tanim, deger);
}

/// <summary>Bir şema alanının girdisi: Girdi forma konan öğe, Deger girilen değer (Alan.GirdidenAl'a verilir).
/// Metin → string (boşsa null), sayılar → decimal (çözülemezse yazılan metin), tarih → "yyyy-MM-dd",
/// tarihsaat → "yyyy-MM-dd HH:mm:ss", evethayir → bool, secim/coklusecim → kod(lar), ref → long.</summary>
public sealed class AlanKontrolu
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    private readonly EtiketliGirdi _kabuk;
    private readonly Func<object?> _oku;
    private readonly Action<object?> _yaz;

    public AlanKontrolu(Uygulama app, Alan alan, object? deger)
    {
        Alan = alan;
        bool kilitli = alan.SaltOkunur || !string.IsNullOrEmpty(alan.Formul);
        string etiket = string.IsNullOrEmpty(alan.Etiket) ? alan.Ad : alan.Etiket;
        switch (alan.Tip)
        {
            case "uzunmetin":
                {
                    var m = new MetinAlani(etiket, null, null, uzun: true) { SaltOkunur = kilitli };
                    _kabuk = m; Girdi = m;
                    _oku = () => Bosluk(m.Deger);
                    _yaz = v => m.Deger = Cevir.Metin(v);
                    break;
                }
            case "tam" or "para" or "ondalik":
                {
                    var m = new MetinAlani(etiket) { SaltOkunur = kilitli };
                    m.Kutu.TextAlignment = TextAlignment.Right;
                    if (alan.Tip == "para") m.YerTutucu = "₺";
                    _kabuk = m; Girdi = m;
                    _oku = () =>
                    {
                        var t = Bosluk(m.Deger);
                        if (t is null) return null;
                        return Tr.SayiCoz(t) is { } d ? d : t;
                    };
                    _yaz = v => m.Deger = SayiYaz(v, alan.Tip);
                    break;
                }
            case "tarih" or "tarihsaat":
                {
                    bool saatli = alan.Tip == "tarihsaat";
                    var t = new TarihAlani(etiket, null, saatli) { IsEnabled = !kilitli };
                    _kabuk = t; Girdi = t;
                    _oku = () => t.Deger?.ToString(saatli ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", Inv);
                    _yaz = v => t.Deger = TarihOku(v);
                    break;
                }
            case "evethayir":
                {
                    var a = new AnahtarAlani(etiket) { IsEnabled = !kilitli };
                    _kabuk = a; Girdi = a;
                    _oku = () => a.Deger;
                    _yaz = v => a.Deger = Cevir.Bool(v);
                    break;
                }
            case "secim":
                {
                    var s = new SecimAlani(etiket, alan.Secenekler.Select(x => new SecimOgesi(x.Kod, x.Etiket)), null, "Seçiniz…") { IsEnabled = !kilitli };
                    _kabuk = s; Girdi = s;
                    _oku = () => s.SeciliDeger;
                    _yaz = v => s.SeciliDeger = Cevir.MetinVeyaNull(v);
                    break;
                }
            case "coklusecim":
                {
                    var c = new CokluSecimAlani(etiket, alan.Secenekler.Select(x => new SecimOgesi(x.Kod, x.Etiket))) { IsEnabled = !kilitli };
                    _kabuk = c; Girdi = c;
                    _oku = () => c.Deger;
                    _yaz = v => c.Deger = Cevir.MetinVeyaNull(v);
                    break;
                }
            case "ref":
                {
                    var hedef = alan.Referans ?? "";
                    var s = new SecimAlani(etiket, ReferansSecenekleri(app, hedef), null, "Seçiniz…") { IsEnabled = !kilitli };
                    _kabuk = s; Girdi = s;
                    _oku = () => s.SeciliDeger is { } id && long.TryParse(id, NumberStyles.Integer, Inv, out var n) && n > 0 ? n : null;
                    _yaz = v =>
                    {
                        long id = Cevir.Tam(v);
                        if (id <= 0) { s.SeciliDeger = null; return; }
                        var kod = id.ToString(Inv);
                        s.SecenekEkle(kod, GorunumGuvenli(app, hedef, id));
                        s.SeciliDeger = kod;
                    };
                    break;
                }
            case "dosya" or "gorsel":
                {
                    var m = new MetinAlani(etiket, null, "Dosya yolu") { SaltOkunur = kilitli };
                    var sec = Ui.Buton("Seç…", "ikincil", "klasor", () =>
                    {
                        var pencere = new Microsoft.Win32.OpenFileDialog
                        {
                            Filter = alan.Tip == "gorsel" ? "Görseller|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tüm dosyalar|*.*" : "Tüm dosyalar|*.*",
                        };
                        if (pencere.ShowDialog() == true) m.Deger = pencere.FileName;
                    });
                    sec.VerticalAlignment = VerticalAlignment.Top;
                    sec.Margin = new Thickness(8, string.IsNullOrEmpty(etiket) ? 0 : 20, 0, 0);
                    sec.IsEnabled = !kilitli;
                    var d = new DockPanel();
                    DockPanel.SetDock(sec, Dock.Right);
                    d.Children.Add(sec);
                    d.Children.Add(m);
                    _kabuk = m; Girdi = d;
                    _oku = () => Bosluk(m.Deger);
                    _yaz = v => m.Deger = Cevir.Metin(v);
                    break;
                }
            default: // metin, telefon, eposta ve bilinmeyenler
                {
                    var m = new MetinAlani(etiket) { SaltOkunur = kilitli };
                    if (alan.Tip == "telefon") m.YerTutucu = "05xx xxx xx xx";
                    _kabuk = m; Girdi = m;
                    _oku = () => Bosluk(m.Deger);
                    _yaz = v => m.Deger = alan.Tip == "telefon" && !Cevir.NullVeyaBos(v) ? Tr.TelefonBicim(Cevir.Metin(v)) : Cevir.Metin(v);
                    break;
                }
        }
        _kabuk.Zorunlu = alan.Zorunlu && !kilitli;
        if (!string.IsNullOrEmpty(alan.Formul)) _kabuk.Aciklama = "Otomatik hesaplanır";
        DegerAta(deger);
    }

    /// <summary>Alan tanımı.</summary>
    public Alan Alan { get; }

    /// <summary>Forma konan öğe.</summary>
    public UIElement Girdi { get; }

    /// <summary>Girilen değer (bkz. sınıf açıklaması).</summary>
    public object? Deger => _oku();

    /// <summary>Girdiyi verilen (saklanan biçimdeki) değerle doldurur.</summary>
    public void DegerAta(object? deger) => _yaz(deger);

    /// <summary>Girdinin altında gösterilen doğrulama mesajı (null gizler).</summary>
    public string? Hata { get => _kabuk.Hata; set => _kabuk.Hata = value; }

    private static string? Bosluk(string? metin) => string.IsNullOrWhiteSpace(metin) ? null : metin.Trim();

    private static string SayiYaz(object? v, string tip)
    {
        if (v is null || v is string { Length: 0 }) return "";
        decimal d;
        switch (v)
        {
            case decimal x: d = x; break;
            case double x: d = (decimal)x; break;
            case float x: d = (decimal)x; break;
            case long or int or short or byte: d = Convert.ToDecimal(v, Inv); break;
            case string s when decimal.TryParse(s, NumberStyles.Number, Inv, out var x): d = x; break;
            case string s when Tr.SayiCoz(s) is { } x: d = x; break;
            default: return Cevir.Metin(v);
        }
        return tip switch
        {
            "tam" => d.ToString("0", TrKultur),
            "para" => d.ToString("#,##0.##", TrKultur),
            _ => d.ToString("0.####", TrKultur),
        };
    }

    private static DateTime? TarihOku(object? v)
    {
        switch (v)
        {
            case null: return null;
            case DateTime t: return t;
            case DateOnly d: return d.ToDateTime(TimeOnly.MinValue);
        }
        var s = Cevir.Metin(v).Trim();
        if (s.Length == 0) return null;
        if (DateTime.TryParseExact(s, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" }, Inv, DateTimeStyles.None, out var tam))
            return tam;
        return Alan.TarihCoz(s) is { } g && DateTime.TryParseExact(g, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var gun) ? gun : null;
    }

    private static List<SecimOgesi> ReferansSecenekleri(Uygulama app, string hedef)
    {
        var liste = new List<SecimOgesi>();
        if (hedef.Length == 0) return liste;
        try
        {
            string? sablon = null;
            try { sablon = app.Varlik(hedef).Gorunum; } catch (Exception e) when (e is not OutOfMemoryException) { }
            foreach (var k in app.Listele(hedef, new Kosul(), null, 500))
            {
                var ad = sablon is null ? null : Doldur(sablon, k);
                liste.Add(new SecimOgesi(k.Id.ToString(Inv), string.IsNullOrWhiteSpace(ad) ? GorunumGuvenli(app, hedef, k.Id) : ad));
            }
        }
        catch (Hata) { }
        return liste;
    }

    /// <summary>"{portfoy_no} {baslik}" gibi şablonu kaydın alanlarıyla doldurur.</summary>
    private static string Doldur(string sablon, Kayit k) =>
        System.Text.RegularExpressions.Regex.Replace(sablon, @"\{([A-Za-z0-9_]+)\}", m => k.Metin(m.Groups[1].Value)).Trim();

    private static string GorunumGuvenli(Uygulama app, string hedef, long id)
    {
        try { return app.GorunumAdi(hedef, id); }
        catch (Hata) { return "#" + id.ToString(Inv); }
    }
}
