/*
 * Builds a quick-entry page for an incoming call, driven by a phone number taken from the page
 * parameters or from an opened customer record. With at least four digits it shows a card for each
 * contact found by that number, covering their requests, owned portfolios, recent activities and a
 * call-logging box. When no contact matches, it shows a one-step form that creates the contact
 * plus a request or draft portfolio; with fewer digits it lists today's calls and WhatsApp
 * messages instead. Actions that change the number end in the local Git closure, which rewrites
 * the page parameters and refreshes so the page is rebuilt for the new number. Each save button
 * checks write permission first and runs its work inside PpArayuz.Dene, and only when that returns
 * true does the page refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CY.Arayuz;
using CY.Veri;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PortfoyPusula;

public static class HizliKayitSayfasi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the root vertical panel; every section is appended to it in order, and the branch
    /// taken depends only on how many digits the current number has.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Starts from the "tel" parameter as text; an absent parameter gives the text Pp.Metin
        // makes of it.
        var tel = Pp.Metin(b.Al("tel"));

        // When the page is opened on a customer (v = "musteri" with an id) and that record exists,
        // its stored phone replaces the parameter value.
        if (Pp.Metin(b.Al("v")) == "musteri" && b.Id is long mid && app.Bul("musteri", mid) is { } acik)
        {
            tel = acik.Metin("telefon");
        }

        // Git clears every parameter, not just "tel", so a leftover v/id cannot make the check
        // above override the new number on the redraw. An empty number leaves no "tel" key, which
        // leads to today's call list.
        void Git(string t)
        {
            b.Parametreler.Clear();
            if (t.Length > 0)
            {
                b.Parametreler["tel"] = t;
            }
            b.Yenile();
        }

        var govde = Ui.Dikey(16);

        // --- Arama çubuğu ---
        var numara = Ui.Metin("Arayan numara", tel, "05xx xxx xx xx");
        numara.Width = 320;
        // Enter in the number box does the same as the query button; Handled keeps the key from
        // going any further.
        numara.Kutu.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Git(numara.Deger.Trim());
            }
        };
        var sorgula = Ui.Buton("Numarayı sorgula", "ana", "ara", () => Git(numara.Deger.Trim()));
        sorgula.VerticalAlignment = VerticalAlignment.Bottom;
        govde.Children.Add(Ui.Kart(Ui.Yatay(12, numara, sorgula)));

        // Only ASCII digits are counted: "0532 12" gives "053212" (6 digits) and searches, while
        // "05" gives 2 and falls to today's list.
        var rakam = new string(tel.Where(char.IsAsciiDigit).ToArray());
        if (rakam.Length >= 4)
        {
            // --- Bu numarayla kayıtlı kişi(ler) ---
            var eslesenler = Pp.TelefonlaAra(app, tel, 10);
            // Up to 10 contacts from TelefonlaAra; each card gets Git so its own saves can redraw
            // the page.
            foreach (var m in eslesenler)
            {
                govde.Children.Add(KisiKarti(app, m, tel, Git));
            }
            // With no match, the form is prefilled with the number as typed, so the caller need
            // not retype it.
            if (eslesenler.Count == 0)
            {
                govde.Children.Add(Ui.Uyari(
                    "Bu numarayla kayıtlı kişi yok. Aşağıdan tek adımda kişi ve talep / taslak portföy açabilirsiniz.", "bilgi"));
                govde.Children.Add(Ui.Kart(YeniKayitFormu(app, tel, Git), "Yeni kayıt"));
            }
        }
        else
        {
            // --- Numara yoksa: bugünkü aramalar ve mesajlar ---
            var satirlar = new List<object[]>();
            // Limits the type to the two values and the start to today's 00:00:00 or later, newest
            // first, at most 10 rows.
            foreach (var a in app.Listele("aktivite",
                new Kosul { ["tur"] = new[] { "arama", "whatsapp" }, ["baslangic >="] = Tr.Bugun() + " 00:00:00" },
                "baslangic DESC", 10))
            {
                // Copied per iteration so each link's closure opens its own activity.
                var aid = a.Id;
                // For a start value shaped like the midnight string above, characters 11–15 are
                // the hours and minutes; values shorter than 16 characters show an empty time.
                satirlar.Add(new object[]
                {
                    a.Metin("baslangic").Length >= 16 ? a.Metin("baslangic").Substring(11, 5) : "",
                    Ui.SecimRozeti(app, "aktivite", "tur", a["tur"]),
                    Ui.Baglanti(Tr.Kisalt(a.Metin("baslik"), 70), () => Gezgin.Ac("aktivite", aid)),
                    Pp.DanismanAdi(app, a["danisman_id"])
                });
            }
            // Always added; with no rows the table shows its empty text.
            govde.Children.Add(Ui.Kart(Ui.Tablo(
                new TabloSutunu[] { new TabloSutunu("Saat", false, "Auto"), new TabloSutunu("Tür", false, "Auto"),
                        new TabloSutunu("Konu", false, "2*"), "Danışman" },
                satirlar, null, null, "Bugün kaydedilmiş arama yok.", true, null, false), "Bugünkü aramalar ve mesajlar"));
        }
        return govde;
    }

    /// <summary>Numaradan bulunan kişinin kartı: taleplerini, portföylerini ve üzerindeki işlemleri.</summary>
    private static UIElement KisiKarti(Uygulama app, Kayit m, string tel, Action<string> git)
    {
        // acik decides three things below: the warning shown here, whether saving logs a completed
        // call or a planned callback, and whether the new request and new portfolio buttons
        // appear.
        var acik = Pp.MusteriAcik(app, m);
        // The id is held separately for the click handlers, which reload the record by it.
        var mid = m.Id;
        var govde = Ui.Dikey(14);
        if (!acik)
        {
            govde.Children.Add(Ui.Uyari("Bu kişi " + Pp.DanismanAdi(app, m["sorumlu_danisman_id"]) +
                " danışmanının sorumluluğunda. Not bırakırsanız sorumlu danışmana \"geri ara\" görevi düşer.", "uyari"));
        }
        // The consent flags read as integers: any nonzero value gives a green badge, zero gives
        // the red or yellow "yok" badge.
        govde.Children.Add(Ui.TanimListesi(
            ("Telefon", PpArayuz.KisiTelefon(app, m)),
            ("Kişi türü", app.Goster("musteri", "tur", m["tur"])),
            ("Sorumlu", Pp.DanismanAdi(app, m["sorumlu_danisman_id"])),
            ("Kaynak", app.Goster("musteri", "kaynak", m["kaynak"])),
            ("Son temas", Pp.Dolu(m["son_temas"]) ? Tr.TarihSaatBicim(m["son_temas"]) : ""),
            ("KVKK / İYS", PpArayuz.Rozetler(
                m.Tam("kvkk_onay") != 0 ? ("KVKK", "yesil") : ("KVKK yok", "kirmizi"),
                m.Tam("iys_onay") != 0 ? ("İYS", "yesil") : ("İYS yok", "sari")))));

        // --- Taleplerin durumu + uygun portföyler + tek tık eşleştirme ---
        var talepSatirlari = new List<object[]>();
        // At most 6 of the contact's requests, highest id first.
        foreach (var t in app.Listele("talep", new Kosul { ["musteri_id"] = mid }, "id DESC", 6))
        {
            // Only active requests compute matching portfolios; others get an empty list, so they
            // show no suggestions and no button.
            var uygun = t.Metin("durum") == "aktif" ? Pp.TalepIcinPortfoyler(app, t) : new();
            var ozet = Ui.Dikey(4, Ui.Yazi(Pp.TalepOzet(app, t), false, 12.5));
            // The first three entries of the list are shown under the summary, each with its score
            // badge.
            foreach (var (p, sonuc) in uygun.Take(3))
            {
                var baglanti = PpArayuz.PortfoyBaglanti(p);
                baglanti.VerticalAlignment = VerticalAlignment.Center;
                ozet.Children.Add(Ui.Yatay(6,
                    PpArayuz.SkorRozet(sonuc.Skor),
                    baglanti));
            }
            // Copied so the row's link and button closures keep this request's id.
            var tid = t.Id;
            // The fourth cell is null for inactive requests. The button's count is the full list
            // size, not the three shown, and it opens the matching page for this request.
            talepSatirlari.Add(new object[]
            {
                Ui.Baglanti(t.Metin("talep_no"), () => Gezgin.Ac("talep", tid)),
                ozet,
                Ui.SecimRozeti(app, "talep", "durum", t["durum"]),
                t.Metin("durum") == "aktif"
                    ? Ui.Buton(uygun.Count + " uygun portföy", "hayalet", "hedef",
                        () => Gezgin.Sayfa("eslestirme", new { v = "talep", id = tid }))
                    : null
            });
        }
        // The section is added only when there are rows, unlike the activity section, which is
        // always added.
        if (talepSatirlari.Count > 0)
        {
            govde.Children.Add(Ui.Bolum("Talepleri", Ui.Tablo(
                new[] { new TabloSutunu("Talep"), new TabloSutunu("Kriterler / en uygun", false, "3*"),
                        new TabloSutunu("Durum"), new TabloSutunu("") },
                talepSatirlari, null, null, "Kayıt bulunamadı.", true, null, true)));
        }

        var portfoySatirlari = new List<object[]>();
        // At most 6 portfolios where this contact is the owner, newest kayit_tarihi first.
        foreach (var p in app.Listele("portfoy", new Kosul { ["mal_sahibi_id"] = mid }, "kayit_tarihi DESC", 6))
        {
            portfoySatirlari.Add(new object[] { PpArayuz.PortfoyBaglanti(p), Pp.KonumOzet(p), Tr.ParaBicim(p["fiyat"]),
                Ui.SecimRozeti(app, "portfoy", "durum", p["durum"]), Ui.SecimRozeti(app, "portfoy", "yetki_durumu", p["yetki_durumu"]) });
        }
        if (portfoySatirlari.Count > 0)
        {
            govde.Children.Add(Ui.Bolum("Portföyleri (mal sahibi)", Ui.Tablo(
                new TabloSutunu[] { new TabloSutunu("Portföy", false, "2*"), "Konum",
                        new TabloSutunu("Fiyat", true), new TabloSutunu("Durum"), new TabloSutunu("Yetki") },
                portfoySatirlari, null, null, "Kayıt bulunamadı.", true, null, true)));
        }

        // --- Son aktiviteler ---
        var temasSatirlari = new List<object[]>();
        // Last 5 activities; the result note becomes a second line only when it is filled, cut to
        // 120 characters.
        foreach (var a in app.Listele("aktivite", new Kosul { ["musteri_id"] = mid }, "baslangic DESC", 5))
        {
            temasSatirlari.Add(new object[] { Tr.TarihSaatBicim(a["baslangic"]), Ui.SecimRozeti(app, "aktivite", "tur", a["tur"]),
                PpArayuz.IkiSatir(Tr.Kisalt(a.Metin("baslik"), 70), Pp.Dolu(a["sonuc_notu"]) ? Tr.Kisalt(a.Metin("sonuc_notu"), 120) : null, false),
                Ui.SecimRozeti(app, "aktivite", "durum", a["durum"]) });
        }
        govde.Children.Add(Ui.Bolum("Son temaslar", Ui.Tablo(
            new[] { new TabloSutunu("Zaman"), new TabloSutunu("Tür"), new TabloSutunu("Konu", false, "3*"), new TabloSutunu("Durum") },
            temasSatirlari, null, null, "Kayıtlı temas yok.", true, null, true)));

        // --- Bu aramanın görüşmesi: tek tıkla ajandaya kaydı ---
        var not = Ui.UzunMetin(null, null, acik ? "Görüşme notu (ne istedi, ne konuşuldu)…" : "Sorumlu danışmana not…");
        // The button label and the activity fields written on click both follow the open/closed
        // state.
        var kaydet = Ui.Buton(acik ? "Görüşmeyi kaydet" : "Geri arama görevi bırak", "ana", "kaydet", () =>
        {
            // Permission is checked at click time, before any database work.
            if (!app.Kimlik.Izin("aktivite", "yaz"))
            {
                app.Bildir("hata", "Bu işlem için yetkiniz yok. Yöneticinizle görüşün."); return;
            }
            var metin = not.Deger.Trim();
            if (PpArayuz.Dene(app, () =>
            {
                // Reloads the contact at click time instead of using m, so the open state and the
                // responsible advisor reflect current data. A deleted record throws Hata inside
                // Dene.
                var kisi = app.Bul("musteri", mid) ?? throw new Hata("Kişi bulunamadı.");
                var kisiAcik = Pp.MusteriAcik(app, kisi);
                // Open contact: a completed call assigned to the current user's advisor, or to the
                // responsible advisor when BenimDanisman gives null. Closed contact: a planned
                // call for the responsible advisor. An empty note is stored as null.
                app.Kaydet("aktivite", new Kayit
                {
                    ["baslik"] = (kisiAcik ? "Gelen arama: " : "Geri ara (gelen arama): ") + kisi.Metin("ad_soyad"),
                    ["tur"] = "arama",
                    ["baslangic"] = Tr.Simdi(),
                    ["musteri_id"] = mid,
                    ["danisman_id"] = kisiAcik ? (Pp.BenimDanisman(app) ?? kisi["sorumlu_danisman_id"]) : kisi["sorumlu_danisman_id"],
                    ["durum"] = kisiAcik ? "tamamlandi" : "planlandi",
                    ["sonuc_notu"] = metin.Length > 0 ? metin : null
                }, null, null, CY.Veri.KaydetSecenek.SessizSecenek);
                app.Bildir("basari", kisiAcik ? "Görüşme ajandaya kaydedildi." : "Sorumlu danışmana \"geri ara\" görevi bırakıldı.");
            }))
            {
                // On success, activity listeners are told of the change and the page is redrawn
                // with the contact's stored phone, which clears the note box.
                KayitIslemleri.Duyur("aktivite");
                git(m.Metin("telefon"));
            }
        });
        govde.Children.Add(Ui.Bolum("Bu arama", Ui.Dikey(8, not, PpArayuz.Dugmeler(kaydet))));

        // --- Tek tıkla aksiyonlar ---
        var islemler = Ui.Yatay(6);
        // Shortcuts that create records are offered only for an open contact; the portfolio one is
        // prefilled as an owned draft.
        if (acik)
        {
            islemler.Children.Add(Ui.Buton("Yeni talep", "ikincil", "hedef", () => Gezgin.YeniKayit("talep", new { musteri_id = mid })));
            islemler.Children.Add(Ui.Buton("Yeni portföy", "ikincil", "bina", () => Gezgin.YeniKayit("portfoy", new { mal_sahibi_id = mid, durum = "taslak" })));
        }
        islemler.Children.Add(Ui.Buton("Kişi kartı", "hayalet", "kullanici", () => Gezgin.Ac("musteri", mid)));
        // The card title is "musteri_no · ad_soyad", with the action buttons attached to the card.
        return Ui.Kart(govde, m.Metin("musteri_no") + " · " + m.Metin("ad_soyad"), islemler);
    }

    /// <summary>Hiç kayıtlı değilse: kişi + talep / taslak portföyü tek adımda oluşturur.</summary>
    private static UIElement YeniKayitFormu(Uygulama app, string tel, Action<string> git)
    {
        var ad = Ui.Metin("Ad soyad", null, null, true);
        // The typed number is parsed and reformatted before it fills the phone field.
        var telefon = Ui.Metin("Telefon", Tr.TelefonBicim(Alan.TelefonCoz(tel)), null, true);
        var kaynak = Ui.Secim("Nereden ulaştı", Pp.Kaynaklar, null);
        // These keys decide what gets created: alici/kiraci create a request, both mal_sahibi keys
        // create a draft portfolio, and diger creates only the contact.
        var arayan = Ui.Secim("Arama konusu", new Dictionary<string, string>
        {
            ["alici"] = "Alıcı — satılık arıyor",
            ["kiraci"] = "Kiracı — kiralık arıyor",
            ["mal_sahibi_satilik"] = "Mal sahibi — satmak istiyor",
            ["mal_sahibi_kiralik"] = "Mal sahibi — kiraya vermek istiyor",
            ["diger"] = "Diğer / bilgi"
        }, "alici", null);
        var tip = Ui.Secim("Emlak tipi", Pp.EmlakTipleri, "daire");
        var ilce = new OneriliMetinAlani(Pp.Ilceler) { Etiket = "İlçe" };
        var mahalle = Ui.Metin("Mahalle");
        var oda = Ui.Secim("Oda", Pp.Oda, null);
        var tutar = Ui.Metin("Bütçe (en çok) / istenen fiyat", null, "ör. 4.500.000");
        var m2 = Ui.Metin("m²");
        var not = Ui.UzunMetin("Not");
        var kvkk = Ui.Anahtar("KVKK aydınlatması yapıldı, açık rıza alındı");
        var iys = Ui.Anahtar("Portföy duyurusu için ticari ileti (İYS) onayı verdi");

        var kaydet = Ui.Buton("Kişiyi kaydet", "ana", "kaydet", () =>
        {
            if (!app.Kimlik.Izin("musteri", "yaz"))
            {
                app.Bildir("hata", "Bu işlem için yetkiniz yok. Yöneticinizle görüşün."); return;
            }
            // Field values are read once per click. sonTel starts as the searched number and is
            // replaced by the entered phone on a duplicate or a successful save.
            var adSoyad = ad.Deger.Trim();
            var tlf = telefon.Deger.Trim();
            var konu = arayan.SeciliDeger ?? "alici";
            var sonTel = tel;
            if (PpArayuz.Dene(app, () =>
            {
                // Saving needs a non-blank name and a phone for which TelAnahtar returns a value.
                if (adSoyad.Length == 0 || Pp.TelAnahtar(tlf) == null)
                {
                    throw new Hata("Ad soyad ve geçerli bir telefon numarası girin.");
                }
                // For a number that already has an owner, nothing is saved and the lambda returns
                // without throwing. sonTel is set so that the redraw shows that contact's card.
                if (Pp.TelefonSahibi(app, tlf) is { } mevcut)
                {
                    app.Bildir("uyari", "Bu numara zaten kayıtlı: " + mevcut.Metin("ad_soyad") + ". Kişi kartı aşağıda.");
                    sonTel = tlf;
                    return;
                }
                // The district comes from the suggestion field's object value, with blank treated
                // as null; both owner choices require it.
                var ilceDeger = BosIseNull(Cevir.MetinVeyaNull(ilce.DegerNesnesi));
                if (konu.StartsWith("mal_sahibi", StringComparison.Ordinal) && ilceDeger == null)
                {
                    throw new Hata("Mal sahibi kaydında portföyün ilçesini yazın.");
                }
                // Blank amount and m² fields reach SayiCoz as null.
                var tutarDeger = Tr.SayiCoz(BosIseNull(tutar.Deger));
                var m2Deger = Tr.SayiCoz(BosIseNull(m2.Deger));
                var notDeger = BosIseNull(not.Deger);
                long? talepId = null, portfoyId = null;
                // All three writes run in one app.Db.Islem call; talepId and portfoyId are set
                // inside it and read after it for the message.
                app.Db.Islem(() =>
                {
                    var simdi = Tr.Simdi();
                    // Contact type mapping: alici→alici, kiraci→kiraci,
                    // mal_sahibi_satilik→mal_sahibi, mal_sahibi_kiralik→kiraya_veren, diger→null.
                    var tur = konu is "alici" or "kiraci" ? konu
                        : konu.StartsWith("mal_sahibi", StringComparison.Ordinal) ? (konu == "mal_sahibi_kiralik" ? "kiraya_veren" : "mal_sahibi")
                        : null;
                    // The new contact's id from Kaydet is the key the request, portfolio and
                    // activity point to.
                    var mid = app.Kaydet("musteri", new Kayit
                    {
                        ["ad_soyad"] = adSoyad, ["telefon"] = tlf, ["kaynak"] = kaynak.SeciliDeger,
                        ["tur"] = tur, ["kvkk_onay"] = kvkk.Deger ? 1 : 0, ["iys_onay"] = iys.Deger ? 1 : 0, ["notlar"] = notDeger
                    });
                    if (konu is "alici" or "kiraci")
                    {
                        // Request: kiraci searches kiralik, alici searches satilik. The amount
                        // becomes the maximum budget and m² the minimum area.
                        talepId = app.Kaydet("talep", new Kayit
                        {
                            ["musteri_id"] = mid, ["aranan_islem"] = konu == "kiraci" ? "kiralik" : "satilik",
                            ["emlak_tipleri"] = tip.SeciliDeger, ["ilceler"] = ilceDeger, ["mahalleler"] = BosIseNull(mahalle.Deger),
                            ["oda_sayilari"] = oda.SeciliDeger, ["max_butce"] = tutarDeger, ["min_m2"] = m2Deger,
                            ["son_temas"] = simdi, ["notlar"] = notDeger
                        });
                    }
                    else if (konu.StartsWith("mal_sahibi", StringComparison.Ordinal))
                    {
                        // Portfolio: the type defaults to daire, a blank price is stored as 0, and
                        // the status is always taslak.
                        portfoyId = app.Kaydet("portfoy", new Kayit
                        {
                            ["mal_sahibi_id"] = mid, ["islem_turu"] = konu == "mal_sahibi_kiralik" ? "kiralik" : "satilik",
                            ["emlak_tipi"] = tip.SeciliDeger ?? "daire", ["ilce"] = ilceDeger, ["mahalle"] = BosIseNull(mahalle.Deger),
                            ["oda_sayisi"] = oda.SeciliDeger, ["fiyat"] = tutarDeger ?? 0, ["brut_m2"] = m2Deger, ["durum"] = "taslak", ["aciklama"] = notDeger
                        });
                    }
                    // Ajandaya da takvimde görünür bir kayıt düşer
                    app.Kaydet("aktivite", new Kayit
                    {
                        ["baslik"] = "Gelen arama — yeni kayıt: " + adSoyad, ["tur"] = "arama", ["baslangic"] = simdi,
                        ["musteri_id"] = mid, ["talep_id"] = talepId, ["portfoy_id"] = portfoyId, ["durum"] = "tamamlandi", ["sonuc_notu"] = notDeger
                    }, null, null, CY.Veri.KaydetSecenek.SessizSecenek);
                });
                // For example, alici yields "Kişi ve talep kaydedildi.", while an owner choice
                // adds the reminder to complete the portfolio and its authorization contract.
                app.Bildir("basari", "Kişi" + (talepId != null ? " ve talep" : portfoyId != null ? " ve taslak portföy" : "") + " kaydedildi." +
                    (portfoyId != null ? " Portföyü tamamlayıp yetki sözleşmesini ekleyin." : ""));
                // The redraw uses the saved phone, so the search now finds the new contact and
                // shows its card instead of this form.
                sonTel = tlf;
                KayitIslemleri.Duyur("musteri");
            }))
            {
                // Runs only when Dene returns true; a thrown Hata leaves the form and its inputs
                // in place.
                git(sonTel);
            }
        });

        // The Arayan section holds who called and why; the criteria section serves both the
        // request and the portfolio, depending on the choice.
        return Ui.Dikey(16,
            Ui.Bolum("Arayan", Ui.Form((ad, AlanGenisligi.UcteBir), (telefon, AlanGenisligi.UcteBir), (kaynak, AlanGenisligi.UcteBir), (arayan, AlanGenisligi.Tam))),
            Ui.Bolum("Mülk kriterleri", Ui.Form((tip, AlanGenisligi.UcteBir), (ilce, AlanGenisligi.UcteBir), (mahalle, AlanGenisligi.UcteBir), (oda, AlanGenisligi.UcteBir), (tutar, AlanGenisligi.UcteBir), (m2, AlanGenisligi.UcteBir), (not, AlanGenisligi.Tam), (kvkk, AlanGenisligi.Yarim), (iys, AlanGenisligi.Yarim))),
            PpArayuz.Dugmeler(kaydet));
    }

    /// <summary>
    /// Returns null for null or whitespace, else the trimmed text: " 120 " becomes "120".
    /// </summary>
    internal static string? BosIseNull(string? x) => string.IsNullOrWhiteSpace(x) ? null : x.Trim();
}
