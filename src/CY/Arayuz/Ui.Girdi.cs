/*
 * Ui's input factories create labelled controls, and Form places them in twelve-unit rows.
 * AlanGirdisi.Genislik gives each schema field type its default width. AlanKontrolu chooses a
 * control from the field's type, remembers the labelled part for messages and the required mark,
 * and keeps a reader function that turns what was entered back into a typed value. Read-only and
 * formula fields are built the same way and then disabled.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    // ========== Girdiler ==========

    /// <summary>Tek satırlık metin girdisi; ipucu = yer tutucu, enCokUzunluk = karakter sınırı.
    /// aciklama ve degisti çağıranlarda hep null; yok sayılır.</summary>
    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null, bool zorunlu = false,
        string? aciklama = null, Action<string>? degisti = null, int? enCokUzunluk = null)
    {
        // Zorunlu only adds the " *" mark to the label; nothing here enforces it.
        var m = new MetinAlani(etiket, deger, ipucu) { Zorunlu = zorunlu };
        // MaxLength is set only when a limit is given.
        if (enCokUzunluk is { } n) m.Kutu.MaxLength = n;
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
        // The negative margins cancel the 6-unit side and 10-unit bottom padding of each cell, so
        // the outer fields line up with the form's edges.
        var g = new Grid { Margin = new Thickness(-6, 0, -6, -10) };
        for (int i = 0; i < (int)AlanGenisligi.Tam; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // sutun starts full (12) so the first field always opens a row, taking satir from -1 to 0.
        int sutun = (int)AlanGenisligi.Tam, satir = -1;
        foreach (var (girdi, genislik) in alanlar)
        {
            int w = (int)genislik;
            // Widths Yarim, UcteBir, Yarim: 12+6 > 12 opens row 0 at column 0; 6+4 = 10 fits at
            // column 6; 10+6 > 12 opens row 1, leaving two columns of row 0 empty.
            if (sutun + w > (int)AlanGenisligi.Tam)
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
    /// <summary>
    /// Wide content types take the full row, short texts and references half, and everything else a
    /// third.
    /// </summary>
    public static AlanGenisligi Genislik(Alan tanim) => tanim.Tip switch
    {
        "uzunmetin" or "coklusecim" or "dosya" or "gorsel" => AlanGenisligi.Tam,
        "metin" or "ref" or "eposta" => AlanGenisligi.Yarim,
        _ => AlanGenisligi.UcteBir,
    };
}

/// <summary>Bir şema alanının girdisi: Girdi forma konan öğe, Deger girilen değer (Alan.GirdidenAl'a verilir).
/// Metin → string (boşsa null), sayılar → decimal (çözülemezse yazılan metin), tarih → "yyyy-MM-dd",
/// tarihsaat → "yyyy-MM-dd HH:mm:ss", evethayir → bool, secim/coklusecim → kod(lar), ref → long.
/// Formüllü ve salt okunur alanlar kapalı gelir.</summary>
public sealed class AlanKontrolu
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Labelled part that takes Zorunlu and Hata; for files it differs from Girdi, which wraps it
    /// with the pick button.
    /// </summary>
    private readonly EtiketliGirdi _kabuk;
    /// <summary>
    /// Reader chosen per type in the switch below; Deger calls it each time it is read.
    /// </summary>
    private readonly Func<object?> _oku;

    public AlanKontrolu(Uygulama app, Alan alan, object? deger)
    {
        Alan = alan;
        string etiket = alan.Etiket;
        switch (alan.Tip)
        {
            case "tam" or "para" or "ondalik":
                {
                    // The current value is reformatted by SayiYaz for the type, and money fields
                    // show "₺" as the placeholder.
                    var m = new MetinAlani(etiket, SayiYaz(deger, alan.Tip), alan.Tip == "para" ? "₺" : null);
                    m.Kutu.TextAlignment = TextAlignment.Right;
                    _kabuk = m; Girdi = m;
                    // An empty box gives null; otherwise Tr.SayiCoz's decimal, or the trimmed text
                    // when that returns null.
                    _oku = () => Bosluk(m.Deger) is { } t ? Tr.SayiCoz(t) ?? (object)t : null;
                    break;
                }
            case "tarih" or "tarihsaat":
                {
                    bool saatli = alan.Tip == "tarihsaat";
                    var t = new TarihAlani(etiket, Tr.TarihAl(deger), saatli);
                    _kabuk = t; Girdi = t;
                    // No chosen date gives null; otherwise an invariant string, with the time only
                    // for tarihsaat.
                    _oku = () => t.Deger?.ToString(saatli ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", Inv);
                    break;
                }
            case "evethayir":
                {
                    var a = new AnahtarAlani(etiket, Cevir.Bool(deger));
                    _kabuk = a; Girdi = a;
                    _oku = () => a.Deger;
                    break;
                }
            case "secim":
                {
                    // Passing the "Seçiniz…" placeholder always adds the empty item, so a choice
                    // can be cleared back to null.
                    var s = new SecimAlani(etiket, alan.Secenekler.Select(x => new SecimOgesi(x.Kod, x.Etiket)), Cevir.MetinVeyaNull(deger), "Seçiniz…");
                    _kabuk = s; Girdi = s;
                    _oku = () => s.SeciliDeger;
                    break;
                }
            case "coklusecim":
                {
                    var c = new CokluSecimAlani(etiket, alan.Secenekler.Select(x => new SecimOgesi(x.Kod, x.Etiket)), Cevir.MetinVeyaNull(deger));
                    _kabuk = c; Girdi = c;
                    _oku = () => c.Deger;
                    break;
                }
            case "ref":
                {
                    // İlk 500 kayıt; mevcut değer bunların dışındaysa ayrıca eklenir.
                    var hedef = app.Varlik(alan.Referans!);
                    // Only the first 500 records of the target entity are offered, labelled with
                    // their display names.
                    var secenekler = app.Listele(hedef.Ad, null, null, 500).Select(k => new SecimOgesi(k.Id.ToString(Inv), app.GorunumAdi(hedef, k))).ToList();
                    long id = Cevir.Tam(deger);
                    string? secili = id > 0 ? id.ToString(Inv) : null;
                    // A current id outside those 500 is appended with its own display name, so the
                    // existing value stays selected.
                    if (secili is not null && secenekler.All(x => x.Deger != secili)) secenekler.Add(new SecimOgesi(secili, app.GorunumAdi(hedef.Ad, id)));
                    var s = new SecimAlani(etiket, secenekler, secili, "Seçiniz…");
                    _kabuk = s; Girdi = s;
                    // Any result that is not positive, including the empty item, becomes null.
                    _oku = () => Cevir.Tam(s.SeciliDeger) is var n && n > 0 ? n : null;
                    break;
                }
            case "dosya" or "gorsel":
                {
                    var m = new MetinAlani(etiket, Cevir.Metin(deger), "Dosya yolu");
                    var sec = Ui.Buton("Seç…", "ikincil", "klasor", () =>
                    {
                        var pencere = new Microsoft.Win32.OpenFileDialog
                        {
                            Filter = alan.Tip == "gorsel" ? "Görseller|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tüm dosyalar|*.*" : "Tüm dosyalar|*.*",
                        };
                        // The chosen path replaces the box text; cancelling leaves the text as it
                        // was.
                        if (pencere.ShowDialog() == true) m.Deger = pencere.FileName;
                    });
                    sec.VerticalAlignment = VerticalAlignment.Top;
                    // With a label, the button is pushed down 20 to sit level with the box under
                    // the label.
                    sec.Margin = new Thickness(8, string.IsNullOrEmpty(etiket) ? 0 : 20, 0, 0);
                    var d = new DockPanel();
                    DockPanel.SetDock(sec, Dock.Right);
                    d.Children.Add(sec);
                    d.Children.Add(m);
                    // Girdi is the whole dock panel, so disabling a locked file field below
                    // disables the pick button too.
                    _kabuk = m; Girdi = d;
                    _oku = () => Bosluk(m.Deger);
                    break;
                }
            default: // metin, uzunmetin, telefon, eposta ve bilinmeyenler
                {
                    bool telefon = alan.Tip == "telefon";
                    // Phone numbers are shown through Tr.TelefonBicim when the form opens.
                    var metin = telefon ? Tr.TelefonBicim(Cevir.Metin(deger)) : Cevir.Metin(deger);
                    var m = new MetinAlani(etiket, metin, telefon ? "05xx xxx xx xx" : null, uzun: alan.Tip == "uzunmetin");
                    _kabuk = m; Girdi = m;
                    _oku = () => Bosluk(m.Deger);
                    break;
                }
        }
        // A field is locked when it is read-only or has a formula; a locked field gets no required
        // mark and is disabled.
        bool kilitli = alan.SaltOkunur || !string.IsNullOrEmpty(alan.Formul);
        _kabuk.Zorunlu = alan.Zorunlu && !kilitli;
        if (kilitli) Girdi.IsEnabled = false;
    }

    /// <summary>Alan tanımı.</summary>
    public Alan Alan { get; }

    /// <summary>Forma konan öğe.</summary>
    public UIElement Girdi { get; }

    /// <summary>Girilen değer (bkz. sınıf açıklaması).</summary>
    public object? Deger => _oku();

    /// <summary>Girdinin altında gösterilen doğrulama mesajı (null gizler).</summary>
    public string? Hata { get => _kabuk.Hata; set => _kabuk.Hata = value; }

    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? Bosluk(string? metin) => string.IsNullOrWhiteSpace(metin) ? null : metin.Trim();

    private static string SayiYaz(object? v, string tip)
    {
        // Null and the empty string show as an empty box.
        if (v is null || v is string { Length: 0 }) return "";
        decimal d;
        switch (v)
        {
            case decimal x: d = x; break;
            case double x: d = (decimal)x; break;
            case float x: d = (decimal)x; break;
            case long or int or short or byte: d = Convert.ToDecimal(v, Inv); break;
            // Strings are first parsed with the invariant culture, then with Tr.SayiCoz; a string
            // neither accepts is shown unchanged by the default case.
            case string s when decimal.TryParse(s, NumberStyles.Number, Inv, out var x): d = x; break;
            case string s when Tr.SayiCoz(s) is { } x: d = x; break;
            default: return Cevir.Metin(v);
        }
        // Formatted with Tr.Kultur: tam as a whole number, para with grouping and at most two
        // decimals, other types with at most four, so 1234.56789 as ondalik shows four decimals.
        return d.ToString(tip switch { "tam" => "0", "para" => "#,##0.##", _ => "0.####" }, Tr.Kultur);
    }
}
