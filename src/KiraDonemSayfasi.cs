/*
 * Builds a monthly rent-management page for one period in YYYY-AA (year-month) form. The page has
 * a period picker, summary figures, and a table of contracts active in that period with their
 * accrual status. It also lists overdue or soon-due accruals, contracts whose yearly increase
 * falls within 30 days, and contracts ending within 90 days. Ciz reads the period and an optional
 * highlighted contract from the page context, queries the data and returns the assembled content.
 * Buttons that change data or the period re-render the page through DonemGit. Hatirlat builds a
 * reminder text, records the reminder and an activity, then opens a WhatsApp link.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;
using static PortfoyPusula.PpArayuz;

namespace PortfoyPusula;

public static class KiraDonemSayfasi
{
    /// <summary>
    /// Invariant culture keeps the period parsing and number-to-text conversions independent of the
    /// machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        Pp.GunlukBakim(app);
        // A missing or invalid period falls back to the current month, using the first seven
        // characters (year and month) of today's date string.
        var donem = Pp.Metin(b.Al("donem")); if (!Pp.DonemGecerli(donem)) donem = Tr.Bugun()[..7];
        // A contract id is taken only when the page was opened with v equal to kira_sozlesmesi;
        // otherwise tid is 0, and no contract row gets highlighted.
        var tid = Pp.Metin(b.Al("v")) == "kira_sozlesmesi" ? b.Id ?? 0 : 0;
        var bugun = Tr.Bugun();
        // i is the first day of the period and son its last day; donemSon limits the query below
        // to contracts that started on or before the period's end.
        var i = DateTime.ParseExact(donem + "-01", "yyyy-MM-dd", Inv); var son = new DateTime(i.Year, i.Month, DateTime.DaysInMonth(i.Year, i.Month));
        var donemSon = son.ToString("yyyy-MM-dd", Inv);
        var tabloSatir = new List<object?[]>(); var eksik = 0; decimal toplam = 0, odenenT = 0;
        int vurgu = -1; // başka sayfadan gelindiyse istenen satır
        // Contracts that are active or have a vacate notice are read in id order, so the
        // highlighted row index found below matches the table order.
        foreach (var k in app.Listele("kira_sozlesmesi", new Kosul { ["durum"] = new[] { "aktif", "tahliye_bildirildi" }, ["baslangic <="] = donemSon }, "id ASC"))
        {
            // Contracts that ended before the period's first day are skipped; the comparison is
            // ordinal on text, so it relies on bitis sharing the yyyy-MM-dd form.
            if (Pp.Dolu(k["bitis"]) && string.CompareOrdinal(k.Metin("bitis"), donem + "-01") < 0) continue;
            // A missing accrual for this contract and period counts toward eksik, which drives the
            // bulk-create button and the "missing" figure; an existing one adds to the total and
            // paid sums.
            var tk = app.Db.Satir("SELECT * FROM `kira_tahakkuk` WHERE `kira_sozlesmesi_id` = ? AND `donem` = ?", k.Id, donem);
            if (tk is null) eksik++; else { toplam += tk.Ondalik("toplam"); odenenT += tk.Ondalik("odenen"); }
            // vurgu takes the current row count because this contract's row is appended right
            // after, at exactly that index.
            var kid = k.Id; if (tid == kid) vurgu = tabloSatir.Count;
            UIElement tahakkukHucre;
            if (tk is not null) { var thId = tk.Id; tahakkukHucre = Yatay(6, Baglanti(Tr.ParaBicim(tk["toplam"]), () => Gezgin.Ac("kira_tahakkuk", thId)), SecimRozeti(app, "kira_tahakkuk", "durum", tk["durum"])); }
            else tahakkukHucre = Rozet("Tahakkuk yok", "gri", true);
            // The rent cell shows a second aidat line only when the tenant pays aidat and it is
            // above zero. The due column prefers the accrual's own due date, else derives one from
            // odeme_gunu, using day 5 when it is empty.
            tabloSatir.Add(new object?[] { Baglanti(k.Metin("sozlesme_no"), () => Gezgin.Ac("kira_sozlesmesi", kid)),
                app.GorunumAdi("portfoy", k.Tam("portfoy_id")), app.GorunumAdi("musteri", k.Tam("kiraci_id")),
                IkiSatir(Tr.ParaBicim(k["aylik_kira"]), k.Tam("aidat_kiracida") != 0 && k.Ondalik("aidat") > 0 ? "+ aidat " + Tr.ParaBicim(k["aidat"]) : null),
                tahakkukHucre,
                tk is not null ? Tr.TarihBicim(tk["vade_tarihi"]) : Tr.TarihBicim(Pp.Vade(donem, Pp.Dolu(k["odeme_gunu"]) ? k.Tam("odeme_gunu") : 5)) });
        }
        var donemGirdi = Metin(null, donem, "YYYY-AA", false, null, null, 7);
        donemGirdi.Width = 120;
        // The previous and next buttons shift the period's first day by one month and keep only
        // the year-month part.
        var onceki = Buton("‹", "hayalet", null, () => DonemGit(b, Pp.AyEkle(donem + "-01", -1)[..7]), "Önceki ay");
        var sonraki = Buton("›", "hayalet", null, () => DonemGit(b, Pp.AyEkle(donem + "-01", 1)[..7]), "Sonraki ay");
        var goster = Buton("Göster", "ikincil", "takvim", () =>
        {
            var d = donemGirdi.Deger.Trim();
            // Typed input is checked before navigating; an invalid value only shows a warning and
            // leaves the page as it is.
            if (!Pp.DonemGecerli(d)) { app.Bildir("uyari", "Dönem YYYY-AA biçiminde olmalı."); return; }
            DonemGit(b, d);
        });
        var etiket = Yazi("Dönem", false, 13, true);
        etiket.VerticalAlignment = VerticalAlignment.Center;
        var cubuk = Dugmeler(etiket, onceki, donemGirdi, sonraki, goster);
        // The bulk-create button exists only when some contract lacks an accrual and the user may
        // write kira_tahakkuk.
        var ek = eksik > 0 && app.Kimlik.Izin("kira_tahakkuk", "yaz")
            ? Buton("Eksik tahakkukları oluştur (" + eksik + ")", "ana", "ekle", () =>
            {
                var c = 0;
                // Creation runs inside a database transaction and its returned count lands in c;
                // if Dene reports failure, the handler stops without a message or refresh.
                if (!Dene(app, () => c = app.Db.Islem(() => Pp.KiraTahakkukOlustur(app, donem)))) return;
                app.Bildir(c > 0 ? "basari" : "bilgi", c > 0 ? Pp.DonemAdi(donem) + " dönemi için " + c + " tahakkuk oluşturuldu." : "Bu dönem için oluşturulacak yeni tahakkuk yok (mükerrer dönem engellendi).");
                // Other views are told kira_tahakkuk changed, then the same period is re-rendered
                // so the new accruals appear.
                KayitIslemleri.Duyur("kira_tahakkuk"); DonemGit(b, donem);
            }) : null;
        var govde = Dikey(16, Kart(cubuk));
        // The overdue figure sums kalan over all accruals due before today, not just this period;
        // the 0.009 threshold leaves out remainders below one cent.
        govde.Children.Add(DengeliIzgara([Istatistik("Aktif sözleşme", tabloSatir.Count.ToString(Inv), "anahtar", "mavi"),
            Istatistik(Pp.DonemAdi(donem) + " tahakkuku", Tr.ParaBicim(toplam), "fis", "mor", eksik > 0 ? eksik + " sözleşme eksik" : "Tamamı oluşturuldu"),
            Istatistik("Dönem tahsilatı", Tr.ParaBicim(odenenT), "cuzdan", "yesil"),
            Istatistik("Vadesi geçen toplam", Tr.ParaBicim(app.Topla("kira_tahakkuk", "kalan", new Kosul { ["vade_tarihi <"] = bugun, ["kalan >"] = 0.009m })), "uyari", "kirmizi")]));
        // The row-style callback paints only the highlighted contract's row blue.
        govde.Children.Add(Kart(Tablo(
            [new TabloSutunu("Sözleşme"), new TabloSutunu("Mülk", false, "1.6*"), "Kiracı", new TabloSutunu("Kira"), new TabloSutunu("Dönem tahakkuku"), new TabloSutunu("Vade")],
            tabloSatir, null, null, "Bu dönemde aktif kira sözleşmesi yok.", true,
            i => i == vurgu ? "mavi" : null, true),
            Pp.DonemAdi(donem) + " dönemi", ek));

        // Vadesi yaklaşan / geciken ödemeler
        var uyari = new List<object?[]>();
        // Unpaid accruals of any period are selected, whether overdue or due within the next 3
        // days. They are sorted by due date and capped at 200 rows.
        foreach (var tk in app.Listele("kira_tahakkuk", new Kosul { ["kalan >"] = 0.009m,
            ["vade_tarihi <="] = Tr.TarihEkle(bugun, 3, "day") }, "vade_tarihi ASC", 200))
        {
            // The tenant is read per row only to decide whether a phone exists for the WhatsApp
            // button.
            var kisi = app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", tk.Tam("kiraci_id"));
            // These values are copied into locals so the button handlers below capture this row's
            // accrual.
            var gecikme = (int)tk.Tam("gecikme_gun"); var tahakkukId = tk.Id;
            var islem = Yatay(6);
            if (kisi is not null && Pp.Dolu(kisi["telefon"])) islem.Children.Add(Buton("WhatsApp hatırlat", "basari", "whatsapp", () => Hatirlat(app, tahakkukId, () => DonemGit(b, donem))));
            if (app.Kimlik.Izin("tahsilat", "yaz"))
            {
                var kiraci = tk["kiraci_id"]; var kalanTutar = tk.Ondalik("kalan");
                // Opens a new collection form prefilled with type kira, this accrual, the tenant
                // and the full remaining amount; the page re-renders only if the form returns a
                // record.
                islem.Children.Add(Buton("Tahsilat gir", "ikincil", "cuzdan", () =>
                    { if (Gezgin.YeniKayit("tahsilat", new { tur = "kira", kira_tahakkuk_id = tahakkukId, musteri_id = kiraci, tutar = kalanTutar }) is not null) DonemGit(b, donem); }));
            }
            var tutar = IkiSatir(Tr.ParaBicim(tk["kalan"]), tk.Ondalik("odenen") > 0 ? "ödenen " + Tr.ParaBicim(tk["odenen"]) : null, true);
            tutar.HorizontalAlignment = HorizontalAlignment.Right;
            foreach (var el in tutar.Children.OfType<FrameworkElement>()) el.HorizontalAlignment = HorizontalAlignment.Right;
            // A positive gecikme_gun shows a late badge, red above 10 days and orange otherwise;
            // zero or less shows a yellow "due soon" badge.
            uyari.Add(new object?[] { Pp.DonemAdi(tk["donem"]),
                Dikey(2, KisiBaglanti(app, tk["kiraci_id"]), Yazi(app.GorunumAdi("kira_sozlesmesi", tk.Tam("kira_sozlesmesi_id")), true, 11.5)),
                Dikey(2, Yazi(Tr.TarihBicim(tk["vade_tarihi"])), gecikme > 0 ? Rozet(gecikme + " gün gecikti", gecikme > 10 ? "kirmizi" : "turuncu") : Rozet("Vadesi yaklaşıyor", "sari")),
                tutar,
                tk.Tam("hatirlatma_sayisi").ToString(Inv), islem });
        }
        govde.Children.Add(Kart(GenisTablo(Tablo(
            [new TabloSutunu("Dönem"), new TabloSutunu("Kiracı", false, "1.6*"), "Vade", new TabloSutunu("Kalan", true), new TabloSutunu("Hatırlatma", true), new TabloSutunu("")],
            uyari, null, null, "Geciken ya da 3 gün içinde vadesi gelen kira/aidat yok.", true, null, false), 900), "Geciken ve vadesi yaklaşan ödemeler (" + uyari.Count + ")"));

        // Yıllık artış
        var tufe = app.SektorAyarOndalik("tufe_12_ay_ort"); var yil = new List<object?[]>();
        // Active contracts whose next increase date is on or before 30 days from today are
        // selected, so increases already past due appear too.
        foreach (var k in app.Listele("kira_sozlesmesi", new Kosul { ["durum"] = "aktif", ["sonraki_artis <="] = Tr.TarihEkle(bugun, 30, "day") }, "sonraki_artis ASC"))
        {
            // gun is the day difference from today to the candidate increase date, negative once
            // it has passed; with no date it stays 0.
            var aday = Pp.KiraArtis(app, k); var gun = aday.Tarih is not null ? Tr.GunFarki(bugun, aday.Tarih) : 0; var sid = k.Id;
            var islem = Yatay(6);
            // Applying is offered only with write permission and a positive computed rate.
            if (app.Kimlik.Izin("kira_sozlesmesi", "yaz") && aday.Uygulanan > 0)
                islem.Children.Add(Buton("Artışı uygula", "ana", "onay", () =>
                {
                    if (!Ileti.Sor("Aylık kira " + Tr.ParaBicim(aday.Yeni) + " olarak güncellensin mi?", "Kira artışı", "Uygula", "Vazgeç")) return;
                    // A failed Dene returns early, so the success message and refresh follow only
                    // a completed increase.
                    KiraArtisi? g = null; if (!Dene(app, () => g = Pp.KiraArtisUygula(app, sid))) return;
                    app.Bildir("basari", "Kira artışı uygulandı: " + Tr.ParaBicim(g!.Eski) + " → " + Tr.ParaBicim(g.Yeni) + " (%" + Tr.SayiKisa(g.Uygulanan) + "). Eski değer işlem kaydına yazıldı.");
                    KayitIslemleri.Duyur("kira_sozlesmesi"); DonemGit(b, donem);
                }));
            islem.Children.Add(Buton("Bildirim yazısı", "hayalet", "yazdir", () => Gezgin.Yazdir("kira_sozlesmesi", sid, "kira-artis")));
            var yontem = Dikey(2, Yazi(app.Goster("kira_sozlesmesi", "artis_yontemi", k["artis_yontemi"]) + " · %" + Tr.SayiKisa(aday.Uygulanan)));
            // A warning from the increase calculation is shown under the method line, coloured
            // through the WarnBrush resource.
            if (aday.Uyari is not null)
            {
                var uyariYazi = Yazi(aday.Uyari, false, 11.5, false, true);
                uyariYazi.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                yontem.Children.Add(uyariYazi);
            }
            yil.Add(new object?[] { Dikey(2, Baglanti(k.Metin("sozlesme_no"), () => Gezgin.Ac("kira_sozlesmesi", sid)), Yazi(app.GorunumAdi("musteri", k.Tam("kiraci_id")), true, 11.5)),
                app.Goster("kira_sozlesmesi", "kullanim", k["kullanim"]),
                Dikey(2, Yazi(Tr.TarihBicim(aday.Tarih)), Rozet(gun < 0 ? Math.Abs(gun) + " gün geçti" : gun + " gün", gun < 0 ? "kirmizi" : "sari")),
                Tr.ParaBicim(aday.Eski),
                yontem,
                Kalin(Tr.ParaBicim(aday.Yeni)), islem });
        }
        // With no positive TÜFE rate, the hint tells the user where to enter it; otherwise it
        // shows the rate and, if set, its period label.
        var tufeDonem = app.SektorAyarMetin("tufe_donem"); var ekOrt = tufe > 0 ? "TÜFE 12 aylık ortalama: %" + Tr.SayiKisa(tufe) + (tufeDonem.Length > 0 ? " (" + tufeDonem + ")" : "") : "TÜFE oranı girilmemiş — Ayarlar › Program ayarları sayfasından girin.";
        govde.Children.Add(Kart(Dikey(10, GenisTablo(Tablo(
            [new TabloSutunu("Sözleşme", false, "1.2*"), new TabloSutunu("Kullanım"), "Yıl dönümü", new TabloSutunu("Mevcut kira", true), new TabloSutunu("Yöntem / oran", false, "1.6*"), new TabloSutunu("Yeni kira", true), new TabloSutunu("")],
            yil, null, null, "30 gün içinde yıl dönümü gelen sözleşme yok.", true, null, false), 1000),
            Ipucu(ekOrt + " · " + "TBK 344: konut ve çatılı işyeri kiralarında yıllık artış, önceki kira yılının TÜFE 12 aylık ortalama değişimini aşamaz.")),
            "Yıl dönümü kira artışı (" + yil.Count + ")"));

        // 90 gün içinde biten
        var biten = new List<object?[]>();
        // Contracts that are active or under notice and end between today and 90 days from now are
        // selected, soonest first.
        foreach (var k in app.Listele("kira_sozlesmesi", new Kosul { ["durum"] = new[] { "aktif", "tahliye_bildirildi" }, ["bitis >="] = bugun, ["bitis <="] = Tr.TarihEkle(bugun, 90, "day") }, "bitis ASC"))
        {
            // Remaining days to the end date; 30 or fewer get an orange badge, more get yellow.
            var kalan = Tr.GunFarki(bugun, k["bitis"]); var sid = k.Id;
            biten.Add(new object?[] { Baglanti(k.Metin("sozlesme_no"), () => Gezgin.Ac("kira_sozlesmesi", sid)),
                app.GorunumAdi("musteri", k.Tam("kiraci_id")), app.GorunumAdi("portfoy", k.Tam("portfoy_id")),
                Yatay(6, Yazi(Tr.TarihBicim(k["bitis"])), Rozet(kalan + " gün", kalan <= 30 ? "turuncu" : "sari")),
                SecimRozeti(app, "kira_sozlesmesi", "durum", k["durum"]) });
        }
        govde.Children.Add(Kart(Tablo([new TabloSutunu("Sözleşme"), "Kiracı", new TabloSutunu("Mülk", false, "1.6*"), new TabloSutunu("Bitiş"), new TabloSutunu("Durum")], biten,
            null, null, "90 gün içinde bitecek sözleşme yok.", true, null, true), "90 gün içinde bitecek sözleşmeler (" + biten.Count + ")"));

        return new SayfaIcerigi(govde, null)
        {
            AltBaslik = Pp.DonemAdi(donem) + " · kira ve aidat yönetimi",
            Aksiyonlar = { Buton("Tüm tahakkuklar", "hayalet", "liste", () => Gezgin.Liste("kira_tahakkuk")),
                Buton("Kira tahsilat raporu", "hayalet", "grafik", () => Gezgin.Rapor("kira-tahsilat")) }
        };
    }

    /// <summary>
    /// All other parameters are cleared before setting donem, so the refreshed page sees only the
    /// period.
    /// </summary>
    private static void DonemGit(SayfaBaglami b, string donem) { b.Parametreler.Clear(); b.Parametreler["donem"] = donem; b.Yenile(); }

    /// <summary>
    /// Reminder flow for one accrual. yenile is called only after the records were saved and the
    /// link was handled.
    /// </summary>
    private static void Hatirlat(Uygulama app, long tahakkukId, Action yenile)
    {
        string? adres = null;
        // Every lookup and save runs inside Dene; a thrown Hata (no accrual, no phone) or other
        // failure ends the method before any link, announcement or refresh.
        if (!Dene(app, () =>
        {
            var tk = app.Bul("kira_tahakkuk", tahakkukId) ?? throw new Hata("Tahakkuk bulunamadı.");
            var k = app.Bul("kira_sozlesmesi", tk.Tam("kira_sozlesmesi_id")); var kisi = app.Bul("musteri", tk.Tam("kiraci_id"));
            if (kisi is null || Cevir.Bos(kisi["telefon"])) throw new Hata("Kiracının telefon numarası yok.");
            var p = k is not null ? app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", k.Tam("portfoy_id")) : null;
            // The office IBAN is used when ofis_yonetiyor is 1, else the contract's own payment
            // IBAN. Without a contract or IBAN the value is empty, and the message gets no IBAN
            // line.
            var iban = k is not null && k.Tam("ofis_yonetiyor") == 1 ? app.Ayar("firma_iban") ?? "" : k?.Metin("kira_odeme_iban") ?? "";
            // The delay is recomputed from the due date against today rather than read from
            // gecikme_gun, and is 0 when not yet past due.
            var bugun = Tr.Bugun(); var gecikme = string.CompareOrdinal(tk.Metin("vade_tarihi"), bugun) < 0 ? Tr.GunFarki(tk["vade_tarihi"], bugun) : 0;
            var metin = "Sayın " + kisi.Metin("ad_soyad") + ",\n" + (p is not null ? Pp.KonumOzet(p) + " adresindeki " : "") + "kiralık mülk için " + Pp.DonemAdi(tk["donem"]) + " dönemi kira/aidat ödemenizin " + Tr.ParaBicim(tk["kalan"]) + " tutarı " + Tr.TarihBicim(tk["vade_tarihi"]) + (gecikme > 0 ? " tarihinde vadesini " + gecikme + " gün geçmiştir." : " tarihinde ödenecektir.") +
                (iban.Length > 0 ? "\nÖdeme IBAN: " + Pp.IbanGrupla(iban) : "") + "\nÖdeme yaptıysanız lütfen dikkate almayınız. " + app.Ayar("firma_adi");
            // The reminder counter is incremented by one using the unaudited save option.
            Pp.Sistemde(() => app.Kaydet("kira_tahakkuk", new Kayit { ["hatirlatma_sayisi"] = tk.Tam("hatirlatma_sayisi") + 1 }, tk.Id, null, KaydetSecenek.DenetimsizSecenek));
            // A completed whatsapp activity is logged for the tenant, with the property id left
            // null when no property was found, using the silent save option.
            Pp.Sistemde(() => app.Kaydet("aktivite", new Kayit
            {
                ["baslik"] = "Kira hatırlatması: " + Pp.DonemAdi(tk["donem"]) + " — " + kisi.Metin("ad_soyad"), ["tur"] = "whatsapp",
                ["baslangic"] = Tr.Simdi(), ["musteri_id"] = kisi.Id, ["portfoy_id"] = p?.Id, ["durum"] = "tamamlandi",
                ["sonuc_notu"] = "Kalan " + Tr.ParaBicim(tk["kalan"]) + ", " + gecikme + " gün gecikme."
            }, null, null, KaydetSecenek.SessizSecenek));
            // The link is built last, so adres is set only when both saves above succeeded.
            adres = Pp.WaUrl(kisi["telefon"], metin);
        })) return;
        // The link opens only when one was built; then kira_tahakkuk changes are announced and the
        // caller's refresh runs.
        if (adres is not null) Ileti.Baglanti(adres);
        KayitIslemleri.Duyur("kira_tahakkuk");
        yenile();
    }
}
