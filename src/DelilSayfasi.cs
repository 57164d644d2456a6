/*
 * Builds a page and a printable PDF that list, in date order, the recorded events between one
 * portfolio and one person, together with a strength verdict. Ciz works out the two ids, fills the
 * two pickers and, once both records are found, shows a verdict banner and a timeline table.
 * Otherwise it shows only the pickers and a prompt. Choosing in a picker rewrites the page
 * parameters and refreshes, so Ciz runs again. Yazdir logs the export and sends Belge's output to
 * PDF. Belge lays out the same events as boxes, a table, the verdict and a footer note.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;
using CY.Belge;

namespace PortfoyPusula;

/// <summary>Portföyün komisyon hakkı delil dosyası — yalnız veritabanındaki belgeli olaylardan kronolojik döküm.</summary>
public static class DelilSayfasi
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Maps event type keys to a display label and badge colour, used by both the screen and the
    /// PDF. An unknown key shows as its raw text: in Ciz it gets the "gri" colour, and in Belge it
    /// appears as plain text.
    /// </summary>
    static readonly IReadOnlyDictionary<string, (string etiket, string renk)> Turler = new Dictionary<string, (string, string)>
    {
        ["yetki"] = ("Yetki sözleşmesi", "mor"), ["gonderim"] = ("Portföy gönderimi", "mavi"), ["gosterme"] = ("Gösterme belgesi", "yesil"),
        ["aktivite"] = ("Ajanda", "gri"), ["teklif"] = ("Teklif", "turuncu"), ["islem"] = ("Kapanış", "turkuaz"),
    };

    /// <summary>
    /// Ids come first from the "portfoy" and "musteri" parameters. View "islem" with an id replaces
    /// both with the transaction's portfoy_id and alici_id, while view "portfoy" replaces only the
    /// portfolio id. An id of 0 means nothing is selected.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var portfoyId = Pp.SayiParametre(b.Al("portfoy"));
        var musteriId = Pp.SayiParametre(b.Al("musteri"));
        var v = Pp.Metin(b.Al("v"));
        if (v == "islem" && b.Id is { } islemId)
        {
            var islem = app.Bul("islem", islemId);
            // If no transaction is found, the ids from the parameters stay as they are.
            if (islem is not null) { portfoyId = islem.Tam("portfoy_id"); musteriId = islem.Tam("alici_id"); }
        }
        else if (v == "portfoy" && b.Id is { } id) { portfoyId = id; }

        var portfoy = portfoyId != 0 ? app.Bul("portfoy", portfoyId) : null;
        var musteri = musteriId != 0 ? app.Bul("musteri", musteriId) : null;

        // Offers only the 500 most recent portfolios, ordered by kayit_tarihi descending.
        var portfoyler = app.Listele("portfoy", new Kosul(), "kayit_tarihi DESC", 500)
            .Select(p => new SecimOgesi(p.Id.ToString(Inv), p.Metin("portfoy_no") + " · " + Tr.Kisalt(p.Metin("baslik"), 50)))
            .ToList();
        var kisiler = new List<SecimOgesi>();
        if (portfoy is not null)
        {
            foreach (var mid in Pp.PortfoyTemaslari(app, portfoy.Id).Keys)
                kisiler.Add(new(mid.ToString(Inv), app.GorunumAdi("musteri", mid)));
        }
        // Without a portfolio, or when its contact list is empty, the picker falls back to every
        // customer sorted by name, capped at 1000.
        if (kisiler.Count == 0)
            kisiler = app.Listele("musteri", new Kosul(), "ad_soyad ASC", 1000)
                .Select(m => new SecimOgesi(m.Id.ToString(Inv), m.Metin("ad_soyad"))).ToList();

        var portfoySecim = Ui.Secim(null, portfoyler, portfoy?.Id.ToString(Inv), "Portföy seçin…");
        portfoySecim.Width = 380;
        var kisiSecim = Ui.Secim(null, kisiler, musteri?.Id.ToString(Inv), portfoy is not null ? "Portföyle temas eden kişi…" : "Kişi seçin…");
        kisiSecim.Width = 300;
        // Clears every parameter first, so an old "v" view or record id cannot override the new
        // choice. Only ids other than 0 are written back, then the page is rebuilt.
        void Yonlendir(long p, long m)
        {
            b.Parametreler.Clear();
            if (p != 0) b.Parametreler["portfoy"] = p.ToString(Inv);
            if (m != 0) b.Parametreler["musteri"] = m.ToString(Inv);
            b.Yenile();
        }
        // Passes 0 for the person because the list of people depends on the chosen portfolio, so a
        // person from the previous list must not carry over.
        portfoySecim.Degisti += (_, _) => Yonlendir(Cevir.Tam(portfoySecim.SeciliDeger), 0);
        var uret = Ui.Buton("Dosyayı oluştur", "ikincil", "kalkan", () => Yonlendir(Cevir.Tam(portfoySecim.SeciliDeger), Cevir.Tam(kisiSecim.SeciliDeger)));
        // The print button exists only when both records were found; otherwise null is passed in
        // its place.
        var eylemler = PpArayuz.Dugmeler(portfoySecim, kisiSecim, uret,
            portfoy is not null && musteri is not null ? Ui.Buton("Yazdır / PDF", "hayalet", "yazdir", () => Yazdir(app, portfoy, musteri)) : null);
        if (portfoy is null || musteri is null)
            return Ui.Dikey(16, Ui.Kart(eylemler),
                Ui.Kart(Ui.Bos("Delil dosyası için portföyü ve kişiyi (alıcı / kiracı adayı) seçin. Portföy seçildiğinde yalnız o portföyle temas eden kişiler listelenir.", "kalkan")));

        var dokum = Pp.DelilOlaylari(app, portfoy.Id, musteri.Id);
        var satirlar = dokum.Olaylar.Select(o =>
        {
            // Takes characters 11 to 15 as the hour and minute. A string shorter than 16 counts as
            // "00:00". Times of 00:00, 12:00 or 18:00 show the date only, and any other time shows
            // date and time.
            var hh = o.Tarih.Length >= 16 ? o.Tarih[11..16] : "00:00";
            var (etiket, renk) = Turler.TryGetValue(o.Tur, out var tr) ? tr : (o.Tur, "gri");
            return new object[] { hh == "00:00" || hh == "12:00" || hh == "18:00" ? Tr.TarihBicim(o.Tarih) : Tr.TarihSaatBicim(o.Tarih),
                Ui.Rozet(etiket, renk), PpArayuz.IkiSatir(o.Baslik, o.Ayrinti, true) };
        }).ToList();
        // Any verdict other than "guclu" or "orta" shows as Zayıf with the "hata" style.
        var (karar, uyariTuru) = dokum.Karar switch { "guclu" => ("Güçlü", "basari"), "orta" => ("Orta", "uyari"), _ => ("Zayıf", "hata") };
        // The owner name stays empty when mal_sahibi_id is not filled.
        var malSahibi = Pp.Dolu(portfoy["mal_sahibi_id"]) ? app.GorunumAdi("musteri", portfoy.Tam("mal_sahibi_id")) : string.Empty;
        var telUI = PpArayuz.KisiTelefon(app, musteri);
        telUI.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var ust = Ui.Dikey(4, Ui.Yatay(6, PpArayuz.PortfoyBaglanti(portfoy),
                Ui.Yazi("· " + Pp.KonumOzet(portfoy) + " · mal sahibi " + malSahibi, true)),
                Ui.Yatay(6, Ui.Yazi("Kişi:"), PpArayuz.KisiBaglanti(app, musteri.Id), telUI));
        return new SayfaIcerigi(Ui.Dikey(16, Ui.Kart(eylemler),
            Ui.Uyari("Komisyon kalkanı: " + karar + " — " + dokum.Ozet, uyariTuru),
            Ui.Kart(Ui.Dikey(12, ust,
                Ui.Tablo([new("Tarih", false, "Auto"), new("Kayıt", false, "Auto"), new("Açıklama", false, "3*")], satirlar,
                         bos: "Bu kişi ile portföy arasında kayıt yok.")),
                baslik: "Zaman çizelgesi (" + satirlar.Count + " kayıt)")),
            "Komisyon delil dosyası — " + musteri.Metin("ad_soyad"));
    }

    /// <summary>
    /// Builds the document before writing the "disa" log entry. The file name joins the portfolio
    /// number with today's value from Tr.Bugun.
    /// </summary>
    static void Yazdir(Uygulama app, CY.Veri.Kayit portfoy, CY.Veri.Kayit musteri)
    {
        var y = Belge(app, portfoy, musteri);
        app.KayitEkle("disa", "portfoy", portfoy.Id, "Komisyon delil dosyası yazdırıldı: " + musteri.Metin("ad_soyad"));
        DisaAktar.Pdf(app, y, "komisyon-delil-dosyasi-" + portfoy.Metin("portfoy_no") + "-" + Tr.Bugun());
    }

    /// <summary>
    /// Loads the events again rather than reusing the page's list, so the PDF reflects the data at
    /// print time. acikP and acikM decide whether ada/parsel, address and TCKN/VKN appear, and
    /// whether the phone is formatted in full or masked.
    /// </summary>
    public static BelgeYazici Belge(Uygulama app, CY.Veri.Kayit portfoy, CY.Veri.Kayit musteri)
    {
        var dokum = Pp.DelilOlaylari(app, portfoy.Id, musteri.Id);
        var acikP = Pp.PortfoyAcik(app, portfoy);
        var acikM = Pp.MusteriAcik(app, musteri);
        var malSahibi = Pp.Dolu(portfoy["mal_sahibi_id"]) ? app.GorunumAdi("musteri", portfoy.Tam("mal_sahibi_id")) : string.Empty;
        var y = BelgeServisi.Yazici(app, "Komisyon delil dosyası", portfoy.Metin("portfoy_no") + " · " + musteri.Metin("ad_soyad"), null, Saat.Bugun);
        // Adds the il and a " / " prefix only when il is filled. Trim removes spaces at either end
        // when a part is empty.
        var p = new List<string> { "**" + BelgeBicim.Kacis(portfoy.Metin("portfoy_no") + " — " + portfoy.Metin("baslik")) + "**",
            BelgeBicim.Kacis(((Pp.Dolu(portfoy["il"]) ? portfoy.Metin("il") + " / " : string.Empty) + Pp.KonumOzet(portfoy)).Trim()) };
        if (acikP && (Pp.Dolu(portfoy["ada"]) || Pp.Dolu(portfoy["parsel"]))) p.Add("Ada/parsel: " + BelgeBicim.Kacis(portfoy.Metin("ada") + " / " + portfoy.Metin("parsel")));
        if (acikP && Pp.Dolu(portfoy["adres"])) p.Add(BelgeBicim.Kacis(portfoy.Metin("adres")));
        p.Add("Mal sahibi: " + BelgeBicim.Kacis(malSahibi));
        var m = new List<string> { "**" + BelgeBicim.Kacis(musteri.Metin("ad_soyad")) + "**" };
        if (acikM && Pp.Dolu(musteri["tckn_vkn"])) m.Add("TCKN/VKN: " + musteri.Metin("tckn_vkn"));
        m.Add("Telefon: " + BelgeBicim.Kacis(acikM ? Tr.TelefonBicim(musteri.Metin("telefon")) : Pp.TelMaske(musteri["telefon"])));
        m.Add("İlk belgeli temas: " + (dokum.IlkTemas is { } it ? Tr.TarihBicim(it) : "—"));
        y.Kutular(new KutuIcerigi("Taşınmaz", p), new KutuIcerigi("Alıcı / kiracı adayı", m));
        // Rows are numbered from 1 using the index. Every row shows date and time, and the
        // description puts the bold title on one line and the detail on the next.
        var satirlar = dokum.Olaylar.Select((o, n) => (IReadOnlyList<string>)new string[] { (n + 1).ToString(Inv), Tr.TarihSaatBicim(o.Tarih),
            Turler.TryGetValue(o.Tur, out var t) ? t.etiket : o.Tur, "**" + BelgeBicim.Kacis(o.Baslik) + "**\n" + BelgeBicim.Kacis(o.Ayrinti) }).ToList();
        y.Tablo(["#", "Tarih", "Kayıt", "Açıklama"], satirlar);
        var karar = dokum.Karar switch { "guclu" => "Güçlü", "orta" => "Orta", _ => "Zayıf" };
        y.Kutu("Değerlendirme: " + karar, dokum.Ozet);
        var yetkiNo = Pp.YetkiBelgeNo(app);
        // The licence number appears only when it is not empty. The note records the moment it was
        // generated.
        y.Not("Bu döküm " + BelgeBicim.Kacis(app.Ayar("firma_adi")) + (yetkiNo.Length > 0 ? " (yetki belge no " + yetkiNo + ")" : string.Empty)
            + " program kayıtlarından " + Tr.TarihSaatBicim(Tr.Simdi()) + " tarihinde üretilmiştir. Kayıtların değiştirilme geçmişi işlem kayıtlarında saklanır. "
            + "Islak imzalı yetki sözleşmesi ve taşınmaz gösterme belgesi asılları ile birlikte saklayınız; hukuki süreçte avukatınıza danışınız.");
        return y;
    }
}
