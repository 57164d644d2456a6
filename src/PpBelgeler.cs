/*
 * Renders eight kinds of real-estate documents into a BelgeYazici. Each public method follows the
 * same pattern. It takes the writer, the source Kayit and the Uygulama, loads linked records with
 * app.Bul using id fields that Pp.Dolu accepts, and decides from Pp.MusteriAcik, Pp.PortfoyAcik or
 * Pp.GostermeAcik whether identity numbers, phones, parcel data and addresses are printed or
 * replaced. It passes free text through K and then emits boxes, definition tables, tables, long
 * texts, signature blocks and notes on b. The only shared state is the read-only invariant
 * culture, so the methods are independent of each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>Emlak belgeleri: yetki sözleşmesi, taşınmaz gösterme belgesi, kapanış dökümü, kapora belgesi,
/// tahsilat makbuzu, mal sahibi raporu, kira artış bildirimi ve KVKK formu.</summary>
public static class PpBelgeler
{
    /// <summary>
    /// Turns plain integers such as row numbers and years into strings without culture-specific
    /// digit grouping.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>Belge metinlerine girecek serbest değerler önbiçimlemeden geçer.</summary>
    private static string K(object? x) => BelgeBicim.Kacis(Cevir.Metin(x));
    /// <summary>
    /// The null-coalesce guarantees a non-null string, so callers can concatenate the firm name and
    /// compare lengths without null checks.
    /// </summary>
    private static string Firma(Uygulama app) => app.Ayar("firma_adi", "") ?? "";

    /// <summary>
    /// Looks up the record's emlak_tipi code in Pp.EmlakTipleri; a code missing from that
    /// dictionary yields an empty label rather than the raw code.
    /// </summary>
    private static string TipAdi(Kayit p)
        => Pp.EmlakTipleri.TryGetValue(p.Metin("emlak_tipi"), out var v) ? v : "";

    /// <summary>
    /// Prefixes the il value and " / " only when il is filled, then appends Pp.KonumOzet; the final
    /// Trim drops outer whitespace if the summary is empty.
    /// </summary>
    private static string IlKonum(Kayit p)
        => ((Pp.Dolu(p["il"]) ? p.Metin("il") + " / " : "") + Pp.KonumOzet(p)).Trim();

    /// <summary>Yetki sözleşmesi: mal sahibinin taşınmazın satışı veya kiraya verilmesi için işletmeyi
    /// yetkilendirdiği yazılı belge.</summary>
    public static void YetkiSozlesmesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Each linked record stays null when its id field is not filled, and every later use of
        // portfoy, mal and danisman is guarded with null checks or ?. accordingly.
        var portfoy = Pp.Dolu(kayit["portfoy_id"]) ? app.Bul("portfoy", kayit.Tam("portfoy_id")) : null;
        var mal = Pp.Dolu(kayit["mal_sahibi_id"]) ? app.Bul("musteri", kayit.Tam("mal_sahibi_id")) : null;
        var danisman = Pp.Dolu(kayit["danisman_id"]) ? app.Bul("danisman", kayit.Tam("danisman_id")) : null;
        // Any sozlesme_turu other than "kiralama", including an empty one, is treated as a sale,
        // which selects the sale wording, cap and price labels throughout.
        bool satis = kayit.Metin("sozlesme_turu") != "kiralama";
        // With no owner record the flag is true, but the ?. lookups then print empty values
        // anyway; only a present owner for whom Pp.MusteriAcik is false gets the *** replacements.
        bool malAcik = mal == null || Pp.MusteriAcik(app, mal);
        bool portfoyAcik = portfoy == null || Pp.PortfoyAcik(app, portfoy);
        // yetkiNo is checked by length later, and a row of dots is printed instead when it is
        // empty.
        string firma = Firma(app), yetkiNo = Pp.YetkiBelgeNo(app);

        // Builds the legal-cap phrase from sector settings, defaulting to 4 for sales and 1 month
        // for rentals; with defaults this reads as "satış bedelinin %4'ü" or "1 aylık kira
        // bedeli".
        string oran = satis
            ? "satış bedelinin %" + Tr.SayiKisa(app.SektorAyar("satis_tavani", 4), 4) + "'ü"
            : Tr.SayiKisa(app.SektorAyar("kira_tavani_ay", 1), 4) + " aylık kira bedeli";
        // A positive fixed fee wins over a rate; only when there is no fixed fee is hizmet_orani
        // checked with Pp.Var, and with neither the text defers the fee to the parties.
        string hizmet = kayit.Ondalik("sabit_hizmet_bedeli") > 0
            ? Tr.ParaBicim(kayit["sabit_hizmet_bedeli"], "₺") + " (sabit, KDV hariç)"
            : Pp.Var(kayit["hizmet_orani"])
                ? "%" + Tr.SayiKisa(kayit["hizmet_orani"], 2) + " (" + (satis ? "satış bedeli üzerinden" : "aylık kira üzerinden") + ", KDV hariç)"
                : "Taraflarca ayrıca kararlaştırılacaktır";
        // Joins gross and net areas, then trims spaces and slashes from both ends. With only a net
        // area the leading " / " is removed and only the net text remains, and with neither area
        // m2 is empty and the area segment is left out of the Niteliği row.
        string m2 = portfoy == null ? "" : ((Pp.Dolu(portfoy["brut_m2"]) ? Tr.SayiKisa(portfoy["brut_m2"], 4) + " m² brüt" : "")
            + (Pp.Dolu(portfoy["net_m2"]) ? " / " + Tr.SayiKisa(portfoy["net_m2"], 4) + " m² net" : "")).Trim(' ', '/');
        string tel = app.Ayar("firma_telefon", "") ?? "";

        // Party lines are collected in a list so optional phone and advisor lines can be appended;
        // lines that come out empty are filtered out before the box is drawn.
        var taraflar = new List<string> { "**" + K(firma) + "**", K(app.Ayar("firma_adres", "")) };
        if (tel.Length > 0)
        {
            taraflar.Add("Tel: " + Tr.TelefonBicim(tel));
        }
        // The certificate number is bolded with ** around K, and a dotted placeholder keeps the
        // line present for manual filling when no number is configured.
        taraflar.Add("Taşınmaz ticareti yetki belgesi no: **" + K(yetkiNo.Length > 0 ? yetkiNo : "……………") + "**");
        if (danisman != null)
        {
            taraflar.Add("Sorumlu danışman: " + K(danisman["ad_soyad"])
                + (Pp.Dolu(danisman["myk_belge_no"]) ? " (MYK " + K(danisman["myk_belge_no"]) + ")" : ""));
        }

        // When the owner is hidden, identity number and address become backslash-escaped
        // asterisks, so they print as literal *** rather than bold markers, and the phone goes
        // through Pp.TelMaske instead of Tr.TelefonBicim.
        b.Kutular(new[]
        {
            new KutuIcerigi("Yetkili işletme", taraflar.Where(x => x.Length > 0).ToArray()),
            new KutuIcerigi("Yetki veren (mal sahibi)", new[]
            {
                "**" + K(mal?["ad_soyad"]) + "**",
                "TCKN/VKN: " + (malAcik ? K(mal?["tckn_vkn"]) : "\\*\\*\\*"),
                "Telefon: " + (mal == null ? "" : malAcik ? Tr.TelefonBicim(mal.Metin("telefon"))
                    : BelgeBicim.Kacis(Pp.TelMaske(mal["telefon"]))),
                "Adres: " + (malAcik ? K(mal?["adres"]) : "\\*\\*\\*")
            })
        });
        // A missing istenen_fiyat is replaced by 0 before formatting, so the price row always
        // shows an amount.
        b.TanimTablosu(new (string, string)[]
        {
            ("Sözleşme no", kayit.Metin("sozlesme_no")),
            ("Sözleşme konusu", "Taşınmazın " + (satis ? "satışı" : "kiraya verilmesi") + " için aracılık"),
            ("Yetki tipi", app.Goster("yetki_sozlesmesi", "yetki_tipi", kayit["yetki_tipi"])),
            ("Süre", Tr.TarihBicim(kayit["baslangic"]) + " – " + Tr.TarihBicim(kayit["bitis"])),
            (satis ? "İstenen satış bedeli" : "İstenen aylık kira", Tr.ParaBicim(kayit["istenen_fiyat"] ?? 0, "₺")),
            ("Mal sahibi hizmet bedeli", hizmet)
        }, 1);
        // The property box is drawn only when the linked portfolio exists; a hidden portfolio
        // shows *** for parcel data and a referral text instead of the open address.
        if (portfoy != null)
        {
            b.Kutu("Taşınmaz", k => k.TanimTablosu(new (string, string)[]
            {
                ("Portföy no", portfoy.Metin("portfoy_no")),
                ("Niteliği", K(TipAdi(portfoy)) + (Pp.Dolu(portfoy["oda_sayisi"]) ? " · " + Pp.OdaEtiket(portfoy["oda_sayisi"]) : "") + (m2.Length > 0 ? " · " + m2 : "")),
                ("İl / ilçe / mahalle", K(IlKonum(portfoy))),
                ("Ada / parsel", portfoyAcik ? K((portfoy.Metin("ada") + " / " + portfoy.Metin("parsel")).Trim(' ', '/')) : "\\*\\*\\*"),
                ("Açık adres", portfoyAcik ? K(portfoy["adres"]) : "Portföy sorumlusundadır"),
                ("Tapu durumu", app.Goster("portfoy", "tapu_durumu", portfoy["tapu_durumu"]))
            }, 1));
        }

        // Clause 1 switches wording on yetki_tipi: exactly "tek_yetkili" adds the exclusivity
        // undertaking, and every other value gives the general authorization sentence.
        var genelKural = new[]
        {
            "Yetki veren, yukarıda nitelikleri yazılı taşınmazın " + (satis ? "satışı" : "kiraya verilmesi") + " için işletmeyi bu sözleşmenin süresi boyunca "
                + (kayit.Metin("yetki_tipi") == "tek_yetkili"
                    ? "tek yetkili olarak yetkilendirmiştir; süre içinde aynı konuda başka bir işletmeye yetki vermeyeceğini kabul eder."
                    : "genel olarak yetkilendirmiştir."),
            "İşletme; taşınmazın tanıtımı, ilan verilmesi, alıcı/kiracı adaylarına gösterilmesi ve tarafların bir araya getirilmesi hizmetlerini yürütür. Gösterimler taşınmaz gösterme belgesiyle kayıt altına alınır.",
            "Hizmet bedeli, işlemin gerçekleşmesi hâlinde yukarıdaki oran/tutar üzerinden ödenir. Taraflardan alınacak toplam hizmet bedeli mevzuattaki üst sınırı (" + oran + ", KDV hariç) aşamaz; aksi kararlaştırılmadıkça taraflarca eşit ödenir.",
            "Yetki veren, ilanların yayınlanabilmesi için Elektronik İlan Doğrulama Sistemi (EİDS) üzerinden e-Devlet aracılığıyla işletmeye ilan yetkisi vermeyi kabul eder.",
            "Yetki veren, kişisel verilerinin aracılık hizmeti ve yasal yükümlülükler kapsamında işlenmesine ilişkin aydınlatıldığını beyan eder."
        };
        // Numbers the clauses from their array index, so index 0 becomes "1. ", and puts each
        // clause on its own line.
        b.UzunMetin("Genel hükümler", string.Join("\n", genelKural.Select((x, i) => (i + 1) + ". " + x)));

        // Special terms are escaped directly with BelgeBicim.Kacis and appear only when the field
        // is filled.
        if (Pp.Dolu(kayit["ozel_sartlar"]))
        {
            b.UzunMetin("Özel şartlar", BelgeBicim.Kacis(kayit.Metin("ozel_sartlar")));
        }

        // The owner's signature name falls back to an empty string when no owner record is linked.
        b.Imzalar(new[]
        {
            new Imza("Yetki veren", mal?.Metin("ad_soyad") ?? "", "İmza"),
            new Imza("Yetkili işletme", firma, "İmza / kaşe")
        });
        b.Not("Bu metin Taşınmaz Ticareti Hakkında Yönetmelik ve Türk Borçlar Kanunu m.520 (yazılı şekil) dikkate alınarak hazırlanmış bir şablondur; kullanmadan önce hukuk danışmanınızın kontrolünden geçiriniz. İki nüsha düzenlenir, birer nüsha taraflarda kalır.");
    }

    /// <summary>Taşınmaz gösterme belgesi: müşteriye gösterilen taşınmazlar ve müşterinin beyanı.</summary>
    public static void GostermeBelgesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Viewing items are loaded before the guard because at least one item is required for the
        // document.
        var kalemler = app.Kalemler("yer_gosterme", kayit.Id);
        // Name and phone must be non-blank after trimming, and the item list must be non-empty.
        // Otherwise a single explanatory box is written and the method returns before anything
        // else is drawn.
        if (kayit.Metin("ad_soyad").Trim().Length == 0 || kayit.Metin("telefon").Trim().Length == 0 || kalemler.Count == 0)
        {
            b.Kutu("Belge yazdırılamaz", new[]
            {
                "Taşınmaz gösterme belgesi için müşterinin ad soyadı, telefonu ve en az bir taşınmaz satırı gereklidir. Kaydı düzenleyip eksikleri tamamlayın."
            });
            return;
        }
        // This viewing-level flag controls the visitor's identity fields and also unlocks parcel
        // data for every listed property.
        bool acik = Pp.GostermeAcik(app, kayit);
        string firma = Firma(app), yetkiNo = Pp.YetkiBelgeNo(app);
        var danisman = Pp.Dolu(kayit["danisman_id"]) ? app.Bul("danisman", kayit.Tam("danisman_id")) : null;

        // Each row holds seven cells, matching the seven headers passed to b.Tablo.
        var satirlar = new List<IReadOnlyList<string>>();
        int sira = 0;
        foreach (var kalem in kalemler)
        {
            // The counter advances before the lookup, so numbers follow the item order; an item
            // whose portfolio is not found keeps its number and leaves a gap in the sequence.
            sira++;
            var p = app.Bul("portfoy", kalem.Tam("portfoy_id"));
            if (p == null) continue;
            // Parcel data is shown when either the portfolio itself or the whole viewing passes
            // its check.
            bool detay = Pp.PortfoyAcik(app, p) || acik;
            // The price cell prefers the price offered at this viewing and falls back to the
            // portfolio's listed fiyat when sunulan_fiyat is empty.
            satirlar.Add(new[]
            {
                sira.ToString(Inv),
                p.Metin("portfoy_no"),
                app.Goster("portfoy", "islem_turu", p["islem_turu"]) + " " + Tr.TrKucuk(TipAdi(p))
                    + (Pp.Dolu(p["oda_sayisi"]) ? " " + Pp.OdaEtiket(p["oda_sayisi"]) : ""),
                K(IlKonum(p)) + (detay && (Pp.Dolu(p["ada"]) || Pp.Dolu(p["parsel"]))
                    ? "\nAda/parsel: " + K(p.Metin("ada") + "/" + p.Metin("parsel")) : ""),
                Tr.ParaBicim(Pp.Dolu(kalem["sunulan_fiyat"]) ? kalem["sunulan_fiyat"] : p["fiyat"], "₺"),
                kalem.Metin("gosterim_saati"),
                app.Goster("yer_gosterme_kalem", "sonuc", kalem["sonuc"])
            });
        }

        // The advisor line is an empty string when no advisor is linked and is removed by the
        // Length filter, so the firm box has two or three lines.
        b.Kutular(new[]
        {
            new KutuIcerigi("Gösteren işletme", new[]
            {
                "**" + K(firma) + "**",
                "Yetki belge no: **" + K(yetkiNo.Length > 0 ? yetkiNo : "……………") + "**",
                danisman != null
                    ? "Danışman: " + K(danisman["ad_soyad"]) + (Pp.Dolu(danisman["myk_belge_no"]) ? " (MYK " + K(danisman["myk_belge_no"]) + ")" : "")
                    : ""
            }.Where(x => x.Length > 0).ToArray()),
            new KutuIcerigi("Taşınmazı gören", new[]
            {
                "**" + K(kayit["ad_soyad"]) + "**",
                "TCKN: " + (acik ? K(kayit["tckn"]) : "\\*\\*\\*"),
                "Telefon: " + (acik ? Tr.TelefonBicim(kayit.Metin("telefon")) : BelgeBicim.Kacis(Pp.TelMaske(kayit["telefon"]))),
                "Gösterim tarihi: " + Tr.TarihSaatBicim(kayit["tarih"])
            })
        });
        // Column index 4 is Fiyat, the only numeric column singled out.
        b.Tablo(new[] { "#", "Portföy", "Nitelik", "Konum", "Fiyat", "Saat", "Sonuç" }, satirlar, new[] { 4 }, null, null, null);

        // The declaration embeds the escaped firm name and serves as the visitor's statement. Any
        // free-text note is appended after a blank line.
        string beyan = "Yukarıda bilgileri yazılı taşınmaz(lar) tarafıma " + K(firma) + " aracılığıyla belirtilen tarihte gösterilmiştir. Bu taşınmazları ilk kez bu işletme aracılığıyla tanıdığımı, bunlarla ilgili olarak mal sahibi ya da üçüncü kişilerle yapacağım görüşme ve işlemlerde bu belgenin işletmenin aracılığına delil olacağını bildiğimi beyan ederim.";
        if (Pp.Dolu(kayit["aciklama"]))
        {
            beyan += "\n\n" + K(kayit["aciklama"]);
        }
        b.UzunMetin("Beyan", beyan);

        // The signature image is optional; both a filled imza field and an existing file at the
        // resolved path are required, otherwise the digital-signature caption and image are
        // skipped entirely.
        if (Pp.Dolu(kayit["imza"]))
        {
            string imzaYolu = app.DosyaYolu(kayit.Metin("imza"));
            if (File.Exists(imzaYolu))
            {
                b.Paragraf("Müşteri imzası (dijital):", Hiza.Sol, true, null);
                b.Gorsel(imzaYolu, 70f, null, Hiza.Sol);
            }
        }

        // Printed signature lines are always added, with an empty advisor name when no advisor is
        // linked.
        b.Imzalar(new[]
        {
            new Imza("Taşınmazı gören", kayit.Metin("ad_soyad"), "İmza"),
            new Imza("Gösteren danışman", danisman?.Metin("ad_soyad") ?? "", "İmza")
        });
        b.Not("Belge no " + kayit.Metin("belge_no") + " · Taşınmaz Ticareti Hakkında Yönetmelik kapsamında düzenlenmiştir; bir nüshası müşteriye verilir.");
    }

    /// <summary>Kapanış dökümü: işlem özeti, hizmet bedelleri ve danışman paylaşımı.</summary>
    public static void KapanisDokumu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Sale versus rent again hinges on islem_turu not being "kiralama"; the flag swaps party
        // labels and price captions below.
        var portfoy = Pp.Dolu(kayit["portfoy_id"]) ? app.Bul("portfoy", kayit.Tam("portfoy_id")) : null;
        bool satis = kayit.Metin("islem_turu") != "kiralama";

        // Party names come from app.GorunumAdi using the seller and buyer ids directly, without
        // the masking checks used in the other documents.
        b.Kutular(new[]
        {
            new KutuIcerigi(satis ? "Satıcı" : "Kiraya veren", new[] { "**" + K(app.GorunumAdi("musteri", kayit.Tam("satici_id"))) + "**" }),
            new KutuIcerigi(satis ? "Alıcı" : "Kiracı", new[] { "**" + K(app.GorunumAdi("musteri", kayit.Tam("alici_id"))) + "**" })
        });
        // Remaining payment is computed here rather than read from a field, e.g. 3,000,000 price
        // minus 300,000 deposit gives 2,700,000. A missing deposit shows as 0 in the Kapora cell.
        b.TanimTablosu(new (string, string)[]
        {
            ("İşlem", kayit.Metin("islem_no") + " · " + app.Goster("islem", "islem_turu", kayit["islem_turu"]) + " · " + app.Goster("islem", "durum", kayit["durum"])),
            ("Taşınmaz", portfoy != null ? K(portfoy.Metin("portfoy_no") + " — " + portfoy.Metin("baslik") + " (" + Pp.KonumOzet(portfoy) + ")") : ""),
            ("İşlem tarihi", Tr.TarihBicim(kayit["islem_tarihi"]) + (Pp.Dolu(kayit["tapu_randevu"]) ? " · tapu " + Tr.TarihSaatBicim(kayit["tapu_randevu"]) : "")),
            (satis ? "Satış bedeli" : "Aylık kira", Tr.ParaBicim(kayit["islem_bedeli"], "₺")),
            ("Kapora", Tr.ParaBicim(kayit["kapora_tutari"] ?? 0, "₺")
                + (Pp.Dolu(kayit["kapora_tarihi"]) ? " (" + Tr.TarihBicim(kayit["kapora_tarihi"]) + ")" : "")
                + " · kalan ödeme " + Tr.ParaBicim(kayit.Ondalik("islem_bedeli") - kayit.Ondalik("kapora_tutari"), "₺")),
            ("Delil", "Yetki sözleşmesi: " + (Pp.Dolu(kayit["yetki_sozlesmesi_id"]) ? K(app.GorunumAdi("yetki_sozlesmesi", kayit.Tam("yetki_sozlesmesi_id"))) : "yok")
                + " · Gösterme belgesi: " + (Pp.Dolu(kayit["yer_gosterme_id"]) ? K(app.GorunumAdi("yer_gosterme", kayit.Tam("yer_gosterme_id"))) : "yok")),
            ("MASAK", kayit.Tam("masak_kimlik_tespiti") != 0 ? "Kimlik tespiti yapıldı" : "Kimlik tespiti yapılmadı")
        }, 1);

        // Indexes 1 and 2 mark the rate and amount columns; the two rows swap buyer/seller labels
        // for tenant/landlord on rentals.
        b.Tablo(new[] { "Hizmet bedeli", "Oran", "Tutar (KDV hariç)" }, new IReadOnlyList<string>[]
        {
            new[] { satis ? "Alıcı" : "Kiracı", "%" + Tr.SayiKisa(kayit["alici_hizmet_orani"], 2), Tr.ParaBicim(kayit["alici_hizmet_bedeli"], "₺") },
            new[] { satis ? "Satıcı" : "Kiraya veren", "%" + Tr.SayiKisa(kayit["satici_hizmet_orani"], 2), Tr.ParaBicim(kayit["satici_hizmet_bedeli"], "₺") }
        }, new[] { 1, 2 }, null, null, null);

        // The invoice total is recomputed as service fee plus VAT, e.g. 100,000 + 20,000 =
        // 120,000, while the other totals print stored fields as they are.
        var toplamlar = new List<(string, string)>
        {
            ("Toplam hizmet bedeli", Tr.ParaBicim(kayit["toplam_hizmet_bedeli"], "₺")),
            ("KDV (%" + Tr.SayiKisa(kayit["kdv_orani"], 4) + ")", Tr.ParaBicim(kayit["kdv_tutari"], "₺")),
            ("Fatura toplamı", Tr.ParaBicim(kayit.Ondalik("toplam_hizmet_bedeli") + kayit.Ondalik("kdv_tutari"), "₺"))
        };
        // The shared-office deduction appears only for a positive amount and is shown with a
        // leading minus sign.
        if (kayit.Ondalik("ortak_ofis_tutari") > 0)
        {
            toplamlar.Add(("Ortak ofis (" + kayit.Metin("ortak_ofis_adi") + ", %" + Tr.SayiKisa(kayit["ortak_ofis_payi_yuzde"], 2) + ")",
                "−" + Tr.ParaBicim(kayit["ortak_ofis_tutari"], "₺")));
        }
        // The net fee, collected amount and outstanding balance are read from stored fields, with
        // a missing tahsil_edilen printed as 0.
        toplamlar.Add(("Ofis net hizmet bedeli", Tr.ParaBicim(kayit["ofis_net_hizmet"], "₺")));
        toplamlar.Add(("Tahsil edilen", Tr.ParaBicim(kayit["tahsil_edilen"] ?? 0, "₺")));
        toplamlar.Add(("Kalan alacak (KDV dahil)", Tr.ParaBicim(kayit["kalan_alacak"], "₺")));
        b.Toplamlar(toplamlar);

        // Share rows come from the record's line items; an item without danisman_id is labelled
        // "Ofis", and the payment date is appended to the status only when set.
        b.Bolum("Danışman ve ofis paylaşımı (ofis net hizmet bedelinden)");
        b.Tablo(new[] { "Kişi", "Rol", "Oran", "Tutar", "Ödeme" },
            app.Kalemler("islem", kayit.Id).Select(k => (IReadOnlyList<string>)new[]
            {
                Pp.Dolu(k["danisman_id"]) ? K(app.GorunumAdi("danisman", k.Tam("danisman_id"))) : "Ofis",
                app.Goster("komisyon_paylasim", "rol", k["rol"]),
                "%" + Tr.SayiKisa(k["oran_yuzde"], 2),
                Tr.ParaBicim(k["tutar"], "₺"),
                app.Goster("komisyon_paylasim", "odeme_durumu", k["odeme_durumu"])
                    + (Pp.Dolu(k["odeme_tarihi"]) ? " " + Tr.TarihBicim(k["odeme_tarihi"]) : "")
            }).ToList(), new[] { 2, 3 }, null, null, null);

        // The preparer is the current user's name, passing 0 when there is no user id; the
        // approver line carries a fixed role text instead of a name.
        b.Imzalar(new[]
        {
            new Imza("Hazırlayan", app.KullaniciAdi(app.Kimlik.KullaniciId ?? 0), null),
            new Imza("Onaylayan", "Ofis yöneticisi", null)
        });
    }

    /// <summary>Kapora alındısı.</summary>
    public static void KaporaBelgesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Buyer and seller are loaded separately so each can be hidden independently; a missing
        // party yields empty name fields.
        var portfoy = Pp.Dolu(kayit["portfoy_id"]) ? app.Bul("portfoy", kayit.Tam("portfoy_id")) : null;
        var alici = Pp.Dolu(kayit["alici_id"]) ? app.Bul("musteri", kayit.Tam("alici_id")) : null;
        var satici = Pp.Dolu(kayit["satici_id"]) ? app.Bul("musteri", kayit.Tam("satici_id")) : null;
        bool satis = kayit.Metin("islem_turu") != "kiralama";
        decimal kapora = kayit.Ondalik("kapora_tutari");
        bool aliciAcik = alici == null || Pp.MusteriAcik(app, alici);
        bool saticiAcik = satici == null || Pp.MusteriAcik(app, satici);
        // The deposit date falls back to the transaction date, and the same value feeds both the
        // table and the paragraph text.
        var tarih = Pp.Dolu(kayit["kapora_tarihi"]) ? kayit["kapora_tarihi"] : kayit["islem_tarihi"];

        // The amount is shown twice, as a figure in the title and as words from Tr.Yaziyla in the
        // body.
        b.Kutu("Kapora tutarı: " + Tr.ParaBicim(kapora, "₺"), new[] { "Yalnız " + Tr.Yaziyla(kapora) });
        b.Kutular(new[]
        {
            new KutuIcerigi("Kaporayı ödeyen (" + (satis ? "alıcı" : "kiracı") + ")", new[]
            {
                "**" + K(alici?["ad_soyad"]) + "**",
                "TCKN/VKN: " + (aliciAcik ? K(alici?["tckn_vkn"]) : "\\*\\*\\*")
            }),
            new KutuIcerigi(satis ? "Satıcı" : "Kiraya veren", new[]
            {
                "**" + K(satici?["ad_soyad"]) + "**",
                "TCKN/VKN: " + (saticiAcik ? K(satici?["tckn_vkn"]) : "\\*\\*\\*")
            })
        });
        // Parcel data here depends only on the portfolio check and on at least one of ada or
        // parsel being filled. An empty ada with parcel 45 prints as "/45".
        b.TanimTablosu(new (string, string)[]
        {
            ("Taşınmaz", portfoy != null ? K(portfoy.Metin("portfoy_no") + " — " + portfoy.Metin("baslik")) : ""),
            ("Konum", portfoy != null
                ? K(IlKonum(portfoy)) + (Pp.PortfoyAcik(app, portfoy) && (Pp.Dolu(portfoy["ada"]) || Pp.Dolu(portfoy["parsel"]))
                    ? " · Ada/parsel " + K(portfoy.Metin("ada") + "/" + portfoy.Metin("parsel")) : "")
                : ""),
            (satis ? "Anlaşılan satış bedeli" : "Anlaşılan aylık kira", Tr.ParaBicim(kayit["islem_bedeli"], "₺")),
            ("Kapora tarihi", Tr.TarihBicim(tarih)),
            ("Kalan ödeme", Tr.ParaBicim(kayit.Ondalik("islem_bedeli") - kapora, "₺")),
            (satis ? "Tapu randevusu" : "Sözleşme / teslim", Pp.Dolu(kayit["tapu_randevu"]) ? Tr.TarihSaatBicim(kayit["tapu_randevu"]) : "Taraflarca belirlenecek")
        }, 1);
        b.Paragraf("Yukarıdaki taşınmazın " + (satis ? "satın alınması" : "kiralanması") + " amacıyla belirtilen kapora tutarı "
            + Tr.TarihBicim(tarih) + " tarihinde teslim alınmıştır. Kaporanın iadesi, cayma hâli ve "
            + (satis ? "tapu devri" : "kira sözleşmesi") + " koşulları taraflar arasında ayrıca yazılı olarak kararlaştırılır.",
            Hiza.IkiYana, false, null);
        // The receiving side combines the seller's name and the firm name with " / ", so it reads
        // " / Firma" when no seller is linked.
        b.Imzalar(new[]
        {
            new Imza("Kaporayı ödeyen", alici?.Metin("ad_soyad") ?? "", "İmza"),
            new Imza("Kaporayı teslim alan", (satici?.Metin("ad_soyad") ?? "") + " / " + Firma(app), "İmza")
        });
        b.Not("İşlem no " + kayit.Metin("islem_no") + ". Bu belge kapora alındısıdır; ön sözleşme yerine geçmez.");
    }

    /// <summary>Tahsilat makbuzu.</summary>
    public static void TahsilatMakbuzu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // All amounts in the receipt come from the single tutar value, so the figure and its words
        // always agree.
        var musteri = Pp.Dolu(kayit["musteri_id"]) ? app.Bul("musteri", kayit.Tam("musteri_id")) : null;
        decimal tutar = kayit.Ondalik("tutar");
        string ilgili = "";
        // A transaction link takes precedence; the rent-accrual link is consulted only when
        // islem_id is empty, and an accrual id that finds no record leaves ilgili empty.
        if (Pp.Dolu(kayit["islem_id"]))
        {
            ilgili = "Kapanış " + app.GorunumAdi("islem", kayit.Tam("islem_id"));
        }
        else if (Pp.Dolu(kayit["kira_tahakkuk_id"]))
        {
            var tahakkuk = app.Bul("kira_tahakkuk", kayit.Tam("kira_tahakkuk_id"));
            ilgili = tahakkuk != null
                ? Pp.DonemAdi(tahakkuk["donem"]) + " dönemi kira/aidat (" + app.GorunumAdi("kira_sozlesmesi", tahakkuk.Tam("kira_sozlesmesi_id"))
                    + ") · kalan " + Tr.ParaBicim(tahakkuk["kalan"], "₺")
                : "";
        }
        // A blank display value for the payment method defaults the sentence to cash.
        string odemeSekli = app.Goster("tahsilat", "odeme_sekli", kayit["odeme_sekli"]);
        if (string.IsNullOrWhiteSpace(odemeSekli))
        {
            odemeSekli = "nakit";
        }

        // The second line is null when there is no explanation.
        b.Kutu("Sayın " + K(musteri?["ad_soyad"]), new[]
        {
            Tr.TarihBicim(kayit["tarih"]) + " tarihinde **" + Tr.ParaBicim(tutar, "₺") + "** (yalnız " + Tr.Yaziyla(tutar) + ") "
                + Tr.TrKucuk(odemeSekli) + " olarak tahsil edilmiştir.",
            Pp.Dolu(kayit["aciklama"]) ? "Açıklama: " + K(kayit["aciklama"]) : null
        });
        // The related-record row is added only when ilgili was filled above.
        var satirlar = new List<(string, string)>
        {
            ("Makbuz no", kayit.Metin("makbuz_no")),
            ("Tahsilat türü", app.Goster("tahsilat", "tur", kayit["tur"]))
        };
        if (ilgili.Length > 0)
        {
            satirlar.Add(("İlgili kayıt", K(ilgili)));
        }
        b.TanimTablosu(satirlar, 1);

        // The two notes depend on exclusive tur values, so at most one of them is written.
        if (kayit.Metin("tur") == "kapora_emanet")
        {
            b.Not("Kapora, işlem tamamlanana kadar emanet olarak tutulur; hizmet bedeli faturası ayrıca düzenlenir.");
        }
        if (kayit.Metin("tur") == "hizmet_bedeli")
        {
            b.Not("Bu makbuz bilgilendirme amaçlıdır; hizmet bedeli faturası e-Fatura / e-Arşiv olarak ayrıca düzenlenir.");
        }
        // The collector's name is resolved from olusturan_id, which is read as a nullable integer.
        b.Imzalar(new[]
        {
            new Imza("Ödeyen", musteri?.Metin("ad_soyad") ?? "", null),
            new Imza("Tahsil eden", app.KullaniciAdi(kayit.TamVeyaNull("olusturan_id")), null)
        });
    }

    /// <summary>Mal sahibine aylık portföy raporu: gösterim, teklif, ilan istatistikleri ve bölge karşılaştırması.</summary>
    public static void MalSahibiRaporu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Returns null for an empty list, so averages are never computed by dividing by zero, and
        // later checks can test HasValue.
        static decimal? Ort(List<decimal> liste) => liste.Count > 0 ? liste.Sum() / liste.Count : null;

        var db = app.Db;
        long id = kayit.Id;
        // Appending midnight to the month start makes the >= comparisons include records from the
        // whole first day of the current month.
        string ayBasi = Tr.AyBasi(null) + " 00:00:00";
        string malSahibi = Pp.Dolu(kayit["mal_sahibi_id"]) ? app.GorunumAdi("musteri", kayit.Tam("mal_sahibi_id")) : "";

        // This-month viewings need the join because the date lives on yer_gosterme, while the
        // total below counts item rows for the portfolio without a date filter.
        long gosterimBuAy = db.DegerTam("SELECT COUNT(*) FROM `yer_gosterme_kalem` k JOIN `yer_gosterme` y ON y.`id` = k.`yer_gosterme_id` WHERE k.`portfoy_id` = ? AND y.`tarih` >= ?", id, ayBasi);
        long gosterimToplam = db.DegerTam("SELECT COUNT(*) FROM `yer_gosterme_kalem` WHERE `portfoy_id` = ?", id);
        // Only matches with a send date count; the total query excludes rows whose gonderim_tarihi
        // is NULL.
        long gonderimBuAy = db.DegerTam("SELECT COUNT(*) FROM `eslesme` WHERE `portfoy_id` = ? AND `gonderim_tarihi` >= ?", id, ayBasi);
        long gonderimToplam = db.DegerTam("SELECT COUNT(*) FROM `eslesme` WHERE `portfoy_id` = ? AND `gonderim_tarihi` IS NOT NULL", id);
        long teklifSayisi = db.DegerTam("SELECT COUNT(*) FROM `teklif` WHERE `portfoy_id` = ?", id);
        // The highest offer is shown only when greater than zero, so portfolios without offers
        // print just the count.
        decimal enYuksekTeklif = db.DegerOndalik("SELECT MAX(`teklif_tutari`) FROM `teklif` WHERE `portfoy_id` = ?", id);

        string durum = kayit.Metin("durum");
        // Pending matching requests are counted only for "aktif" or "opsiyonlu" portfolios and are
        // 0 in every other status.
        int bekleyenTalep = durum is "aktif" or "opsiyonlu" ? Pp.PortfoyIcinTalepler(app, kayit, null).Count : 0;

        var ilanlar = new List<IReadOnlyList<string>>();
        long goruntulenme = 0, gelenArama = 0;
        // One pass both sums views and calls across all listings and builds the listing rows,
        // newest first. An unknown portal code prints as the raw code.
        foreach (var ilan in db.Satirlar("SELECT * FROM `ilan_yayini` WHERE `portfoy_id` = ? ORDER BY `yayin_tarihi` DESC", id))
        {
            goruntulenme += ilan.Tam("goruntulenme");
            gelenArama += ilan.Tam("gelen_arama");
            ilanlar.Add(new[]
            {
                Pp.Portallar.TryGetValue(ilan.Metin("portal"), out var portal) ? portal : ilan.Metin("portal"),
                K(ilan["ilan_no"]),
                Tr.TarihBicim(ilan["yayin_tarihi"]),
                Tr.SayiBicim(ilan["goruntulenme"], 0),
                Tr.SayiBicim(ilan["gelen_arama"], 0),
                app.Goster("ilan_yayini", "durum", ilan["durum"])
            });
        }

        var ziyaretler = new List<IReadOnlyList<string>>();
        int ziyaretci = 0;
        // Takes at most the 10 most recent viewings and labels visitors by their order, Ziyaretçi
        // 1 to 10, instead of by name, in line with the closing privacy note.
        foreach (var ziyaret in db.Satirlar("SELECT k.`sonuc`, k.`musteri_yorumu`, y.`tarih` FROM `yer_gosterme_kalem` k JOIN `yer_gosterme` y ON y.`id` = k.`yer_gosterme_id` WHERE k.`portfoy_id` = ? ORDER BY y.`tarih` DESC LIMIT 10", id))
        {
            ziyaretci++;
            ziyaretler.Add(new[]
            {
                Tr.TarihBicim(ziyaret["tarih"]),
                "Ziyaretçi " + ziyaretci,
                app.Goster("yer_gosterme_kalem", "sonuc", ziyaret["sonuc"]),
                K(ziyaret["musteri_yorumu"])
            });
        }

        // The comparison set has the same ilce, emlak_tipi and islem_turu and excludes this
        // portfolio by id.
        decimal m2 = Pp.M2(kayit);
        var aktifBirim = new List<decimal>();
        var gerceklesenBirim = new List<decimal>();
        foreach (var diger in db.Satirlar("SELECT * FROM `portfoy` WHERE `id` <> ? AND `ilce` = ? AND `emlak_tipi` = ? AND `islem_turu` = ?",
                     new object[] { id, kayit.Metin("ilce"), kayit.Metin("emlak_tipi"), kayit.Metin("islem_turu") }))
        {
            decimal digerM2 = Pp.M2(diger);
            // Portfolios with zero or negative area are skipped, so every unit price below divides
            // by a positive area.
            if (digerM2 <= 0) continue;
            string digerDurum = diger.Metin("durum");
            if (digerDurum is "aktif" or "opsiyonlu")
            {
                // Active comparables use their listed price per square metre.
                aktifBirim.Add(diger.Ondalik("fiyat") / digerM2);
            }
            if (digerDurum is "satildi" or "kiralandi")
            {
                // Sold or rented comparables use the price of their latest completed transaction,
                // and a zero result is left out of the average.
                decimal bedel = db.DegerOndalik("SELECT `islem_bedeli` FROM `islem` WHERE `portfoy_id` = ? AND `durum` = 'tamamlandi' ORDER BY `id` DESC LIMIT 1", diger.Id);
                if (bedel != 0)
                {
                    gerceklesenBirim.Add(bedel / digerM2);
                }
            }
        }

        // The unit price is null when this portfolio has no positive area, which disables the
        // comparison and the m² hint.
        decimal? birimFiyat = m2 > 0 ? kayit.Ondalik("fiyat") / m2 : null;
        decimal? aktifOrt = Ort(aktifBirim);
        decimal? gerceklesenOrt = Ort(gerceklesenBirim);
        string karsilastirma = "";
        decimal? fark = null;
        // Completed-deal averages take precedence over active listings. A null unit price fails
        // the > 0 test, and a zero regional average is rejected, avoiding division by zero.
        if (birimFiyat > 0 && (gerceklesenOrt ?? aktifOrt) is decimal bolgeOrt && bolgeOrt != 0)
        {
            // Percent difference from the regional average; 50,000 per m² against 40,000 gives
            // (1.25 − 1) × 100 = 25, reported as %25 "üstünde".
            fark = (birimFiyat.Value / bolgeOrt - 1) * 100;
            karsilastirma = "Portföyünüzün m² fiyatı, bölgedeki " + (gerceklesenOrt.HasValue ? "gerçekleşen satış/kiralama" : "aktif ilan")
                + " ortalamasının %" + Tr.SayiKisa(Math.Abs(fark.Value), 1) + " " + (fark >= 0 ? "üstünde" : "altında") + ".";
        }

        // Days on the market are 0 when kayit_tarihi is empty.
        int gun = Pp.Dolu(kayit["kayit_tarihi"]) ? Tr.GunFarki(kayit["kayit_tarihi"], Tr.Bugun()) : 0;
        var oneriler = new List<string>();
        // The revision advice needs both the waiting threshold, 60 days by default from sector
        // settings, and a price more than 5% above the region; with no fark the comparison is
        // false.
        if (gun >= app.SektorAyarTam("bekleme_gunu", 60) && fark > 5)
        {
            oneriler.Add("Portföy " + gun + " gündür satışta ve bölge ortalamasının üzerinde; fiyat revizyonu değerlendirilmelidir.");
        }
        // This advice fires only when viewings exist but not a single offer was recorded.
        if (gosterimToplam > 0 && teklifSayisi == 0)
        {
            oneriler.Add(gosterimToplam + " gösterime rağmen teklif gelmedi; ziyaretçi yorumları fiyat ve sunum açısından incelenmelidir.");
        }
        // The renewal reminder depends on Tr.GunFarki from today to yetki_bitis being 30 or less,
        // and only when an end date is set.
        if (Pp.Dolu(kayit["yetki_bitis"]) && Tr.GunFarki(Tr.Bugun(), kayit["yetki_bitis"]) <= 30)
        {
            oneriler.Add("Yetki sözleşmesi " + Tr.TarihBicim(kayit["yetki_bitis"]) + " tarihinde bitiyor; yenileme için görüşelim.");
        }

        // The period in the greeting comes from Saat.Bugun, while the monthly counts use
        // Tr.AyBasi.
        b.Kutu("Sayın " + K(malSahibi), new[]
        {
            K(kayit.Metin("portfoy_no") + " — " + kayit.Metin("baslik")) + " (" + K(Pp.KonumOzet(kayit)) + ") portföyünüzün "
                + Tr.AyAdi(Saat.Bugun.Month) + " " + Saat.Bugun.Year.ToString(Inv) + " dönemi özetini bilgilerinize sunarız."
        });
        b.TanimTablosu(new (string, string)[]
        {
            ("İlan fiyatı", Tr.ParaBicim(kayit["fiyat"], "₺") + (birimFiyat.HasValue ? " (m² " + Tr.ParaBicim(birimFiyat, "₺") + ")" : "")),
            ("Portföyde", gun + " gün (" + Tr.TarihBicim(kayit["kayit_tarihi"]) + " itibarıyla)"),
            ("Gösterim (bu ay / toplam)", gosterimBuAy + " / " + gosterimToplam),
            ("Uygun alıcıya gönderim (bu ay / toplam)", gonderimBuAy + " / " + gonderimToplam),
            ("Bekleyen uygun talep", bekleyenTalep.ToString(Inv)),
            ("Teklif", teklifSayisi + (enYuksekTeklif > 0 ? " · en yüksek " + Tr.ParaBicim(enYuksekTeklif, "₺") : "")),
            ("İlan görüntülenme / gelen arama", Tr.SayiBicim(goruntulenme, 0) + " / " + Tr.SayiBicim(gelenArama, 0)),
            ("Yetki sözleşmesi", app.Goster("portfoy", "yetki_durumu", kayit["yetki_durumu"])
                + (Pp.Dolu(kayit["yetki_bitis"]) ? " · bitiş " + Tr.TarihBicim(kayit["yetki_bitis"]) : ""))
        }, 1);

        // The listing and visitor sections are written only when rows exist; the regional section
        // below is always written.
        if (ilanlar.Count > 0)
        {
            b.Bolum("İlan yayınları");
            b.Tablo(new[] { "Kanal", "İlan no", "Yayın", "Görüntülenme", "Arama", "Durum" }, ilanlar, new[] { 3, 4 }, null, null, null);
        }
        if (ziyaretler.Count > 0)
        {
            b.Bolum("Ziyaretçi geri bildirimleri");
            b.Tablo(new[] { "Tarih", "Ziyaretçi", "Sonuç", "Yorum" }, ziyaretler, null, null, null, null);
        }

        // Counts are printed even when zero; the average is appended only when it exists.
        b.Bolum("Bölge karşılaştırması (" + kayit.Metin("ilce") + ", " + TipAdi(kayit) + ")");
        b.TanimTablosu(new (string, string)[]
        {
            ("Aktif benzer ilan (ort. m²)", aktifBirim.Count + (aktifOrt.HasValue ? " · " + Tr.ParaBicim(aktifOrt, "₺") : "")),
            ("Gerçekleşen (ort. m²)", gerceklesenBirim.Count + (gerceklesenOrt.HasValue ? " · " + Tr.ParaBicim(gerceklesenOrt, "₺") : ""))
        }, 1);
        // The comparison sentence appears only when a difference was computed, and advice is boxed
        // only when at least one rule fired.
        if (karsilastirma.Length > 0)
        {
            b.Paragraf(karsilastirma, Hiza.Sol, false, null);
        }
        if (oneriler.Count > 0)
        {
            b.Kutu("Önerilerimiz", oneriler.Select(o => "• " + o));
        }
        b.Not("Ziyaretçi kimlikleri gizlilik gereği paylaşılmamıştır. Karşılaştırma ofisimizin kendi kayıtlarından hesaplanır; resmi ekspertiz değildir.");
    }

    /// <summary>Kiracıya yeni kira yılı için kira artış bildirimi.</summary>
    public static void KiraArtis(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Dates, old and new rent, rates, CPI period and any warning all come from this one
        // Pp.KiraArtis result.
        var artis = Pp.KiraArtis(app, kayit);
        var kiraci = Pp.Dolu(kayit["kiraci_id"]) ? app.Bul("musteri", kayit.Tam("kiraci_id")) : null;
        string kirayaVeren = Pp.Dolu(kayit["kiraya_veren_id"]) ? app.GorunumAdi("musteri", kayit.Tam("kiraya_veren_id")) : "";
        var portfoy = Pp.Dolu(kayit["portfoy_id"]) ? app.Bul("portfoy", kayit.Tam("portfoy_id")) : null;
        // The full address is used only when the portfolio passes Pp.PortfoyAcik and has an
        // address, otherwise the district summary is used; without a portfolio the address is
        // empty.
        string adres = portfoy == null ? ""
            : Pp.PortfoyAcik(app, portfoy) && Pp.Dolu(portfoy["adres"]) ? portfoy.Metin("adres") : IlKonum(portfoy);
        // The contract's own payment IBAN is used unless ofis_yonetiyor is exactly 1, in which
        // case the firm's IBAN is used; an empty result hides the IBAN row.
        string iban = kayit.Tam("ofis_yonetiyor") != 1
            ? kayit.Metin("kira_odeme_iban")
            : app.Ayar("firma_iban", "") ?? "";
        // Only "sabit_artis_orani" wording for the "sabit_oran" method; every other method value
        // is described as the CPI 12-month average.
        string yontem = kayit.Metin("artis_yontemi") == "sabit_oran"
            ? "sözleşmedeki %" + Tr.SayiKisa(kayit["sabit_artis_orani"], 2) + " artış oranı"
            : "TÜFE 12 aylık ortalama değişim oranı";

        // The letter is dated with today's long date, right-aligned, before the greeting box.
        b.Paragraf(Tr.TarihUzun(Tr.Bugun(), false), Hiza.Sag, false, null);
        b.Kutu("Sayın " + K(kiraci?["ad_soyad"]), new[]
        {
            "Kiracısı bulunduğunuz **" + K(adres) + "** adresindeki " + (kayit.Metin("kullanim") == "isyeri" ? "çatılı işyerine" : "konuta")
                + " ilişkin " + Tr.TarihBicim(kayit["baslangic"]) + " başlangıçlı kira sözleşmesi gereği, **" + Tr.TarihBicim(artis.Tarih)
                + "** tarihinden itibaren başlayan yeni kira yılı için aylık kira bedeli " + yontem + " dikkate alınarak yeniden belirlenmiştir."
        });

        var satirlar = new List<(string, string)>
        {
            ("Mevcut aylık kira", Tr.ParaBicim(artis.Eski, "₺")),
            ("TÜFE 12 aylık ortalama", "%" + Tr.SayiKisa(artis.Tufe, 2) + (artis.TufeDonem.Length > 0 ? " (" + K(artis.TufeDonem) + ")" : "")),
            ("Uygulanan artış oranı", "%" + Tr.SayiKisa(artis.Uygulanan, 2)),
            ("Yeni aylık kira", "**" + Tr.ParaBicim(artis.Yeni, "₺") + "** (yalnız " + Tr.Yaziyla(artis.Yeni) + ")")
        };
        // The service charge row requires a positive amount and the flag that the tenant pays it.
        if (kayit.Ondalik("aidat") > 0 && kayit.Tam("aidat_kiracida") == 1)
        {
            satirlar.Add(("Aylık aidat", Tr.ParaBicim(kayit["aidat"], "₺") + " (değişiklik yönetim kararıyla bildirilir)"));
        }
        satirlar.Add(("Ödeme günü", "Her ayın " + kayit.Tam("odeme_gunu") + ". günü"));
        if (iban.Length > 0)
        {
            satirlar.Add(("Ödeme IBAN", Pp.IbanGrupla(iban)));
        }
        b.TanimTablosu(satirlar, 1);

        // A warning from the calculation is printed before the statutory cap note.
        if (artis.Uyari != null)
        {
            b.Not(artis.Uyari);
        }
        b.Not("Türk Borçlar Kanunu m.344 uyarınca konut ve çatılı işyeri kiralarında yenilenen kira yılında uygulanacak artış, bir önceki kira yılında tüketici fiyat endeksindeki on iki aylık ortalamalara göre değişim oranını geçemez.");
        // The second signer depends on the same ofis_yonetiyor flag as the IBAN choice: the
        // managing firm when it is 1, otherwise the tenant.
        b.Imzalar(new[]
        {
            new Imza("Kiraya veren", kirayaVeren, null),
            kayit.Tam("ofis_yonetiyor") == 1
                ? new Imza("Yönetici işletme", Firma(app), null)
                : new Imza("Tebliğ alan kiracı", kiraci?.Metin("ad_soyad") ?? "", null)
        });
    }

    /// <summary>KVKK aydınlatma metni ve açık rıza formu.</summary>
    public static void KvkkFormu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Draws a filled square for a given consent and an empty one otherwise, followed by the
        // statement text.
        static string Kutucuk(bool isaretli, string metin) => (isaretli ? "■" : "□") + " " + metin;

        string firma = Firma(app);
        // The form's own record is passed to Pp.MusteriAcik, and the result only controls whether
        // the phone is printed next to the name.
        bool acik = Pp.MusteriAcik(app, kayit);
        // The controller row escapes the firm name together with the trimmed firm address; the
        // other rows are fixed texts.
        var maddeler = new (string, string)[]
        {
            ("Veri sorumlusu", K(firma + " (" + (app.Ayar("firma_adres", "") ?? "").Trim() + ")")),
            ("İşlenen veriler", "Kimlik (ad soyad, TCKN), iletişim (telefon, e-posta, adres), taşınmaz ve tercih bilgileri (aranan mülk, bütçe), işlem bilgileri (gösterim, teklif, sözleşme, ödeme) ve görüşme notları."),
            ("İşleme amaçları", "Taşınmaz alım-satım ve kiralama aracılık hizmetinin yürütülmesi; yetki sözleşmesi ve taşınmaz gösterme belgesi düzenlenmesi; Taşınmaz Ticareti Hakkında Yönetmelik, 5549 sayılı Kanun (MASAK) ve vergi mevzuatından doğan yükümlülüklerin yerine getirilmesi; size uygun portföylerin bildirilmesi."),
            ("Hukuki sebep", "Sözleşmenin kurulması ve ifası, kanunlarda öngörülme, hukuki yükümlülük, meşru menfaat; ticari elektronik ileti için açık rıza."),
            ("Aktarım", "Yetkili kamu kurum ve kuruluşları (Tapu, Ticaret Bakanlığı, MASAK, vergi dairesi), işlemin karşı tarafı ve işlemde birlikte çalışılan yetki belgeli işletme; yalnız gerekli ölçüde."),
            ("Saklama süresi", "İlgili mevzuattaki süreler boyunca, işlem gerçekleşmezse son temastan itibaren makul süre; süre sonunda silinir ya da anonim hâle getirilir."),
            ("Haklarınız", "KVKK m.11 kapsamında verilerinizin işlenip işlenmediğini öğrenme, düzeltilmesini ya da silinmesini isteme, itiraz etme ve zararın giderilmesini talep etme haklarına sahipsiniz; başvurularınızı veri sorumlusuna yazılı olarak iletebilirsiniz.")
        };

        b.Kutu("Kişisel verilerin korunması hakkında aydınlatma", new[]
        {
            "Sayın **" + K(kayit["ad_soyad"]) + "**"
                + (acik && Pp.Dolu(kayit["telefon"]) ? " (" + Tr.TelefonBicim(kayit.Metin("telefon")) + ")" : "")
                + ", 6698 sayılı Kişisel Verilerin Korunması Kanunu uyarınca kişisel verileriniz aşağıda açıklanan kapsamda işlenmektedir."
        });
        b.TanimTablosu(maddeler, 1);
        // Each checkbox reflects its flag being exactly 1, so any other stored value prints as
        // unticked.
        b.UzunMetin("Açık rıza",
            Kutucuk(kayit.Tam("kvkk_onay") == 1, "Aydınlatma metnini okudum; kişisel verilerimin yukarıdaki amaçlarla işlenmesine açık rıza veriyorum.")
            + "\n" + Kutucuk(kayit.Tam("iys_onay") == 1, "Uygun portföylerin telefon, SMS ve WhatsApp ile tarafıma bildirilmesine (ticari elektronik ileti — İYS) onay veriyorum."));
        // The signature date uses the recorded consent date and falls back to today's date when
        // none is stored.
        b.Imzalar(new[]
        {
            new Imza("Kişi", kayit.Metin("ad_soyad"),
                "Tarih: " + Tr.TarihBicim(Pp.Dolu(kayit["kvkk_onay_tarihi"]) ? kayit["kvkk_onay_tarihi"] : Tr.Bugun())),
            new Imza("Veri sorumlusu", firma, null)
        });
        b.Not("Bu metin şablondur; işletmenizin veri envanterine göre hukuk danışmanınızla güncelleyiniz.");
    }
}
