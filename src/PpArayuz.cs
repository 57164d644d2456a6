/*
 * Builds the WPF content for several record detail screens and home dashboard panels. The record
 * types are consultant, customer, listing, request, showing document, transaction and rent
 * contract. Each detail method takes the application object and one loaded record. It reads extra
 * counts and rows through app.Say, app.Db and the Pp helpers, then stacks warnings, statistic
 * tiles, tables and buttons into sections. Parts of the screen are shown or hidden according to
 * role, permission and visibility checks. Dashboard methods take only the application and query
 * today's items. Every click handler navigates through Gezgin, and the class holds no state beyond
 * the shared invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>Danışman / portföy / talep ekranlarının ortak araçları: rozetler, bağlantılı açılışlar, detay
/// gövdeleri, pano kutucukları.</summary>
public static class PpArayuz
{
    /// <summary>
    /// Counts and ranks are formatted with the invariant culture, so their digits and separators do
    /// not change with the user's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ========== Hücre / rozet yardımcıları ==========

    public static TextBlock Kalin(string? metin) { return Ui.Kalin(metin); }

    /// <summary>
    /// This is a thin pass-through, so list cells can call it without referring to Ui directly.
    /// </summary>
    public static StackPanel IkiSatir(string ust, string alt, bool kalin = false, string? altRengi = null)
    {
        return Ui.IkiSatir(ust, alt, kalin, altRengi);
    }

    /// <summary>Boş gösterim için tire hücresi.</summary>
    public static TextBlock Tire()
    {
        // The dash is rendered with the secondary flag set, so empty cells read as muted rather
        // than as data.
        return Ui.Yazi("—", true, 13);
    }

    /// <summary>Eşleşme puanını eşiklere göre renklenen bir rozet olarak verir.</summary>
    public static UIElement SkorRozet(int skor)
    {
        // Thresholds are checked from the highest down, so each score falls into the first band it
        // reaches. For example, 85 gives green, 72 gives blue, 60 gives yellow and 59 gives grey.
        string renk = skor >= 85 ? "yesil" : skor >= 70 ? "mavi" : skor >= 60 ? "sari" : "gri";
        var rozet = Ui.Rozet(skor.ToString(Inv), renk, false);
        rozet.ToolTip = "Eşleşme puanı";
        rozet.HorizontalAlignment = HorizontalAlignment.Left;
        return rozet;
    }

    /// <summary>Bir eşleşmenin eksik kriterlerini tek satırlık ikincil metin olarak üretir. Doluysa
    /// WarnBrush, boşsa "Tüm kriterler uygun" ve OkBrush kullanılır.</summary>
    public static TextBlock Eksikler(IReadOnlyCollection<string> eksik)
    {
        // Criteria are joined with " · ", so ["fiyat", "oda"] becomes "fiyat · oda".
        var blok = Ui.Yazi(eksik.Count > 0 ? string.Join(" · ", eksik) : "Tüm kriterler uygun",
            false, 11.5, false, true);
        // A resource reference, rather than a fixed brush, lets the colour follow theme resource
        // changes while the view is open.
        blok.SetResourceReference(TextBlock.ForegroundProperty,
            eksik.Count > 0 ? "WarnBrush" : "OkBrush");
        return blok;
    }

    public static Button PortfoyBaglanti(Kayit p)
    {
        // The id is copied into a local, so the click handler captures only the number and not the
        // record.
        long id = p.Id;
        return Ui.Baglanti(p.Metin("portfoy_no") + " " + Tr.Kisalt(p.Metin("baslik"), 60), () => Gezgin.Ac("portfoy", id));
    }

    /// <summary>Müşteri adını açılabilir bağlantı olarak verir; müşteri yoksa boş metin döner.</summary>
    public static UIElement KisiBaglanti(Uygulama app, object? musteriId)
    {
        // An empty id returns an empty text element instead of null, so a table cell always
        // receives something to display.
        if (Cevir.Bos(musteriId)) return Ui.Yazi("", false, 13, false, true);
        long id = Cevir.Tam(musteriId);
        return Ui.Baglanti(app.GorunumAdi("musteri", id), () => Gezgin.Ac("musteri", id));
    }

    /// <summary>Müşterinin telefonunu gösterir; kişi bu kullanıcıya açık değilse numara maskelenir.</summary>
    public static TextBlock KisiTelefon(Uygulama app, Kayit? m)
    {
        // A null record or a blank phone yields an empty element. The visibility check below is
        // then skipped.
        if (m is null || Cevir.Bos(m["telefon"])) return Ui.Yazi("", false, 13);
        // When Pp.MusteriAcik is false, the raw number is never formatted. Only the output of
        // Pp.TelMaske is shown, together with a tooltip explaining why.
        if (!Pp.MusteriAcik(app, m))
        {
            var maske = Ui.Yazi(Pp.TelMaske(m["telefon"]), true, 13);
            maske.ToolTip = "Başka danışmanın kişisi";
            return maske;
        }
        return Ui.Yazi(Tr.TelefonBicim(m.Metin("telefon")), false, 13);
    }

    /// <summary>KisiBaglanti + KisiTelefon yan yana (8px aralıkla, telefon dikeyde ortalanmış).</summary>
    public static UIElement KisiVeTelefon(Uygulama app, Kayit? m)
    {
        if (m is null) return Ui.Yazi("", false, 13, false, true);
        var telefon = KisiTelefon(app, m);
        telefon.VerticalAlignment = VerticalAlignment.Center;
        // The record's own Id is passed as the customer id, so m is expected to be a customer row.
        return Ui.Yatay(8, KisiBaglanti(app, m.Id), telefon);
    }

    /// <summary>Dolu öğeleri sağ ve alt 8px boşlukla yan yana dizer; null öğeler atlanır.</summary>
    public static WrapPanel Dugmeler(params UIElement?[] ogeler)
    {
        // Any margin already set on an element is overwritten. UIElements that are not
        // FrameworkElements are added without spacing.
        var p = new WrapPanel();
        foreach (var o in ogeler)
            if (o is not null)
            {
                if (o is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 8);
                p.Children.Add(o);
            }
        return p;
    }

    /// <summary>(Etiket, renk) çiftlerinden tek satırlık rozet satırı.</summary>
    public static WrapPanel Rozetler(params (string Ad, string? Renk)[] rozetler)
    {
        // Each pair becomes one badge, which is then laid out through Dugmeler with the same
        // spacing and null skipping.
        return PpArayuz.Dugmeler(rozetler.Select(r => Ui.Rozet(r.Ad, r.Renk)).ToArray());
    }

    /// <summary>Kutuları iki sütunlu, 10 aralıklı ızgaraya yerleştirir.</summary>
    static UIElement Izgara(params UIElement?[] kutular) => Ui.Izgara(kutular, 2, 10, 0);

    public static bool Dene(Uygulama app, Action islem)
    {
        // The result is whatever KayitIslemleri.Dene returns for the action. No extra handling
        // happens here.
        return KayitIslemleri.Dene(app, islem);
    }

    /// <summary>
    /// Builds the consultant view: four summary tiles, plus a commission table for privileged
    /// viewers. The first three tiles open lists filtered by this consultant. The fourth counts
    /// showing-document items whose header is dated from the start of the current month.
    /// </summary>
    public static object DanismanDetay(Uygulama app, Kayit d)
    {
        long id = d.Id;
        var kutular = new UIElement?[]
        {
            Ui.Istatistik("Aktif portföy", d.Tam("aktif_portfoy").ToString(Inv), "bina", "mavi",
                tiklandi: () => Gezgin.Liste("portfoy", new { sorumlu_danisman_id = id, mod = "aktif" })),
            Ui.Istatistik("Kişi", d.Tam("musteri_sayisi").ToString(Inv), "kullanicilar", "mor",
                tiklandi: () => Gezgin.Liste("musteri", new { sorumlu_danisman_id = id })),
            Ui.Istatistik("Aktif talep", app.Say("talep", new Kosul { ["sorumlu_danisman_id"] = id, ["durum"] = "aktif" }).ToString(Inv), "hedef", "turuncu",
                tiklandi: () => Gezgin.Liste("talep", new { sorumlu_danisman_id = id, mod = "aktif" })),
            Ui.Istatistik("Bu ay gösterim", app.Db.DegerTam(
                "SELECT COUNT(*) FROM `yer_gosterme_kalem` k JOIN `yer_gosterme` y ON y.`id` = k.`yer_gosterme_id` "
                + "WHERE y.`danisman_id` = ? AND y.`tarih` >= ?", id, Tr.AyBasi() + " 00:00:00").ToString(Inv), "goz", "turkuaz"),
        };
        // The commission section is appended to this same panel, so the summary always comes
        // first.
        var icerik = Ui.Dikey(16, Ui.Bolum("Özet", Izgara(kutular)));
        string rol = Pp.Rol(app);
        // Only the yonetici and muhasebe roles, or the consultant viewing their own record, see
        // commission amounts.
        if (rol is "yonetici" or "muhasebe" || Pp.BenimDanisman(app) == id)
        {
            var satirlar = new List<object?[]>();
            // Unpaid counts only shares still marked bekliyor on transactions already tamamlandi.
            // Cancelled transactions are excluded by the query itself.
            decimal odenmemis = 0, buYil = 0;
            string yil = Saat.Bugun.Year.ToString(Inv);
            foreach (var k in app.Db.Satirlar(
                "SELECT k.*, i.`islem_no`, i.`islem_tarihi`, i.`durum` AS islem_durum FROM `komisyon_paylasim` k "
                + "JOIN `islem` i ON i.`id` = k.`islem_id` WHERE k.`danisman_id` = ? AND i.`durum` <> 'iptal' "
                + "ORDER BY i.`islem_tarihi` DESC LIMIT 30", id))
            {
                if (k.Metin("odeme_durumu") == "bekliyor" && k.Metin("islem_durum") == "tamamlandi")
                    odenmemis += k.Ondalik("tutar");
                // buYil sums the shares dated in the current calendar year. Only the latest 30
                // shares are read, so both totals cover those rows alone.
                if (k.Metin("islem_tarihi").StartsWith(yil, StringComparison.Ordinal))
                    buYil += k.Ondalik("tutar");
                // The transaction id is captured per row, so each link opens its own transaction.
                long islemId = k.Tam("islem_id");
                satirlar.Add(new object?[]
                {
                    Ui.Baglanti(k.Metin("islem_no"), () => Gezgin.Ac("islem", islemId)),
                    Tr.TarihBicim(k["islem_tarihi"]),
                    app.Goster("komisyon_paylasim", "rol", k["rol"]),
                    "%" + Tr.SayiKisa(k["oran_yuzde"]),
                    Kalin(Tr.ParaBicim(k["tutar"])),
                    IkiSatir(app.Goster("komisyon_paylasim", "odeme_durumu", k["odeme_durumu"]),
                        Pp.Dolu(k["odeme_tarihi"]) ? Tr.TarihBicim(k["odeme_tarihi"]) : null),
                });
            }
            var tablo = Ui.Tablo(new TabloSutunu[]
                {
                    new TabloSutunu("İşlem"), new TabloSutunu("Tarih"), "Rol", new TabloSutunu("Oran", true),
                    new TabloSutunu("Tutar", true), new TabloSutunu("Ödeme"),
                }, satirlar, null, null, "Prim kaydı yok.", true, null, true);
            // The header embeds both totals, so it can only be built after the loop has summed
            // every row.
            icerik.Children.Add(Ui.Bolum("Prim dökümü — bu yıl " + Tr.ParaBicim(buYil) + " · ödenmemiş " + Tr.ParaBicim(odenmemis), tablo));
        }
        return icerik;
    }

    /// <summary>
    /// For a customer hidden from this user, only a data-protection notice is returned, with a
    /// button that pre-fills a callback activity for the responsible consultant. Statistics,
    /// contact actions and consent badges are built only for visible customers.
    /// </summary>
    public static object MusteriDetay(Uygulama app, Kayit m)
    {
        long id = m.Id;
        if (!Pp.MusteriAcik(app, m))
        {
            var sorumlu = m["sorumlu_danisman_id"];
            var not = Ui.Buton("Sorumlu danışmana \"geri ara\" notu bırak", "ikincil", "mesaj",
                () => Gezgin.YeniKayit("aktivite", new { musteri_id = id, danisman_id = sorumlu, tur = "arama", baslik = "Geri ara: " + m.Metin("ad_soyad") }));
            return Ui.Bolum("Veri koruma", Ui.Dikey(10,
                Ui.Uyari("Bu kişi " + Pp.DanismanAdi(app, sorumlu) + " danışmanının sorumluluğunda. Telefon maskeli gösterilir; e-posta, kimlik, adres ve IBAN gizlidir. Kişiyle ilgili bir gelişme varsa sorumlu danışmana not bırakın.", "uyari"),
                Dugmeler(not)));
        }
        // An empty or missing last-contact value shows "—" with no subtitle. Otherwise the
        // subtitle is the day difference followed by " gün önce".
        string? sonTemas = m.MetinVeyaNull("son_temas");
        var kutular = new UIElement?[]
        {
            Ui.Istatistik("Aktif talep", app.Say("talep", new Kosul { ["musteri_id"] = id, ["durum"] = "aktif" }).ToString(Inv), "hedef", "mor"),
            Ui.Istatistik("Portföyleri", app.Say("portfoy", new Kosul { ["mal_sahibi_id"] = id }).ToString(Inv), "bina", "mavi"),
            Ui.Istatistik("Gösterim", app.Db.DegerTam(
                "SELECT COUNT(*) FROM `yer_gosterme_kalem` k JOIN `yer_gosterme` y ON y.`id` = k.`yer_gosterme_id` WHERE y.`musteri_id` = ?", id).ToString(Inv), "goz", "turkuaz"),
            Ui.Istatistik("Son temas", !string.IsNullOrEmpty(sonTemas) ? Tr.TarihBicim(sonTemas) : "—", "saat", "gri",
                !string.IsNullOrEmpty(sonTemas) ? Tr.GunFarki(Pp.Gun(sonTemas), Tr.Bugun()) + " gün önce" : null),
        };
        string ad = Pp.IlkAd(m["ad_soyad"]);
        var hizli = new List<UIElement?>();
        // The messaging button appears only with a stored phone. Its greeting uses the first name
        // from Pp.IlkAd and the firm_adi setting.
        if (Pp.Dolu(m["telefon"]))
        {
            string tel = m.Metin("telefon");
            hizli.Add(Ui.Buton("WhatsApp", "basari", "whatsapp", () => Ileti.Baglanti(
                Pp.WaUrl(tel, "Merhaba " + ad + ", " + app.Ayar("firma_adi") + " olarak size ulaşıyoruz."))));
        }
        // Each quick action is added only when the user may write that record type. A user with no
        // such rights gets just the messaging button, or nothing.
        if (app.Kimlik.Izin("talep", "yaz"))
            hizli.Add(Ui.Buton("Yeni talep", "ikincil", "hedef",
                () => Gezgin.YeniKayit("talep", new { musteri_id = id })));
        if (app.Kimlik.Izin("portfoy", "yaz"))
            hizli.Add(Ui.Buton("Yeni portföy (mal sahibi)", "ikincil", "bina",
                () => Gezgin.YeniKayit("portfoy", new { mal_sahibi_id = id, durum = "taslak" })));
        if (app.Kimlik.Izin("aktivite", "yaz"))
            hizli.Add(Ui.Buton("Görüşme kaydı", "hayalet", "telefon",
                () => Gezgin.YeniKayit("aktivite", new { musteri_id = id, tur = "arama", durum = "tamamlandi", baslik = "Görüşme: " + m.Metin("ad_soyad") })));
        // There are always exactly two badges. One shows consent with its date in green, or a red
        // badge when absent. The other shows the bulk-message approval, or a yellow caution when
        // missing.
        var rozetler = PpArayuz.Rozetler(
            m.Tam("kvkk_onay") != 0 ? ("KVKK rızası " + Tr.TarihBicim(m["kvkk_onay_tarihi"]), "yesil") : ("KVKK rızası yok", "kirmizi"),
            m.Tam("iys_onay") != 0 ? ("İYS onaylı", "yesil") : ("İYS onayı yok — toplu ticari ileti göndermeyin", "sari"));
        return Ui.Bolum("Özet ve hızlı işlemler", Ui.Dikey(12, Izgara(kutular), Dugmeler(hizli.ToArray()), rozetler));
    }

    /// <summary>
    /// Builds the listing view: compliance warnings, four tiles, action buttons, a table of
    /// documented contacts and an optional price history. Warnings are shown only for aktif or
    /// opsiyonlu listings.
    /// </summary>
    public static object PortfoyDetay(Uygulama app, Kayit p)
    {
        long id = p.Id;
        bool acik = Pp.PortfoyAcik(app, p);
        var icerik = Ui.Dikey(10);
        string? durum = p.MetinVeyaNull("durum");
        if (durum is "aktif" or "opsiyonlu")
        {
            // The missing-contract error takes precedence. The verification warning is checked
            // only when the listing is not yetkisiz.
            if (p.Metin("yetki_durumu") == "yetkisiz")
                icerik.Children.Add(Ui.Uyari("Geçerli (imzalı ve süresi dolmamış) yazılı yetki sözleşmesi yok. Portföy portallarda yayınlanmamalı; hizmet bedeli talebi için yazılı yetki gerekir.", "hata"));
            else if (p.Tam("eids_dogrulandi") == 0)
                icerik.Children.Add(Ui.Uyari("EİDS doğrulaması yok: mal sahibinin e-Devlet üzerinden ofisinize ilan yetkisi vermesi gerekir; vermeden portal ilanı yayınlanamaz.", "uyari"));
            // The waiting threshold comes from a sector setting with a default of 60. A listing at
            // 75 days therefore gets the revision reminder, and one at 59 does not.
            long bekleme = app.SektorAyarTam("bekleme_gunu", 60);
            if (p.Tam("portfoyde_gun") >= bekleme)
                icerik.Children.Add(Ui.Uyari(p.Tam("portfoyde_gun") + " gündür portföyde. Mal sahibine aylık raporu gönderip fiyat revizyonu görüşün.", "bilgi"));
        }
        // Any value other than yetkisiz or tek_yetki, including an empty one, is labelled Genel
        // yetki.
        string yetkiAdi = p.Metin("yetki_durumu") switch { "yetkisiz" => "Yetkisiz", "tek_yetki" => "Tek yetkili", _ => "Genel yetki" };
        // When uygun_talep is null the tile shows "—". The tile is clickable only when Pp.Dolu
        // accepts the value.
        object? uygun = p["uygun_talep"];
        icerik.Children.Add(Izgara(
            Ui.Istatistik("Portföyde", p["portfoyde_gun"] is null ? "—" : p.Tam("portfoyde_gun") + " gün", "saat", "gri"),
            Ui.Istatistik("Gösterim", p.Tam("gosterim_sayisi").ToString(Inv), "goz", "turkuaz"),
            Ui.Istatistik("Uygun talep", uygun is null ? "—" : Cevir.Tam(uygun).ToString(Inv), "hedef", "mor",
                tiklandi: Pp.Dolu(uygun) ? (Action)(() => Gezgin.Sayfa("eslestirme", new { v = "portfoy", id })) : null),
            Ui.Istatistik("Yetki", yetkiAdi, "sertifika", p.Metin("yetki_durumu") == "yetkisiz" ? "kirmizi" : "yesil",
                Pp.Dolu(p["yetki_bitis"]) ? "Bitiş " + Tr.TarihBicim(p["yetki_bitis"]) + (p.Tam("eids_dogrulandi") != 0 ? " · EİDS ✓" : " · EİDS yok") : null)));
        // The owner report and the listing-text share buttons are always present. The others are
        // appended conditionally below.
        var islemler = new List<UIElement?>
        {
            Ui.Buton("Mal sahibi raporu", "ikincil", "yazdir",
                () => Gezgin.Yazdir("portfoy", id, "mal-sahibi-raporu")),
            Ui.Buton("İlan metnini WhatsApp'ta paylaş", "basari", "whatsapp",
                () => Ileti.Baglanti(Pp.WaUrl(null, p.Metin("ilan_metni")))),
        };
        // Offered only to users who can write contracts, only while the listing is yetkisiz, and
        // not after it is sold or rented.
        if (app.Kimlik.Izin("yetki_sozlesmesi", "yaz") && p.Metin("yetki_durumu") == "yetkisiz"
            && p.MetinVeyaNull("durum") is not ("satildi" or "kiralandi"))
        {
            object? malSahibi = p["mal_sahibi_id"];
            // kiralik and devren_kiralik map to kiralama. Every other transaction type maps to
            // satis.
            string tur = p.Metin("islem_turu") is "kiralik" or "devren_kiralik" ? "kiralama" : "satis";
            islemler.Add(Ui.Buton("Yetki sözleşmesi ekle", "ana", "sertifika",
                () => Gezgin.YeniKayit("yetki_sozlesmesi", new { portfoy_id = id, mal_sahibi_id = malSahibi, sozlesme_turu = tur })));
        }
        // The parcel lookup needs the listing to be open to the user and both ada and parsel to be
        // non-blank after trimming. The third argument shows the parcel pair.
        if (acik && p.Metin("ada").Trim().Length > 0 && p.Metin("parsel").Trim().Length > 0)
        {
            islemler.Add(Ui.Buton("TKGM parsel sorgu", "hayalet", "harita",
                () => Ileti.Baglanti("https://parselsorgu.tkgm.gov.tr/"),
                "Ada " + p.Metin("ada") + " / parsel " + p.Metin("parsel")));
        }
        // The owner row is fetched only when an owner id is set. The summary button then also
        // requires a phone and a visible owner.
        Kayit? sahip = Pp.Dolu(p["mal_sahibi_id"]) ? app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", p.Tam("mal_sahibi_id")) : null;
        if (sahip is not null && Pp.Dolu(sahip["telefon"]) && Pp.MusteriAcik(app, sahip))
        {
            string ozetMetin = "Merhaba " + Pp.IlkAd(sahip["ad_soyad"]) + ", " + p.Metin("portfoy_no") + " portföyünüz için kısa özet: "
                + p.Tam("gosterim_sayisi") + " gösterim, " + Cevir.Tam(uygun) + " uygun alıcı/kiracı talebi, "
                + p.Tam("portfoyde_gun") + " gündür yayında. Ayrıntılı raporu iletiyoruz. " + app.Ayar("firma_adi");
            string tel = sahip.Metin("telefon");
            islemler.Add(Ui.Buton("Mal sahibine WhatsApp özeti", "hayalet", "mesaj",
                () => Ileti.Baglanti(Pp.WaUrl(tel, ozetMetin))));
        }
        icerik.Children.Add(Dugmeler(islemler.ToArray()));
        var detay = Ui.Dikey(16, Ui.Bolum("Portföy özeti", icerik));
        // Komisyon kalkanı: portföyü gören ya da kendisine gönderilen kişiler.
        var kalkan = new List<object?[]>();
        // Each contact pair becomes one row. Missing showing date, send date or offer each fall
        // back to a dash cell, and the last cell opens the evidence page for this listing and
        // person.
        foreach (var (musteri, temas) in Pp.PortfoyTemaslari(app, id))
            kalkan.Add(new object?[]{
                PpArayuz.KisiBaglanti(app, musteri),
                temas.Gosterme is not null ? PpArayuz.IkiSatir(Tr.TarihBicim(temas.Gosterme), temas.Belge) : PpArayuz.Tire(),
                temas.Gonderim is not null ? Tr.TarihBicim(temas.Gonderim) : PpArayuz.Tire(),
                temas.Teklif is not null ? Tr.ParaBicim(temas.Teklif) : PpArayuz.Tire(),
                Ui.Buton("Delil", "hayalet", "kalkan", () => Gezgin.Sayfa("delil", new { portfoy = id, musteri }), "Komisyon delil dosyası"),
            });
        // The count in the header is the number of rows built above, so it is computed before the
        // table.
        detay.Children.Add(Ui.Bolum("Komisyon kalkanı — portföyü görenler / gönderilenler (" + kalkan.Count + ")", Ui.Tablo(new TabloSutunu[]
            {
                "Kişi", new TabloSutunu("Gösterim"), new TabloSutunu("Gönderim"), new TabloSutunu("En yüksek teklif", true), new TabloSutunu(""),
            }, kalkan, null, null, "Henüz bu portföyle belgeli temas eden kişi yok.", true, null, true)));
        // Fiyat geçmişi — sistem_kayit'taki portföy güncellemelerinde "Fiyat: X → Y" özeti.
        var fiyatlar = new List<object?[]>();
        // Only the 40 most recent update log entries for this listing are scanned, newest first.
        foreach (var k in app.Db.Satirlar("SELECT `tarih`, `kullanici_ad`, `ozet` FROM `sistem_kayit` WHERE `varlik` = 'portfoy' AND `kayit_id` = ? AND `islem` = 'guncelle' ORDER BY `id` DESC LIMIT 40", id))
        {
            // The first group is lazy and stops at the arrow, and the second stops before a
            // semicolon. So "Fiyat: 1.500.000 → 1.450.000; Oda: 3" gives old 1.500.000 and new
            // 1.450.000. Entries without the pattern are skipped.
            var m = Regex.Match(k.Metin("ozet"), @"Fiyat: ([^;]+?) → ([^;]+)");
            if (m.Success)
                fiyatlar.Add(new object?[] { Tr.TarihSaatBicim(k["tarih"]), m.Groups[1].Value.Trim(), Kalin(m.Groups[2].Value.Trim()), k.Metin("kullanici_ad") });
        }
        // The price history section is left out entirely when no entry matched.
        if (fiyatlar.Count > 0)
            detay.Children.Add(Ui.Bolum("Fiyat geçmişi", Ui.Tablo(new TabloSutunu[]
                {
                    new TabloSutunu("Tarih"), new TabloSutunu("Eski fiyat", true, "*"),
                    new TabloSutunu("Yeni fiyat", true, "*"), "Değiştiren",
                }, fiyatlar, null, null, "Kayıt bulunamadı.", true, null, false)));
        return detay;
    }

    /// <summary>
    /// Returns null when there is nothing to show. That happens for every non-active request, and
    /// for active ones only if no portfolios section is built.
    /// </summary>
    public static object? TalepDetay(Uygulama app, Kayit t)
    {
        var icerik = Ui.Dikey(12);
        // The follow-up date and today are compared as ordinal strings. The warning fires only
        // when the date sorts strictly before today.
        if (t.Metin("durum") == "aktif" && Pp.Dolu(t["takip_tarihi"]) && string.CompareOrdinal(t.Metin("takip_tarihi"), Tr.Bugun()) < 0)
            icerik.Children.Add(Ui.Uyari("Soğuyan müşteri: geri dönüş tarihi " + Tr.TarihBicim(t["takip_tarihi"]) + " geçti. Kişiyi arayın ya da yeni portföy paylaşın.", "uyari"));
        // The warning above requires aktif, so a non-active request always reaches this line with
        // an empty panel and returns null.
        if (t.Metin("durum") != "aktif") return icerik.Children.Count > 0 ? icerik : null;
        long talepId = t.Id;
        var satirlar = new List<object?[]>();
        // The matching-centre button is built only for the danisman and asistan roles. Otherwise
        // it stays null and the table is shown alone.
        Button? eslestirme = app.Kimlik.RolIzinli("danisman", "asistan")
            ? Ui.Buton("Eşleştirme merkezi", "ikincil", "hedef", () => Gezgin.Sayfa("eslestirme", new { v = "talep", id = talepId }))
            : null;
        // At most the first 8 pairs are used, in the order Pp.TalepIcinPortfoyler yields them.
        foreach (var (pr, sonuc) in Pp.TalepIcinPortfoyler(app, t).Take(8))
        {
            // Each row looks up an existing match record. Without one, the status cell shows a
            // grey Gönderilmedi badge.
            var eslesme = Pp.EslesmeBul(app, t.Id, pr.Id);
            satirlar.Add(new object?[]
            {
                SkorRozet(sonuc.Skor),
                Ui.Dikey(2, PortfoyBaglanti(pr), Eksikler(sonuc.Eksikler)),
                Pp.KonumOzet(pr),
                Tr.ParaBicim(pr["fiyat"]),
                eslesme is not null ? Ui.SecimRozeti(app, "eslesme", "durum", eslesme["durum"]) : Ui.Rozet("Gönderilmedi", "gri"),
            });
        }
        // The empty-table message quotes the current threshold from Pp.Esik.
        var tablo = Ui.Tablo(new TabloSutunu[]
            {
                new TabloSutunu("Puan"), new TabloSutunu("Portföy", false, "2*"), "Konum", new TabloSutunu("Fiyat", true), new TabloSutunu("Durum"),
            }, satirlar, null, null, "Eşiği (" + Pp.Esik(app) + " puan) geçen aktif portföy yok.", true, null, true);
        UIElement govde = eslestirme is not null ? Ui.Dikey(8, tablo, Dugmeler(eslestirme)) : tablo;
        icerik.Children.Add(Ui.Bolum("En uygun portföyler", govde));
        return icerik;
    }

    /// <summary>
    /// Returns null when the document has no missing-signature warning and no earlier showings, so
    /// callers can omit the section.
    /// </summary>
    public static object? GostermeDetay(Uygulama app, Kayit y)
    {
        var icerik = Ui.Dikey(12);
        // The warning appears only when both the customer approval flag is zero and no signature
        // image is stored.
        if (y.Tam("musteri_beyani_onay") == 0 && Cevir.Bos(y["imza"]))
            icerik.Children.Add(Ui.Uyari("Belge müşteriye onaylatılmadı ya da imza görüntüsü yüklenmedi. Komisyon delili için belgeyi yazdırıp imzalatın ve fotoğrafını ekleyin.", "uyari"));
        // Belgedeki her portföy için bu kişiye daha önce yapılmış gösterim.
        var oncekiBelgeler = new List<object?[]>();
        // For each item, Pp.IlkGosterme looks up a showing of the same listing to the same
        // customer, excluding this document.
        foreach (var k in app.Kalemler("yer_gosterme", y.Id))
        {
            Kayit? onceki = Pp.IlkGosterme(app, y.Tam("musteri_id"), k.Tam("portfoy_id"), y.Id);
            // A row is added only when that earlier document's date sorts strictly before this one
            // as an ordinal string. An equal date adds nothing.
            if (onceki is not null && string.CompareOrdinal(onceki.Metin("tarih"), y.Metin("tarih")) < 0)
            {
                long oid = onceki.Id;
                oncekiBelgeler.Add(new object?[] { app.GorunumAdi("portfoy", k.Tam("portfoy_id")), Ui.Baglanti(onceki.Metin("belge_no"), () => Gezgin.Ac("yer_gosterme", oid)), Tr.TarihSaatBicim(onceki["tarih"]) });
            }
        }
        if (oncekiBelgeler.Count > 0)
            icerik.Children.Add(Ui.Bolum("Bu kişiye daha önce gösterilen taşınmazlar", Ui.Tablo(new TabloSutunu[]
                {
                    "Portföy", new TabloSutunu("Önceki belge"), new TabloSutunu("Tarih"),
                }, oncekiBelgeler, null, null, "Kayıt bulunamadı.", true, null, false)));
        return icerik.Children.Count > 0 ? icerik : null;
    }

    public static object IslemDetay(Uygulama app, Kayit i)
    {
        // Builds the closing-check section for a transaction: fee against the legal ceiling,
        // invoice and remaining amounts, and four compliance badges.
        decimal tavan = Pp.Tavan(app, i);
        decimal bedel = i.Ondalik("toplam_hizmet_bedeli");
        // For example, an islem_bedeli of 2,000,000 with a kapora of 200,000 gives 1,800,000
        // before Pp.Yuvarla.
        decimal kalan = Pp.Yuvarla(i.Ondalik("islem_bedeli") - i.Ondalik("kapora_tutari"));
        // The fee is green while it is at most the ceiling plus 0.01. So a ceiling of 1000 accepts
        // 1000.005, and 1000.02 turns red. A zero ceiling shows 0 percent instead of dividing by
        // zero.
        UIElement kutular = Izgara(
            Ui.Istatistik("Yasal tavan (KDV hariç)", Tr.ParaBicim(tavan), "kalkan", bedel <= tavan + 0.01m ? "yesil" : "kirmizi", "Kullanılan %" + Tr.SayiKisa(tavan > 0 ? bedel / tavan * 100 : 0, 1)),
            Ui.Istatistik("Fatura edilecek (KDV dahil)", Tr.ParaBicim(bedel + i.Ondalik("kdv_tutari")), "fis", "mavi",
                "Tahsil edilen " + Tr.ParaBicim(i["tahsil_edilen"] ?? 0)),
            Ui.Istatistik("Alıcının kalan ödemesi", Tr.ParaBicim(kalan), "para", "turuncu", "Bedel − kapora"),
            Ui.Istatistik("Ofis net", Tr.ParaBicim(i["ofis_net_hizmet"] ?? 0), "cuzdan", "yesil",
                i.Ondalik("ortak_ofis_tutari") > 0 ? "Ortak ofis " + Tr.ParaBicim(i["ortak_ofis_tutari"]) : null));
        // Each badge turns green or blue when its field is filled. Missing links are red, a
        // pending identity check is yellow and a missing invoice number is grey.
        var rozetler = PpArayuz.Rozetler(
            Pp.Dolu(i["yetki_sozlesmesi_id"]) ? ("Yetki sözleşmesi bağlı", "yesil") : ("Yetki sözleşmesi yok", "kirmizi"),
            Pp.Dolu(i["yer_gosterme_id"]) ? ("Gösterme belgesi bağlı", "yesil") : ("Gösterme belgesi yok", "kirmizi"),
            i.Tam("masak_kimlik_tespiti") != 0 ? ("MASAK kimlik tespiti yapıldı", "yesil") : ("MASAK kimlik tespiti bekliyor", "sari"),
            Pp.Dolu(i["fatura_no"]) ? ("Fatura " + i.Metin("fatura_no"), "mavi") : ("Fatura no girilmedi", "gri"));
        long id = i.Id;
        return Ui.Bolum("Kapanış kontrolü", Ui.Dikey(12, kutular, rozetler, Dugmeler(Ui.Buton("Komisyon delil dosyası", "ikincil", "kalkan", () => Gezgin.Sayfa("delil", new { v = "islem", id })))));
    }

    public static object KiraDetay(Uygulama app, Kayit s)
    {
        // Every tile and the warning come from the single result of Pp.KiraArtis.
        KiraArtisi artis = Pp.KiraArtis(app, s);
        // With no next increase date, the count stays null. The code treats a negative count as a
        // date already passed.
        int? gunKaldi = artis.Tarih is null ? null : Tr.GunFarki(Tr.Bugun(), artis.Tarih);
        var icerik = Ui.Dikey(12);
        // The tile turns orange at 30 days or fewer, including overdue negatives, and is grey when
        // null. A value of -5 reads "5 gün geçti" and 12 reads "12 gün kaldı".
        var kutular = new UIElement?[]
        {
            Ui.Istatistik("Mevcut kira", Tr.ParaBicim(artis.Eski), "para", "mavi"),
            Ui.Istatistik("Sonraki artış", artis.Tarih is not null ? Tr.TarihBicim(artis.Tarih) : "—", "takvim",
                gunKaldi is <= 30 ? "turuncu" : "gri",
                gunKaldi is null ? null : (gunKaldi < 0 ? Math.Abs(gunKaldi.Value) + " gün geçti" : gunKaldi + " gün kaldı")),
            Ui.Istatistik("Uygulanacak oran", "%" + Tr.SayiKisa(artis.Uygulanan), "yuzde", "mor",
                artis.TufeDonem.Length > 0 ? "TÜFE: " + artis.TufeDonem : null),
            Ui.Istatistik("Yeni kira", Tr.ParaBicim(artis.Yeni), "artis", "yesil"),
        };
        // The warning text from KiraArtis is placed above the tiles when present.
        if (artis.Uyari is not null) icerik.Children.Add(Ui.Uyari(artis.Uyari, "uyari"));
        icerik.Children.Add(Izgara(kutular));
        // The print button is always shown. The rent-period shortcut is added only for the asistan
        // and muhasebe roles, and a null entry is skipped by Dugmeler.
        icerik.Children.Add(Dugmeler(
            Ui.Buton("Artış bildirim yazısı", "ikincil", "yazdir", () => Gezgin.Yazdir("kira_sozlesmesi", s.Id, "kira-artis")),
            app.Kimlik.RolIzinli("asistan", "muhasebe") ? Ui.Buton("Aylık kira dönemi", "hayalet", "fis", () => Gezgin.Sayfa("kira-donem")) : null));
        return Ui.Bolum("Yıllık artış (TBK 344) ve borç", icerik);
    }

    // ========== Panolar ==========

    /// <summary>Ajanda panosunun saate göre sıralanan bir satırı.</summary>
    private sealed record AjandaSatiri(string Saat, object?[] Hucreler);

    /// <summary>Bugünün randevuları ve tapu randevuları, saate göre sıralı.</summary>
    public static object PanoAjanda(Uygulama app)
    {
        // Lists today's planned or postponed activities and today's land-registry appointments in
        // one table sorted by time.
        string bugun = Tr.Bugun();
        var kosul = new Kosul { ["baslangic >="] = bugun + " 00:00:00", ["baslangic <="] = bugun + " 23:59:59", ["durum"] = new[] { "planlandi", "ertelendi" } };
        // Users in the danisman role see only their own activities. Other roles see every
        // consultant's.
        long? danisman = Pp.Rol(app) == "danisman" ? Pp.BenimDanisman(app) : null;
        if (danisman is not null) kosul["danisman_id"] = danisman;
        var satirlar = new List<AjandaSatiri>();
        // At most 12 activities are read, in start order.
        foreach (var a in app.Listele("aktivite", kosul, "baslangic ASC", 12))
        {
            // The time is characters 11 to 15 of the start value, for example 14:30. Shorter
            // values give an empty string, which sorts first.
            string saat = a.Metin("baslangic").Length >= 16 ? a.Metin("baslangic")[11..16] : "";
            long aid = a.Id;
            var konu = Ui.Dikey(2, Ui.Baglanti(Tr.Kisalt(a.Metin("baslik"), 60), () => Gezgin.Ac("aktivite", aid)));
            if (Pp.Dolu(a["musteri_id"])) konu.Children.Add(Ui.Yazi(app.GorunumAdi("musteri", a.Tam("musteri_id")), true, 11.5));
            satirlar.Add(new AjandaSatiri(saat, new object?[] { Kalin(saat), Ui.SecimRozeti(app, "aktivite", "tur", a["tur"]), konu, Pp.DanismanAdi(app, a["danisman_id"]) }));
        }
        // Land-registry rows need read permission on islem. At most 5 are added, and they are not
        // filtered by consultant.
        if (app.Kimlik.Izin("islem", "oku"))
            foreach (var o in app.Listele("islem", new Kosul { ["tapu_randevu >="] = bugun + " 00:00:00", ["tapu_randevu <="] = bugun + " 23:59:59", ["durum"] = new[] { "kaporali", "tapu_bekliyor" } }, "tapu_randevu ASC", 5))
            {
                string saat = o.Metin("tapu_randevu").Length >= 16 ? o.Metin("tapu_randevu")[11..16] : "";
                long iid = o.Id;
                satirlar.Add(new AjandaSatiri(saat, new object?[] { Kalin(saat), Ui.Rozet("Tapu", "mor"), Ui.Baglanti(o.Metin("islem_no") + " tapu devri", () => Gezgin.Ac("islem", iid)), "" }));
            }
        // OrderBy is stable, so at equal times activities stay ahead of land-registry rows.
        satirlar = satirlar.OrderBy(s => s.Saat, StringComparer.Ordinal).ToList();
        if (satirlar.Count == 0)
            return Ui.Bos("Bugün için planlanmış randevu, gösterim ya da tapu işlemi yok.", "takvim", Ui.Buton("Randevu ekle", "ikincil", "ekle", () => Gezgin.YeniKayit("aktivite", new { tur = "randevu" })));
        return Ui.Dikey(10,
            Ui.Tablo(new TabloSutunu[]
                {
                    new TabloSutunu("Saat"), new TabloSutunu("Tür"), new TabloSutunu("Konu", false, "2*"), "Danışman",
                }, satirlar.Select(s => s.Hucreler), null, null, "Kayıt bulunamadı.", true, null, false),
            Dugmeler(Ui.Buton("Takvim", "hayalet", "takvim", () => Gezgin.Sayfa("__ajanda"))));
    }

    public static object PanoDikkat(Uygulama app)
    {
        // Pp.GunlukBakim runs before any count, so the counts below see its effects.
        Pp.GunlukBakim(app);
        string bugun = Tr.Bugun();
        var satirlar = new List<object?[]>();
        // A non-empty entity name requires read permission and counts rows through app.Say. An
        // empty name skips the permission check and uses the precomputed count, with null as 0.
        // Zero counts add no row, and rows appear in call order.
        void Ekle(string varlik, Kosul kosul, int? hazir, string metin, Action git, string renk)
        {
            if (varlik.Length > 0 && !app.Kimlik.Izin(varlik, "oku")) return;
            int n = varlik.Length > 0 ? (int)app.Say(varlik, kosul) : hazir.GetValueOrDefault();
            if (n > 0) satirlar.Add(new object?[] { Ui.Baglanti(metin, git), Ui.Rozet(n.ToString(Inv), renk) });
        }
        Ekle("yetki_sozlesmesi", new Kosul { ["durum"] = "imzali", ["bitis >="] = bugun, ["bitis <="] = Tr.TarihEkle(bugun, 30, "day") },
            null, "30 gün içinde bitecek yetki sözleşmesi", () => Gezgin.Rapor("yetki-takip"), "turuncu");
        Ekle("portfoy", new Kosul { ["durum"] = "aktif", ["yetki_durumu"] = "yetkisiz" }, null,
            "Geçerli yazılı yetkisi olmayan aktif portföy", () => Gezgin.Liste("portfoy", new { mod = "aktif", yetki_durumu = "yetkisiz" }), "kirmizi");
        // Excluding yetkisiz here keeps a listing without a contract from also being counted as
        // missing verification.
        Ekle("portfoy", new Kosul { ["durum"] = "aktif", ["yetki_durumu !="] = "yetkisiz", ["eids_dogrulandi"] = 0 }, null,
            "EİDS doğrulaması eksik aktif portföy", () => Gezgin.Liste("portfoy", new { mod = "aktif", eids_dogrulandi = "0" }), "kirmizi");
        Ekle("talep", new Kosul { ["durum"] = "aktif", ["takip_tarihi <"] = bugun }, null,
            "Soğuyan müşteri: geri dönüş tarihi geçen aktif talep", () => Gezgin.Liste("talep", new { mod = "aktif" }), "sari");
        // The same sector setting and default of 60 as the listing view apply. Listings registered
        // on or before today minus that many days are counted.
        int bekleme = (int)app.SektorAyarTam("bekleme_gunu", 60);
        Ekle("portfoy", new Kosul { ["durum"] = "aktif", ["kayit_tarihi <="] = Tr.TarihEkle(bugun, -bekleme, "day") }, null,
            bekleme + " günü geçen portföy (fiyat revizyonu / mal sahibi raporu)", () => Gezgin.Liste("portfoy", new { mod = "aktif" }), "sari");
        Ekle("teklif", new Kosul { ["durum"] = new[] { "verildi", "mal_sahibine_iletildi", "karsi_teklif" }, ["gecerlilik <="] = Tr.TarihEkle(bugun, 1, "day") }, null,
            "Geçerliliği bugün/yarın biten teklif", () => Gezgin.Liste("teklif"), "turuncu");
        Ekle("islem", new Kosul { ["durum"] = new[] { "kaporali", "tapu_bekliyor" }, ["tapu_randevu >="] = bugun + " 00:00:00", ["tapu_randevu <="] = Tr.TarihEkle(bugun, 1, "day") + " 23:59:59" }, null,
            "Bugün/yarın tapu randevusu", () => Gezgin.Liste("islem", new { mod = "tapu_bekliyor" }), "mor");
        Ekle("ilan_yayini", new Kosul { ["durum"] = "yayinda", ["bitis_tarihi <="] = Tr.TarihEkle(bugun, 3, "day") }, null,
            "3 gün içinde süresi dolacak ilan", () => Gezgin.Liste("ilan_yayini", new { mod = "yayinda" }), "sari");
        Ekle("kira_tahakkuk", new Kosul { ["vade_tarihi <"] = bugun, ["kalan >"] = 0.009m }, null,
            "Vadesi geçen kira / aidat", () => Gezgin.Sayfa("kira-donem"), "kirmizi");
        Ekle("kira_sozlesmesi", new Kosul { ["durum"] = "aktif", ["sonraki_artis <="] = Tr.TarihEkle(bugun, 30, "day") }, null,
            "Yıl dönümü gelen kira artışı (TÜFE)", () => Gezgin.Sayfa("kira-donem"), "mavi");
        // The overdue-bonus count is a raw query run only for the muhasebe role. It is passed
        // through the empty-name path, and shares with the ofis role are excluded.
        if (app.Kimlik.RolIzinli("muhasebe"))
        {
            int vadesiGecmis = (int)app.Db.DegerTam(
                "SELECT COUNT(*) FROM `komisyon_paylasim` WHERE `odeme_durumu` = 'bekliyor' AND `rol` <> 'ofis' AND `odeme_vadesi` IS NOT NULL AND `odeme_vadesi` <= ?", bugun);
            Ekle("", new Kosul(), vadesiGecmis, "Vadesi gelen ödenmemiş danışman primi", () => Gezgin.Rapor("danisman-performans"), "turuncu");
        }
        Ekle("danisman", new Kosul { ["durum !="] = "ayrildi", ["myk_gecerlilik <="] = Tr.TarihEkle(bugun, 60, "day") }, null, "MYK belgesi 60 gün içinde biten danışman", () =>
        {
            Gezgin.Liste("danisman");
        }, "sari");
        {
            // The office certificate date is a sector setting. A blank value or an unparsable date
            // adds no row.
            string ofisBitis = app.SektorAyarMetin("yetki_belge_bitis");
            if (ofisBitis.Length > 0)
            {
                var t = Alan.TarihCoz(ofisBitis);
                // A row appears within 60 days of expiry and after it. For example, 20 gives an
                // orange "20 gün", and -3 gives a red "3 gün geçti".
                if (t is not null && Tr.GunFarki(bugun, t) <= 60)
                {
                    int kalan = Tr.GunFarki(bugun, t);
                    satirlar.Add(new object?[] { Ui.Baglanti("Ofis yetki belgesi yenileme tarihi (" + Tr.TarihBicim(t) + ")", () => Gezgin.Sayfa("__ayarlar")),
                        Ui.Rozet(kalan < 0 ? Math.Abs(kalan) + " gün geçti" : kalan + " gün", kalan < 0 ? "kirmizi" : "turuncu") });
                }
            }
        }
        // With no rows at all, a single empty-state message replaces the table.
        return satirlar.Count > 0
            ? Ui.Tablo(new TabloSutunu[] { "Konu", new TabloSutunu("Adet", true) }, satirlar, null, null, "Kayıt bulunamadı.", true, null, false)
            : Ui.Bos("Bekleyen yetki, EİDS, takip ya da kira uyarısı yok.", "onay");
    }

    /// <summary>Bu ayın prim sıralamasında ilk 8 danışman.</summary>
    public static object PanoLider(Uygulama app)
    {
        // The period runs from the month start to today, and departed consultants are excluded.
        // Rows are ranked by bonus, then by showings, and cut to 8. Each rank is the row index
        // plus one.
        var liste = PpRaporlar.DanismanIstatistik(app, Tr.AyBasi(), Tr.Bugun())
            .Where(d => d.Durum != "ayrildi").OrderByDescending(d => d.Prim).ThenByDescending(d => d.Gosterim).Take(8).ToList();
        return Ui.Tablo(new TabloSutunu[]
            {
                new TabloSutunu("#"), new TabloSutunu("Danışman", false, "*"), new TabloSutunu("Prim", true),
            }, liste.Select((d, i) => new object?[]
            {
                (i + 1) + ".",
                IkiSatir(d.Ad, "Kapanış " + d.Kapanis + " · gösterim " + d.Gosterim + " · yeni portföy " + d.Portfoy),
                Kalin(Tr.ParaBicim(d.Prim)),
            }), null, null, "Danışman kaydı yok.", true, null, false);
    }
}
