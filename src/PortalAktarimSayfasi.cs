/*
 * Builds a page that lists active portfolios for one publishing channel and lets a manager export
 * them or open listing-publication records for them. Ciz reads the channel and scope from the page
 * parameters, loads the matching portfolios once and shows each one with its newest listing record
 * for that channel. Changing either dropdown rebuilds the page through Git. CsvKaydet and
 * XmlKaydet both take their values from Alanlar. IlanlariAc either refreshes the price on a
 * published record or opens a new 30-day one, and it counts the portfolios it skips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>
/// Portal / ofis web sitesi için ilan dışa aktarımı: seçilen mecranın EİDS ve kapsam kurallarını
/// uygulayan aktif portföyleri CSV/XLSX ya da XML olarak üretir. Her dışa aktarım işlem kaydına yazılır;
/// istenirse listelenen portföyler için ilan yayını kayıtları açılır / güncellenir.
/// </summary>
public static class PortalAktarimSayfasi
{
    /// <summary>
    /// Invariant culture keeps prices, flags and timestamps in the files independent of the user's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// CSV rows are positional, so these 24 headers must stay aligned one-to-one with the 24
    /// entries Alanlar returns.
    /// </summary>
    private static readonly string[] CsvBasliklari =
    [
        "Portföy no", "Başlık", "İşlem", "Tip", "İl", "İlçe", "Mahalle", "Fiyat", "Brüt m²", "Net m²",
        "Oda", "Banyo", "Bina yaşı", "Kat", "Kat sayısı", "Isıtma", "Eşyalı", "Site içinde", "Krediye uygun",
        "Aidat", "Tapu", "EİDS", "Yetki belge no", "Açıklama"
    ];

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var kanal = Pp.Metin(b.Al("kanal"));
        // Falling back to a known key keeps the later Pp.Portallar[kanal] lookups from throwing.
        if (!Pp.Portallar.ContainsKey(kanal)) kanal = "ofis_web_sitesi";
        var eidsGerekli = Pp.EidsPortallari.Contains(kanal); // bu mecralar EİDS olmadan ilan açmıyor
        var kapsam = Pp.Metin(b.Al("kapsam"));
        // An empty scope defaults by channel: channels that need EİDS start on "hazir", the others
        // on "tum". Any other unknown value is forced to "hazir" below.
        if (kapsam.Length == 0) kapsam = eidsGerekli ? "hazir" : "tum";
        if (kapsam is not ("hazir" or "tum")) kapsam = "hazir";
        var yonetici = Pp.Rol(app) == "yonetici";

        // A portfolio is ready when it is not "yetkisiz". On EİDS channels it also needs
        // eids_dogrulandi equal to 1. For example, an unverified but authorised portfolio is ready
        // on a channel outside Pp.EidsPortallari.
        bool Hazir(Kayit p) => p.Metin("yetki_durumu") != "yetkisiz" && (!eidsGerekli || p.Tam("eids_dogrulandi") == 1);

        void Git(string yeniKanal, string? yeniKapsam)
        {
            // Clearing every parameter drops stale keys. Passing null for the scope when the
            // channel changes lets the default rule above choose the new channel's scope.
            b.Parametreler.Clear();
            b.Parametreler["kanal"] = yeniKanal;
            if (yeniKapsam != null) b.Parametreler["kapsam"] = yeniKapsam;
            b.Yenile();
        }

        // The list is built once, and the export and record buttons capture this same list, so
        // what they act on is exactly the rows shown: at most 2000, newest kayit_tarihi first.
        var liste = app.Listele("portfoy", new Kosul { ["durum"] = "aktif" }, "kayit_tarihi DESC", 2000)
            .Where(p => kapsam == "tum" || Hazir(p)).ToList();

        var kanalAdi = Pp.Portallar[kanal];
        var kanalSecim = Ui.Secim(null, Pp.Portallar, kanal);
        kanalSecim.Width = 220;
        kanalSecim.Degisti += (_, _) => Git(kanalSecim.SeciliDeger ?? "ofis_web_sitesi", null);
        var kapsamSecim = Ui.Secim(null, new Dictionary<string, string>
        {
            ["hazir"] = "Yalnız yetki" + (eidsGerekli ? " + EİDS" : string.Empty) + " tamam olanlar",
            ["tum"] = "Tüm aktif portföyler"
        }, kapsam);
        kapsamSecim.Width = 280;
        kapsamSecim.Degisti += (_, _) => Git(kanal, kapsamSecim.SeciliDeger);

        var indir = PpArayuz.Dugmeler(kanalSecim, kapsamSecim,
            yonetici ? Ui.Buton("CSV / Excel kaydet", "hayalet", "indir", () => CsvKaydet(app, kanal, liste)) : null,
            yonetici ? Ui.Buton("XML kaydet", "hayalet", "indir", () => XmlKaydet(app, kanal, liste)) : null);

        var satirlar = new List<object[]>();
        foreach (var p in liste)
        {
            // One query per row picks the newest record of any status by id. IlanlariAc looks only
            // at records in "yayinda" status.
            var son = app.Db.Satir("SELECT * FROM `ilan_yayini` WHERE `portfoy_id` = ? AND `portal` = ? ORDER BY `id` DESC LIMIT 1", p.Id, kanal);
            object ilan = son == null ? PpArayuz.Tire() : Ui.Yatay(6, Ui.SecimRozeti(app, "ilan_yayini", "durum", son["durum"]));
            // This cast only runs when son is not null, which is the case where ilan holds the
            // Ui.Yatay stack; the listing number is appended to it as a second item.
            if (son != null && Pp.Dolu(son["ilan_no"])) ((Yigin)ilan).Children.Add(Ui.Yazi("#" + son.Metin("ilan_no"), true, 11.5));
            var hazir = Hazir(p);
            satirlar.Add(new object[]
            {
                PpArayuz.PortfoyBaglanti(p), Pp.KonumOzet(p), Tr.ParaBicim(p["fiyat"]),
                Ui.SecimRozeti(app, "portfoy", "yetki_durumu", p["yetki_durumu"]),
                p.Tam("eids_dogrulandi") != 0 ? Ui.Rozet("Doğrulandı", "yesil") : Ui.Rozet(eidsGerekli ? "Yok" : "Gerekmez", eidsGerekli ? "kirmizi" : "gri"),
                ilan,
                hazir ? Ui.Rozet("Hazır", "yesil") : Ui.Rozet("Eksik", "kirmizi")
            });
        }
        // After confirmation it writes the records, then reloads with the same channel and scope
        // so the listing column shows the new state.
        var ilanlariAc = yonetici ? Ui.Buton("İlan yayını kayıtlarını aç / güncelle", "ana", "dunya", () =>
        {
            if (!Ileti.Sor($"Listelenen portföyler için {kanalAdi} ilan yayını kayıtları açılsın / güncellensin mi?", "İlan yayını", "Evet", "Vazgeç")) return;
            IlanlariAc(app, kanal, liste);
            KayitIslemleri.Duyur("ilan_yayini", 0);
            Git(kanal, kapsam);
        }) : null;
        return Ui.Dikey(16,
            Ui.Uyari("Dışa aktarım dosyası açık adres, ada/parsel ve mal sahibi bilgisi içermez. Portallara otomatik yayın yapılmaz: dosyayı portalın toplu ilan yükleme ekranında ya da ofis web sitesi beslemesi olarak kullanın, ardından ilan numaralarını \"İlan yayınları\" kayıtlarına girin. Her dışa aktarım işlem kaydına yazılır."),
            Ui.Kart(indir),
            Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[] { new TabloSutunu("Portföy", false, "2.2*"), new TabloSutunu("Konum", false, "1.4*"), new TabloSutunu("Fiyat", true), new TabloSutunu("Yetki"), new TabloSutunu("EİDS"), new TabloSutunu(kanalAdi + " ilanı"), new TabloSutunu("Durum") }, satirlar, null, null, "Bu kapsamda aktif portföy yok."), 960), satirlar.Count + " portföy aktarılacak", ilanlariAc));
    }

    internal static string HucreMetni(object? x) => Cevir.Metin(x);          // null → "" (CSV hücreleri)
    internal static string XmlKacis(string? s) => SecurityElement.Escape(s ?? string.Empty); // XML güvenli kaçış

    private static string KatMetni(Kayit p)
    {
        // A missing floor gives an empty cell rather than a number.
        if (!Pp.Var(p["bulundugu_kat"])) return string.Empty;
        var kat = p.Tam("bulundugu_kat");
        // Negative floors map to "Bodrum" and 0 to "Giriş". For example, -1 gives "Bodrum" and 3
        // gives "3".
        return kat < 0 ? "Bodrum" : kat == 0 ? "Giriş" : kat.ToString(Inv);
    }

    /// <summary>Bir portföyün alanları (CSV sütunları ve XML etiketleri aynı sırayla üretilir).</summary>
    private static List<(string Ad, string Deger)> Alanlar(Uygulama app, Kayit p)
    {
        // Price always has two decimals with a dot, so 1250000 becomes "1250000.00". Aidat is
        // empty only when the value is null. The three yes/no fields and eids are written as
        // integer text.
        return new()
        {
            ("portfoy_no", HucreMetni(p["portfoy_no"])),
            ("baslik", HucreMetni(p["baslik"])),
            ("islem", app.Goster("portfoy", "islem_turu", p["islem_turu"])),
            ("tip", Pp.EmlakTipleri.TryGetValue(p.Metin("emlak_tipi"), out var et) ? et : p.Metin("emlak_tipi")),
            ("il", HucreMetni(p["il"])),
            ("ilce", HucreMetni(p["ilce"])),
            ("mahalle", HucreMetni(p["mahalle"])),
            ("fiyat", p.Ondalik("fiyat").ToString("0.00", Inv)),
            ("brut_m2", HucreMetni(p["brut_m2"])),
            ("net_m2", HucreMetni(p["net_m2"])),
            ("oda", Pp.OdaEtiket(p["oda_sayisi"])),
            ("banyo", HucreMetni(p["banyo_sayisi"])),
            ("bina_yasi", HucreMetni(p["bina_yasi"])),
            ("kat", KatMetni(p)),
            ("kat_sayisi", HucreMetni(p["kat_sayisi"])),
            ("isitma", Pp.Dolu(p["isitma"]) ? app.Goster("portfoy", "isitma", p["isitma"]) : string.Empty),
            ("esyali", p.Tam("esyali").ToString(Inv)),
            ("site_icinde", p.Tam("site_icinde").ToString(Inv)),
            ("krediye_uygun", p.Tam("krediye_uygun").ToString(Inv)),
            ("aidat", p["aidat"] == null ? string.Empty : p.Ondalik("aidat").ToString("0.00", Inv)),
            ("tapu", Pp.Dolu(p["tapu_durumu"]) ? app.Goster("portfoy", "tapu_durumu", p["tapu_durumu"]) : string.Empty),
            ("eids", p.Tam("eids_dogrulandi").ToString(Inv)),
            ("yetki_belge_no", Pp.YetkiBelgeNo(app)),
            ("aciklama", HucreMetni(p["ilan_metni"])),
        };
    }

    private static void CsvKaydet(Uygulama app, string kanal, List<Kayit> liste)
    {
        // The role is checked again here, independent of whether Ciz showed the button.
        if (Pp.Rol(app) != "yonetici") return;
        // Any value Cevir.SayisalMi accepts has its dot turned into a comma, so "1250000.00"
        // becomes "1250000,00" in the CSV/XLSX output. The XML keeps the dot.
        var satirlar = liste.Select(p => (IReadOnlyList<object?>)Alanlar(app, p).Select(a => Cevir.SayisalMi(a.Deger) ? (object?)a.Deger.Replace('.', ',') : a.Deger).ToList()).ToList();
        var kayit = DisaAktar.Tablo(app, "portfoyler-" + kanal + "-" + Tr.Bugun(), "Portföyler", CsvBasliklari, satirlar);
        // A null result from DisaAktar.Tablo is treated as not saved and leaves no log entry. The
        // logged format label comes from the returned file's extension.
        if (kayit != null) app.KayitEkle("disa", "portfoy", null, "Portal aktarımı (" + Pp.Portallar[kanal] + ", " + (kayit.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? "CSV" : "XLSX") + "): " + liste.Count + " ilan");
    }

    /// <summary>Portföyleri portal XML biçimine dizer.</summary>
    public static string XmlMetni(Uygulama app, string kanal, IEnumerable<Kayit> liste)
    {
        var s = new StringBuilder();
        s.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        // Firm name and licence number are escaped. The timestamp uses a sortable date-time
        // pattern with the zone offset.
        s.Append("<ilanlar ofis=\"" + XmlKacis(app.Ayar("firma_adi")) + "\" yetki_belge_no=\"" + XmlKacis(Pp.YetkiBelgeNo(app)) + "\" kanal=\"" + kanal + "\" olusturma=\"" + Saat.Simdi.ToString("yyyy-MM-ddTHH:mm:sszzz", Inv) + "\">\n");
        foreach (var p in liste)
        {
            s.Append("  <ilan>\n");
            foreach (var (ad, deger) in Alanlar(app, p))
            {
                // Only the price element gets a currency attribute; all values are escaped, so "&"
                // in a title becomes "&amp;".
                s.Append("    <" + ad + (ad == "fiyat" ? " para_birimi=\"TRY\"" : string.Empty) + ">" + XmlKacis(deger) + "</" + ad + ">\n");
            }
            s.Append("  </ilan>\n");
        }
        s.Append("</ilanlar>\n");
        return s.ToString();
    }

    private static void XmlKaydet(Uygulama app, string kanal, List<Kayit> liste)
    {
        if (Pp.Rol(app) != "yonetici") return;
        // A cancelled save dialog returns null and ends the export without writing or logging
        // anything.
        var yol = Ileti.DosyaKaydet("XML dosyası|*.xml", "portfoyler-" + kanal + "-" + Tr.Bugun() + ".xml");
        if (yol == null) return;
        try
        {
            // A UTF-8 encoder without a byte-order mark writes the bytes the declaration on the
            // first line promises.
            File.WriteAllText(yol, XmlMetni(app, kanal, liste), new UTF8Encoding(false));
            // The log entry and the success notice come only after the write succeeds. I/O and
            // access errors show a message, and other exceptions propagate.
            app.KayitEkle("disa", "portfoy", null, "Portal aktarımı (" + Pp.Portallar[kanal] + ", XML): " + liste.Count + " ilan");
            Bildirim.Basari("XML dosyası kaydedildi", liste.Count + " ilan · " + Path.GetFileName(yol));
        }
        catch (IOException ex) { Ileti.Hata("XML dosyası yazılamadı: " + ex.Message); }
        catch (UnauthorizedAccessException ex) { Ileti.Hata("XML dosyası yazılamadı: " + ex.Message); }
    }

    /// <summary>Listelenen portföyler için mecra ilan yayını kayıtlarını açar / yayındaki fiyatlarını günceller.</summary>
    public static (int Acilan, int Guncellenen, int Atlanan) IlanlariAc(Uygulama app, string kanal, IEnumerable<Kayit> liste)
    {
        var acilan = 0;
        var guncellenen = 0;
        var atlanan = 0;
        foreach (var p in liste)
        {
            // Only the newest record still in "yayinda" status counts, so a portfolio whose
            // records are all in other statuses gets a new record.
            var son = app.Db.Satir("SELECT * FROM `ilan_yayini` WHERE `portfoy_id` = ? AND `portal` = ? AND `durum` = 'yayinda' ORDER BY `id` DESC LIMIT 1", p.Id, kanal);
            try
            {
                // Prices are compared after rounding to 2 decimals, so 100.004 against 100.00 is
                // treated as unchanged and nothing is written.
                if (son != null)
                {
                    // Fiyat değiştiyse yayındaki fiyatı tazele (durum/ilan no dokunulmaz).
                    if (Pp.Yuvarla(son.Ondalik("yayindaki_fiyat"), 2) != Pp.Yuvarla(p.Ondalik("fiyat"), 2))
                    {
                        // Only yayindaki_fiyat is written to the existing id; status and listing
                        // number stay as they are.
                        app.Kaydet("ilan_yayini", new Kayit { ["yayindaki_fiyat"] = p["fiyat"] }, son.Id, null, KaydetSecenek.SessizSecenek);
                        guncellenen++;
                    }
                }
                else
                {
                    // The insert runs through app.Db.KayitNoktasi. The new record is published
                    // today and ends 30 days later.
                    app.Db.KayitNoktasi(() => app.Kaydet("ilan_yayini", new Kayit
                    {
                        ["portfoy_id"] = p.Id,
                        ["portal"] = kanal,
                        ["yayin_tarihi"] = Tr.Bugun(),
                        ["bitis_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 30, "day"),
                        ["yayindaki_fiyat"] = p["fiyat"],
                        ["durum"] = "yayinda",
                    }, null, null, KaydetSecenek.SessizSecenek));
                    acilan++;
                }
            }
            catch (Hata)
            {
                // Kayıt reddedildi — bu portföyü atla.
                atlanan++;
            }
        }
        // A single summary is posted after the loop. The skipped part of the message is appended
        // only when at least one Hata was caught.
        app.Bildir("basari", Pp.Portallar[kanal] + ": " + acilan + " ilan yayını açıldı, " + guncellenen + " fiyat güncellendi" + (atlanan > 0 ? ", " + atlanan + " portföy yetki/EİDS eksikliği nedeniyle atlandı" : string.Empty) + ". İlan numaralarını portal ekranından girin.");
        // Ciz ignores these counts. The tuple is returned for other callers of this public method.
        return (acilan, guncellenen, atlanan);
    }
}
