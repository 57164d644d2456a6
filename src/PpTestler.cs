/*
 * Registers five behaviour tests on a Davranis runner. Each test is a lambda that gets an
 * Uygulama, builds records through the Kisi, Portfoy and Birles helpers, saves them with
 * app.Kaydet, then reads the derived columns back through app.Db or app.Bul and checks them with
 * app.Dogrula. Saves that must be rejected run inside Engel, which turns a thrown Hata into its
 * message. Within one test the steps depend on each other in order. Later steps check fields that
 * earlier saves derived, so reordering them changes what is being tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;
using static CY.Veri.Tr;

namespace PortfoyPusula
{
    /// <summary>Çekirdek kurallar, kapanış finansı ve kira için davranış sınamaları.</summary>
    public static class PpTestler
    {
        // ---- kısa yardımcılar ----

        private static string Engel(System.Action fn)
        {
            // Only Hata is caught, and its message is returned. Any other exception type
            // propagates and fails the test. A null result means the action finished without
            // throwing, and any record it saved stays in the database.
            try { fn(); }
            catch (Hata h) { return h.Message; }
            // A null return is read by callers as "not rejected". That is why every rejection
            // check is written as Engel(...) != null.
            return null;
        }

        /// <summary>
        /// Creates an active customer card with fixed defaults and returns the new id. Keys in ek
        /// are written after the defaults, so ek overrides them or adds new fields such as telefon2
        /// or sorumlu_danisman_id.
        /// </summary>
        private static long Kisi(Uygulama app, string ad, string tel, Kayit ek = null)
        {
            // The name and phone always come from the arguments. The phone is the value the
            // duplicate-number rule in test 1 looks at.
            var k = new Kayit
            {
                ["ad_soyad"] = ad,
                ["telefon"] = tel,
                ["durum"] = "aktif",
                ["kaynak"] = "tabela",
            };
            // Assigning by key means a duplicate key in ek replaces the default instead of adding
            // a second entry.
            if (ek != null) foreach (var (anahtar, deger) in ek) k[anahtar] = deger;
            // The save goes through the same app.Kaydet path as the inline saves. Any validation
            // on musteri therefore runs here too, which is why test 1 can wrap Kisi itself in
            // Engel.
            return app.Kaydet("musteri", k, null, null, KaydetSecenek.SessizSecenek);
        }

        /// <summary>
        /// Creates a portfolio with a default profile and returns its id. Unlike Kisi, it starts
        /// from ek and then fills only the keys ek lacks, so ek still wins. For example, { fiyat =
        /// 3900000 } keeps that price and takes every other default.
        /// </summary>
        private static long Portfoy(Uygulama app, long malSahibi, Kayit ek = null)
        {
            // With a null ek the record starts empty and receives every default.
            var k = ek?.Kopya() ?? new Kayit();
            foreach (var (anahtar, deger) in new Kayit
            {
                ["islem_turu"] = "satilik",
                ["emlak_tipi"] = "daire",
                ["durum"] = "aktif",
                ["fiyat"] = 5000000,
                ["il"] = "Bursa",
                ["ilce"] = "Nilüfer",
                ["mahalle"] = "Beşevler",
                ["oda_sayisi"] = "o31",
                ["net_m2"] = 125,
                ["brut_m2"] = 145,
                ["bina_yasi"] = 6,
                ["bulundugu_kat"] = 3,
                ["site_icinde"] = 1,
                ["krediye_uygun"] = 1,
                ["mal_sahibi_id"] = malSahibi,
            })
                if (!k.ContainsKey(anahtar)) k[anahtar] = deger;
            // mal_sahibi_id is always set from the argument unless ek supplies its own. Tests 4
            // and 5 rely on this when they expect satici_id and kiraya_veren_id to be derived from
            // it.
            return app.Kaydet("portfoy", k, null, null, KaydetSecenek.SessizSecenek);
        }

        /// <summary>
        /// This expects a danisman row with exactly this ad_soyad to already exist. Tests 1 and 4
        /// depend on the demo consultants "Burak Yıldız" and "Levent Aydın".
        /// </summary>
        private static long Danisman(Uygulama app, string ad) =>
            app.Db.DegerTam("SELECT `id` FROM `danisman` WHERE `ad_soyad` = ?", ad);

        /// <summary>
        /// Merges two records, with the left side winning. Every key of sol is kept, and sag only
        /// adds keys sol lacks. Birles(temel, rates) therefore adds rates to the base, while
        /// Birles(overrides, temel) replaces base fields.
        /// </summary>
        private static Kayit Birles(Kayit sol, Kayit sag)
        {
            // The result is built from sol.Kopya() and returned, and only keys missing from it are
            // taken from sag.
            var sonuc = sol.Kopya();
            foreach (var (anahtar, deger) in sag)
                if (!sonuc.ContainsKey(anahtar)) sonuc[anahtar] = deger;
            // Nesting calls keeps the same precedence. In Birles(Birles(a, temel), b), a beats
            // temel and both beat b.
            return sonuc;
        }

        // ---- sınama grupları ----

        public static void Kaydet(Davranis d)
        {
            // 1) İki kişi kartı aynı telefonla açılamaz; danışman çıkınca kayıtları devredilir.
            d.Test("Aynı telefonla ikinci kişi kartı açılamaz; ayrılan danışmanın kayıtları devredilir", (Uygulama app) =>
            {
                // The first card with this number must save normally. Its id is needed later to
                // read the stored telefon_anahtar.
                var ilk = Kisi(app, "Test Telefon Sahibi", "05319990011");
                // This uses the same ten digits as the first card but with a +90 prefix and spaces. It
                // must still be rejected, so the duplicate check compares normalised digits, not
                // raw text.
                var hata = Engel(() => Kisi(app, "Test Mükerrer Kişi", "+90 531 999 00 11"));
                // The message is matched with an ordinal Contains on "zaten kayıtlı". Any other
                // rejection text would fail this check even though the save was blocked.
                app.Dogrula(hata != null && hata.Contains("zaten kayıtlı", System.StringComparison.Ordinal),
                    "Farklı yazılmış aynı numarayla ikinci kart engellenmeliydi.");

                // The main phone here is new. The duplicate appears only in telefon2, written with
                // parentheses and spaces, so the check must cover the second field and normalise
                // it as well.
                hata = Engel(() => Kisi(app, "Test İkinci Numara", "05319990022",
                    new Kayit { ["telefon2"] = "0 (531) 999 00 11" }));
                // If this were not rejected, Engel would return null and the second card would
                // already be saved.
                app.Dogrula(hata != null, "İkinci telefon alanındaki mükerrer numara da engellenmeliydi.");

                var anahtar = app.Db.DegerMetin("SELECT `telefon_anahtar` FROM `musteri` WHERE `id` = ?", ilk);
                // The stored key is expected to be the last ten digits. For the 11-digit number
                // starting with 0, only the leading zero is dropped.
                app.Dogrula(anahtar == "5319990011", "Telefon anahtarı son 10 hane olmalı, bulunan: " + (anahtar ?? "null"));

                // Ayrılan danışmanın kişisi devralana geçer.
                var ayrilan = app.Kaydet("danisman", new Kayit { ["ad_soyad"] = "Test Ayrılan Danışman", ["unvan"] = "danisman", ["durum"] = "aktif" }, null, null, KaydetSecenek.SessizSecenek);
                // This needs a pre-existing consultant row, since Danisman reads it by exact name.
                var devralan = Danisman(app, "Burak Yıldız");
                // The card is assigned to the departing consultant, so the handover can be
                // observed on sorumlu_danisman_id.
                var kisi = Kisi(app, "Test Devir Kişisi", "05319990033", new Kayit { ["sorumlu_danisman_id"] = ayrilan });

                // Marking a consultant as departed without devralan_danisman_id must throw. This
                // call passes no save options, unlike most saves here.
                hata = Engel(() => app.Kaydet("danisman", new Kayit { ["durum"] = "ayrildi" }, ayrilan));
                app.Dogrula(hata != null, "Devralan seçilmeden danışman \"Ayrıldı\" yapılamamalı.");

                // The same status change with a successor succeeds. It must reassign the customer
                // card and stamp the departure date.
                app.Kaydet("danisman", new Kayit { ["durum"] = "ayrildi", ["devralan_danisman_id"] = devralan }, ayrilan);
                // The card's owner is read straight from the musteri table after the consultant
                // save, so the reassignment has to happen as part of that save.
                var sorumlu = app.Db.DegerTam("SELECT `sorumlu_danisman_id` FROM `musteri` WHERE `id` = ?", kisi);
                app.Dogrula(sorumlu == devralan, "Kişi kartı devralan danışmana geçmeliydi.");
                // The stored date text is compared with Tr.Bugun() by string equality, so the
                // saved format must match it exactly.
                app.Dogrula(app.Db.DegerMetin("SELECT `ayrilis_tarihi` FROM `danisman` WHERE `id` = ?", ayrilan) == Tr.Bugun(),
                    "Ayrılış tarihi bugün olarak yazılmalıydı.");
            });

            // 2) Yeni portföy ve fiyat düşüşü eşleşme bildirimi doğurur.
            d.Test("Yeni portföy ve fiyat düşüşü uygun talebe puanlı eşleşme bildirimi açar", (Uygulama app) =>
            {
                var alici = Kisi(app, "Test Eşleşme Alıcısı", "05319990044");
                // A separate owner is used for all three portfolios in this test.
                var malSahibi = Kisi(app, "Test Eşleşme Mal Sahibi", "05319990055");
                // Every field of this request matches the Portfoy defaults except the budget,
                // which is 4,000,000 against the default price of 5,000,000. The default net area
                // of 125 meets the minimum of 110.
                var talep = app.Kaydet("talep", new Kayit
                {
                    ["musteri_id"] = alici,
                    ["aranan_islem"] = "satilik",
                    ["emlak_tipleri"] = "daire",
                    ["il"] = "Bursa",
                    ["ilceler"] = "Nilüfer",
                    ["mahalleler"] = "Beşevler",
                    ["oda_sayilari"] = "o31",
                    ["max_butce"] = 4000000,
                    ["min_m2"] = 110,
                    ["durum"] = "aktif",
                }, null, null, KaydetSecenek.SessizSecenek);
                // Contains is used rather than equality, so tur may hold other types next to
                // "alici".
                app.Dogrula((app.Db.DegerMetin("SELECT `tur` FROM `musteri` WHERE `id` = ?", alici) ?? string.Empty).Contains("alici", System.StringComparison.Ordinal),
                    "Satılık talebi açılan kişi \"Alıcı\" türünü almalı.");

                // At 3,900,000 this portfolio is under the 4,000,000 budget. Saving it alone must
                // create the eslesme row, because no separate matching step is called.
                var p1 = Portfoy(app, malSahibi, new Kayit { ["fiyat"] = 3900000 });
                // The match is looked up by request and portfolio pair. A null row fails the next
                // check, and the later lines would then throw on eslesme.
                var eslesme = app.Db.Satir("SELECT * FROM `eslesme` WHERE `talep_id` = ? AND `portfoy_id` = ?", talep, p1);
                app.Dogrula(eslesme != null, "Uygun portföy girilince eşleşme bildirimi oluşmalıydı.");
                app.Dogrula(eslesme.Metin("neden") == "yeni_portfoy" && eslesme.Metin("durum") == "yeni",
                    "Eşleşme \"yeni portföy\" kaynaklı ve bekleyen olmalı.");
                // The score must pass both the configurable threshold from Pp.Esik and a fixed
                // floor of 90.
                app.Dogrula(eslesme.Tam("skor") >= Pp.Esik(app) && eslesme.Tam("skor") >= 90,
                    "Tüm kriterleri tutan portföyün puanı yüksek olmalı, bulunan: " + eslesme.Tam("skor"));
                app.Dogrula(eslesme.Tam("musteri_id") == alici, "Eşleşmeye talebin kişisi yazılmalı.");

                // Kriter dışı portföyler eşleşme üretmez: kiralık, bütçe aşımı.
                var p2 = Portfoy(app, malSahibi, new Kayit { ["islem_turu"] = "kiralik", ["fiyat"] = 25000 });
                // A price of 4,500,000 is 12.5% above the 4,000,000 budget, past the 10% allowance
                // named in the message (4,400,000). The floor is also changed from the default 3
                // to 4.
                var p3 = Portfoy(app, malSahibi, new Kayit { ["fiyat"] = 4500000, ["bulundugu_kat"] = 4 });
                // Pp.EslesmeBul is asked directly for these pairs, so a null result here means no
                // match exists for them.
                app.Dogrula(Pp.EslesmeBul(app, talep, p2) == null, "Kiralık portföy satılık talebiyle eşleşmemeli.");
                app.Dogrula(Pp.EslesmeBul(app, talep, p3) == null, "Bütçenin %10 üstündeki portföy eşleşmemeli.");

                // Gönderilmiş eşleşmede fiyat düşüşü yeniden bildirir.
                app.Kaydet("eslesme", new Kayit { ["durum"] = "gonderildi", ["gonderim_kanali"] = "whatsapp" }, eslesme.Id, null, KaydetSecenek.SessizSecenek);
                // Moving the match to gonderildi must stamp gonderim_tarihi on its own, since the
                // save does not supply it.
                app.Dogrula(!string.IsNullOrEmpty(app.Db.DegerMetin("SELECT `gonderim_tarihi` FROM `eslesme` WHERE `id` = ?", eslesme.Id)),
                    "Gönderim tarihi otomatik yazılmalı.");
                // This drops the price from 3,900,000 to 3,750,000. The sent match is expected to
                // reopen with a new reason rather than a new row.
                app.Kaydet("portfoy", new Kayit { ["fiyat"] = 3750000 }, p1, null, KaydetSecenek.SessizSecenek);
                // The same eslesme id is reloaded. Reopening must update that row in place, or
                // these checks read stale values.
                var guncel = app.Db.Satir("SELECT * FROM `eslesme` WHERE `id` = ?", eslesme.Id);
                app.Dogrula(guncel.Metin("durum") == "yeni" && guncel.Metin("neden") == "fiyat_dususu",
                    "Fiyat düşünce eşleşme \"fiyat düştü\" bildirimi olarak yeniden açılmalı.");
                // onceki_fiyat must hold the price before the drop, 3,900,000, and not the new
                // 3,750,000.
                app.Dogrula(Math.Abs(app.Db.DegerOndalik("SELECT `onceki_fiyat` FROM `portfoy` WHERE `id` = ?", p1) - 3900000m) < 0.01m,
                    "Önceki fiyat saklanmalı.");
            });

            // 3) Portal yayını yetki + EİDS olmadan yapılamaz; sözleşme süresi dolunca portföy yetkisiz döner.
            d.Test("Yetki sözleşmesi ve EİDS olmadan portalda yayın engellenir", (Uygulama app) =>
            {
                // Today's date is taken once, so every date offset and the expected yetki_bitis
                // below use the same day.
                var bugun = Tr.Bugun();
                // This owner card only gives the portfolio its mal_sahibi_id.
                var malSahibi = Kisi(app, "Test Yetki Mal Sahibi", "05319990066");
                // The price of 6,200,000 is the value expected later to be copied into the
                // contract's istenen_fiyat and the listing's yayindaki_fiyat.
                var p = Portfoy(app, malSahibi, new Kayit { ["mahalle"] = "Kültür", ["fiyat"] = 6200000 });

                // A new portfolio must start unauthorised with eids_dogrulandi at 0, which is the
                // state that blocks publishing.
                var portfoyKaydi = app.Bul("portfoy", p);
                app.Dogrula(portfoyKaydi.Metin("yetki_durumu") == "yetkisiz" && portfoyKaydi.Tam("eids_dogrulandi") == 0,
                    "Yeni portföy yetkisiz başlamalı.");

                // A local function builds a fresh listing record on each call. The rejected
                // attempt and the later successful one then send identical fields, with ilan_no
                // formed from "T-" and the portfolio id.
                Kayit IlanYayini() => new Kayit { ["portfoy_id"] = p, ["portal"] = "sahibinden", ["ilan_no"] = "T-" + p, ["durum"] = "yayinda" };
                // With no signed contract yet, saving this listing as yayinda must throw.
                app.Dogrula(Engel(() => app.Kaydet("ilan_yayini", IlanYayini())) != null,
                    "Yetkisiz portföy sahibinden.com'da yayında işaretlenememeli.");

                // Bitişi başlangıçtan önce olan sözleşme reddedilir; süresi bitmiş sözleşme yetki vermez.
                app.Dogrula(Engel(() => app.Kaydet("yetki_sozlesmesi", new Kayit
                {
                    ["portfoy_id"] = p,
                    ["sozlesme_turu"] = "satis",
                    ["yetki_tipi"] = "tek_yetkili",
                    ["durum"] = "taslak",
                    ["baslangic"] = bugun,
                    ["bitis"] = TarihEkle(bugun, -5),
                })) != null, "Bitişi başlangıçtan önce olan sözleşme reddedilmeli.");

                // A signed contract that ran from 200 to 10 days ago is accepted on save, but its
                // status is expected to be rewritten to suresi_doldu.
                var gecmis = app.Kaydet("yetki_sozlesmesi", new Kayit
                {
                    ["portfoy_id"] = p,
                    ["sozlesme_turu"] = "satis",
                    ["yetki_tipi"] = "tek_yetkili",
                    ["durum"] = "imzali",
                    ["baslangic"] = TarihEkle(bugun, -200),
                    ["bitis"] = TarihEkle(bugun, -10),
                }, null, null, KaydetSecenek.SessizSecenek);
                // The status read back must differ from the imzali that was sent, so the expiry is
                // applied during the save.
                app.Dogrula(app.Bul("yetki_sozlesmesi", gecmis).Metin("durum") == "suresi_doldu",
                    "Bitişi geçmiş sözleşme \"Süresi doldu\" olmalı.");
                // The expired contract must leave the portfolio unauthorised.
                app.Dogrula(app.Bul("portfoy", p).Metin("yetki_durumu") == "yetkisiz",
                    "Süresi dolmuş sözleşme yetki vermemeli.");

                // İmzalı sözleşme portföyü "Tek yetkili" ve EİDS doğrulanmış yapar; bitiş sözleşmeden, istenen fiyat portföyden gelir.
                var sozlesme = app.Kaydet("yetki_sozlesmesi", new Kayit
                {
                    ["portfoy_id"] = p,
                    ["sozlesme_turu"] = "satis",
                    ["yetki_tipi"] = "tek_yetkili",
                    ["durum"] = "imzali",
                    ["baslangic"] = bugun,
                    ["bitis"] = TarihEkle(bugun, 90),
                    ["hizmet_orani"] = 2,
                    ["eids_yetkisi_verildi"] = 1,
                    ["eids_yetki_bitis"] = TarihEkle(bugun, 90),
                }, null, null, KaydetSecenek.SessizSecenek);
                // The portfolio is reloaded because the contract save is expected to have updated
                // its fields.
                portfoyKaydi = app.Bul("portfoy", p);
                // A signed single-agent contract with eids_yetkisi_verildi set must move the
                // portfolio to tek_yetki with eids_dogrulandi set to 1.
                app.Dogrula(portfoyKaydi.Metin("yetki_durumu") == "tek_yetki" && portfoyKaydi.Tam("eids_dogrulandi") == 1,
                    "İmzalı sözleşme portföyü \"Tek yetkili\" ve EİDS doğrulanmış yapmalı.");
                // yetki_bitis must equal the contract's bitis, today plus 90 days.
                app.Dogrula(portfoyKaydi.Metin("yetki_bitis") == TarihEkle(bugun, 90), "Portföyün yetki bitişi sözleşmeden gelmeli.");
                // The contract was saved without istenen_fiyat, so 6,200,000 can only have come
                // from the portfolio.
                app.Dogrula(app.Bul("yetki_sozlesmesi", sozlesme).Ondalik("istenen_fiyat") == 6200000,
                    "İstenen fiyat portföyden alınmalı.");

                // Yayın artık geçer; fiyat portföyden gelir.
                var yayin = app.Kaydet("ilan_yayini", IlanYayini(), null, null, KaydetSecenek.SessizSecenek);
                // yayindaki_fiyat was not supplied either. The expected 6,200,000 has to be copied
                // from the portfolio during the save.
                var yayinKaydi = app.Bul("ilan_yayini", yayin);
                app.Dogrula(yayinKaydi.Metin("eids_dogrulama") == "dogrulandi" && yayinKaydi.Ondalik("yayindaki_fiyat") == 6200000,
                    "Yayın EİDS doğrulanmış ve portföy fiyatıyla kaydedilmeli.");

                // Sözleşme feshedilince portföy geri düşer; yayının EİDS durumu beklemeye döner.
                app.Kaydet("yetki_sozlesmesi", new Kayit { ["durum"] = "feshedildi" }, sozlesme, null, KaydetSecenek.SessizSecenek);
                // Ending the contract with feshedildi must return the portfolio to yetkisiz.
                app.Dogrula(app.Bul("portfoy", p).Metin("yetki_durumu") == "yetkisiz", "Fesihten sonra portföy yetkisiz olmalı.");
                // The existing listing row is updated as well: its EİDS state goes back to
                // bekliyor.
                app.Dogrula(app.Bul("ilan_yayini", yayin).Metin("eids_dogrulama") == "bekliyor",
                    "Fesihten sonra ilanın EİDS durumu \"Bekliyor\" olmalı.");
            });

            // 4) Kapanışta yasal tavan, kapora sınırı, MASAK/fiziki dosya kuralları ve danışman primi.
            d.Test("Kapanışta yasal tavan, MASAK kontrolü ve danışman primi uygulanır", (Uygulama app) =>
            {
                // One date serves islem_tarihi, kapora_tarihi and the commission due date check.
                var bugun = Tr.Bugun();
                // Both consultants must already exist, as Danisman does not create them.
                var satisiYapan = Danisman(app, "Burak Yıldız");
                var getiren = Danisman(app, "Levent Aydın");
                var satici = Kisi(app, "Test Kapanış Satıcısı", "05319990077");
                var alici = Kisi(app, "Test Kapanış Alıcısı", "05319990088");

                // This request is only used at the end, where completing the sale must mark it
                // sonuclandi.
                var talep = app.Kaydet("talep", new Kayit
                {
                    ["musteri_id"] = alici,
                    ["aranan_islem"] = "satilik",
                    ["emlak_tipleri"] = "daire",
                    ["ilceler"] = "Osmangazi",
                    ["max_butce"] = 5500000,
                    ["durum"] = "aktif",
                }, null, null, KaydetSecenek.SessizSecenek);
                // The price is 5,200,000, but the closing is recorded at 5,000,000. The fee checks
                // are worked against islem_bedeli.
                var portfoy = Portfoy(app, satici, new Kayit
                {
                    ["ilce"] = "Osmangazi",
                    ["mahalle"] = "Çekirge",
                    ["fiyat"] = 5200000,
                    ["sorumlu_danisman_id"] = satisiYapan,
                    ["portfoyu_getiren_id"] = getiren,
                });

                // This is the shared closing base. It has no satici_id and no fee rates, and each
                // attempt adds or overrides fields through Birles.
                var temel = new Kayit
                {
                    ["islem_turu"] = "satis",
                    ["durum"] = "kaporali",
                    ["islem_tarihi"] = bugun,
                    ["portfoy_id"] = portfoy,
                    ["alici_id"] = alici,
                    ["islem_bedeli"] = 5000000,
                    ["kapora_tutari"] = 250000,
                    ["kapora_tarihi"] = bugun,
                };

                // Satışta hizmet bedeli %5'in (250.000) üstü reddedilir.
                var hata = Engel(() => app.Kaydet("islem", Birles(temel, new Kayit { ["alici_hizmet_orani"] = 3, ["satici_hizmet_orani"] = 2 })));
                app.Dogrula(hata != null && hata.Contains("yasal tavan", System.StringComparison.Ordinal),
                    "Satışta %5 hizmet bedeli yasal tavan nedeniyle reddedilmeli.");

                // Kiralamada 1,5 aylık kiranın üstü reddedilir.
                hata = Engel(() => app.Kaydet("islem", Birles(new Kayit { ["islem_turu"] = "kiralama", ["islem_bedeli"] = 20000, ["alici_hizmet_orani"] = 100, ["satici_hizmet_orani"] = 50, ["kapora_tutari"] = 0 }, temel)));
                app.Dogrula(hata != null, "Kiralamada 1,5 aylık kira hizmet bedeli reddedilmeli.");

                // The inner Birles makes the deposit 6,000,000 against a price of 5,000,000. The
                // fee rates are valid here, so only the deposit rule can reject this.
                hata = Engel(() => app.Kaydet("islem", Birles(Birles(new Kayit { ["kapora_tutari"] = 6000000 }, temel), new Kayit { ["alici_hizmet_orani"] = 2, ["satici_hizmet_orani"] = 2 })));
                app.Dogrula(hata != null, "İşlem bedelinden büyük kapora reddedilmeli.");

                // Geçerli kayıt: alıcı ve satıcıdan %2'şer hizmet bedeli, %20 KDV.
                var geciciPaylar = Pp.PaylasimSablonu(app, getiren, satisiYapan, null, 0);
                var islem = app.Kaydet("islem", Birles(temel, new Kayit { ["alici_hizmet_orani"] = 2, ["satici_hizmet_orani"] = 2, ["kdv_orani"] = 20 }),
                    null, geciciPaylar, KaydetSecenek.SessizSecenek);
                // The record is read back to see the columns the save computed.
                var kayit = app.Bul("islem", islem);
                // Each side pays 2% of 5,000,000, which is 100,000, for 200,000 in total. VAT at
                // 20% of that is 40,000.
                app.Dogrula(Math.Abs(kayit.Ondalik("toplam_hizmet_bedeli") - 200000m) < 0.01m
                    && Math.Abs(kayit.Ondalik("kdv_tutari") - 40000m) < 0.01m, "Hizmet bedeli 200.000 + KDV 40.000 olmalı.");
                // The outstanding amount includes VAT: 200,000 + 40,000 = 240,000.
                app.Dogrula(Math.Abs(kayit.Ondalik("kalan_alacak") - 240000m) < 0.01m, "Kalan alacak KDV dahil 240.000 olmalı, bulunan: " + kayit.Metin("kalan_alacak"));
                // satici_id was never sent, so it must be derived from the portfolio owner.
                app.Dogrula(kayit.Tam("satici_id") == satici, "Satıcı portföyün mal sahibi olmalı.");
                // A kaporali closing must put the portfolio into opsiyonlu.
                app.Dogrula(app.Bul("portfoy", portfoy).Metin("durum") == "opsiyonlu",
                    "Kaporalı kapanışta portföy \"Opsiyonlu\" olmalı.");

                // Share rows are keyed as role#consultant id. The office row is expected under id
                // 0.
                var paylar = new Dictionary<string, decimal>();
                // If two rows had the same role and consultant, the later one would overwrite the
                // earlier in this dictionary.
                foreach (var k in app.Kalemler("islem", islem)) paylar[k.Metin("rol") + "#" + k.Tam("danisman_id")] = k.Ondalik("tutar");
                // GetValueOrDefault returns 0 for a missing key, so a missing share row fails
                // here. The three expected shares, 40,000 + 60,000 + 100,000, add up to the
                // 200,000 fee.
                app.Dogrula(Math.Abs(paylar.GetValueOrDefault("portfoy_getiren#" + getiren) - 40000m) < 0.01m, "Portföy getiren payı 40.000 olmalı.");
                app.Dogrula(Math.Abs(paylar.GetValueOrDefault("satisi_yapan#" + satisiYapan) - 60000m) < 0.01m, "Satışı yapan payı 60.000 olmalı.");
                app.Dogrula(Math.Abs(paylar.GetValueOrDefault("ofis#0") - 100000m) < 0.01m, "Ofis payı 100.000 olmalı.");

                // İlk tahsilat ve tamamlama: MASAK ve fiziki dosya kanıtı olmadan kapanış tamamlanamaz.
                app.Kaydet("tahsilat", new Kayit { ["tur"] = "hizmet_bedeli", ["islem_id"] = islem, ["tutar"] = 120000, ["tarih"] = bugun }, null, null, KaydetSecenek.SessizSecenek);
                // A payment of 120,000 against 240,000 leaves 120,000, and it must be applied to
                // the closing when the payment is saved.
                app.Dogrula(Math.Abs(app.Bul("islem", islem).Ondalik("kalan_alacak") - 120000m) < 0.01m, "Tahsilattan sonra kalan alacak 120.000 olmalı.");

                // Moving to tamamlandi without MASAK identity verification must throw.
                hata = Engel(() => app.Kaydet("islem", new Kayit { ["durum"] = "tamamlandi" }, islem));
                app.Dogrula(hata != null, "MASAK kimlik tespiti olmadan kapanış tamamlanmamalı.");
                // With MASAK set but no physical file flag, the save must still throw. Both flags
                // are required.
                hata = Engel(() => app.Kaydet("islem", new Kayit { ["durum"] = "tamamlandi", ["masak_kimlik_tespiti"] = 1 }, islem));
                app.Dogrula(hata != null, "Kimlik belgesi/fiziki dosya olmadan kapanış tamamlanmamalı.");
                // With both flags set, completion succeeds, even though 120,000 is still
                // outstanding.
                app.Kaydet("islem", new Kayit { ["durum"] = "tamamlandi", ["masak_kimlik_tespiti"] = 1, ["kimlik_fiziki_dosyada"] = 1 }, islem, null, KaydetSecenek.SessizSecenek);

                // Completion updates the related portfolio and request records, not only the
                // closing itself.
                app.Dogrula(app.Bul("portfoy", portfoy).Metin("durum") == "satildi", "Tamamlanan satışta portföy \"Satıldı\" olmalı.");
                app.Dogrula(app.Bul("talep", talep).Metin("durum") == "sonuclandi", "Alıcının satılık talebi \"Sonuçlandı\" olmalı.");
                // The due date is read from the satisi_yapan share row of this closing.
                var vade = app.Db.DegerMetin("SELECT `odeme_vadesi` FROM `komisyon_paylasim` WHERE `islem_id` = ? AND `rol` = 'satisi_yapan'", islem);
                // The expected date is today plus the prim_vadesi sector setting, with 15 days
                // used when the setting is absent.
                app.Dogrula(vade == TarihEkle(bugun, (int)app.SektorAyarTam("prim_vadesi", 15)), "Danışman primine ödeme vadesi yazılmalı.");

                // Tamamlanan kapanış geri alınamaz.
                app.Dogrula(Engel(() => app.Sil("islem", islem)) != null, "Tamamlanmış kapanış silinememeli.");
            });

            // 5) Kira: tahakkuk dönem başına tekildir, tahsilat borcu otomatik kapatır, artış TÜFE tavanına bağlıdır.
            d.Test("Kira tahakkuku dönem başına tekildir; tahsilat borcu kapatır; TÜFE artış tavanı uygulanır", (Uygulama app) =>
            {
                // This date is used for the payment dates.
                var bugun = Tr.Bugun();
                // TÜFE tavanı için 12 aylık ortalama ayarı yazılır.
                app.AyarYaz("sektor_tufe_12_ay_ort", "34.5");

                var kiraVeren = Kisi(app, "Test Kiraya Veren", "05319990099");
                var kiraci = Kisi(app, "Test Kiracı", "05319990100");
                // The rent of 20,000 and dues of 1,500 match the contract below, and the worked
                // amounts use these values.
                var portfoy = Portfoy(app, kiraVeren, new Kayit { ["islem_turu"] = "kiralik", ["fiyat"] = 20000, ["aidat"] = 1500, ["mahalle"] = "İhsaniye" });
                // The contract starts on the current month's first day for 12 months. It requests
                // a fixed 50% increase, more than the 34.5 average that was set.
                var sozlesme = app.Kaydet("kira_sozlesmesi", new Kayit
                {
                    ["portfoy_id"] = portfoy,
                    ["kiraci_id"] = kiraci,
                    ["kullanim"] = "konut",
                    ["durum"] = "aktif",
                    ["baslangic"] = Tr.AyBasi(),
                    ["sure_ay"] = 12,
                    ["aylik_kira"] = 20000,
                    ["aidat"] = 1500,
                    ["aidat_kiracida"] = 1,
                    ["odeme_gunu"] = 5,
                    ["ofis_yonetiyor"] = 1,
                    ["yonetim_bedeli_yuzde"] = 10,
                    ["artis_yontemi"] = "sabit_oran",
                    ["sabit_artis_orani"] = 50,
                }, null, null, KaydetSecenek.SessizSecenek);
                // The contract is reloaded to read the fields filled during the save.
                var kayit = app.Bul("kira_sozlesmesi", sozlesme);
                app.Dogrula(kayit.Tam("kiraya_veren_id") == kiraVeren, "Kiraya veren portföyün mal sahibi olmalı.");
                // Only presence is checked for bitis and sonraki_artis, not their values.
                app.Dogrula(Pp.Dolu(kayit["bitis"]) && Pp.Dolu(kayit["sonraki_artis"]), "Bitiş ve sonraki artış tarihi hesaplanmalı.");

                // The period key is the first seven characters of the date one month after the
                // current month's start.
                var donem = Pp.AyEkle(Tr.AyBasi(), 1).Substring(0, 7);
                // KiraTahakkukOlustur returns how many accruals it created: 1 the first time.
                app.Dogrula(Pp.KiraTahakkukOlustur(app, donem, new long[] { sozlesme }) == 1, "Dönem için bir tahakkuk oluşmalı.");
                // The same period and contract again must create 0 and must not throw.
                app.Dogrula(Pp.KiraTahakkukOlustur(app, donem, new long[] { sozlesme }) == 0, "Aynı dönem ikinci kez tahakkuk edilmemeli.");
                // Aynı dönem elle girilse de engellenir.
                app.Dogrula(Engel(() => app.Kaydet("kira_tahakkuk", new Kayit { ["kira_sozlesmesi_id"] = sozlesme, ["donem"] = donem })) != null,
                    "Elle mükerrer dönem girişi engellenmeli.");

                // The row is found by contract and period, which together should identify a single
                // accrual.
                var tahakkuk = app.Db.Satir("SELECT * FROM `kira_tahakkuk` WHERE `kira_sozlesmesi_id` = ? AND `donem` = ?", sozlesme, donem);
                // Because aidat_kiracida is 1, the total is 20,000 rent + 1,500 dues = 21,500.
                app.Dogrula(Math.Abs(tahakkuk.Ondalik("toplam") - 21500m) < 0.01m, "Tahakkuk kira + aidat = 21.500 olmalı, bulunan: " + tahakkuk.Metin("toplam"));
                // The management fee is 10% of the rent alone, 2,000, and the dues are left out of
                // it.
                app.Dogrula(Math.Abs(tahakkuk.Ondalik("yonetim_bedeli") - 2000m) < 0.01m, "Yönetim bedeli kiranın %10'u (2.000) olmalı.");
                // The due date is the period followed by "-05", built from odeme_gunu 5. kiraci_id
                // is copied from the contract.
                app.Dogrula(tahakkuk.Metin("vade_tarihi") == donem + "-05" && tahakkuk.Metin("durum") == "bekliyor" && tahakkuk.Tam("kiraci_id") == kiraci,
                    "Vade ödeme gününe göre, durum \"Bekliyor\", kiracı sözleşmeden olmalı.");

                // A partial payment of 10,000 is linked through kira_tahakkuk_id.
                app.Kaydet("tahsilat", new Kayit { ["tur"] = "kira", ["kira_tahakkuk_id"] = tahakkuk.Id, ["tutar"] = 10000, ["tarih"] = bugun }, null, null, KaydetSecenek.SessizSecenek);
                tahakkuk = app.Bul("kira_tahakkuk", tahakkuk.Id);
                // 21,500 − 10,000 leaves 11,500, and the status becomes kismi.
                app.Dogrula(tahakkuk.Metin("durum") == "kismi" && Math.Abs(tahakkuk.Ondalik("kalan") - 11500m) < 0.01m, "Kısmi ödemede durum \"Kısmi\", kalan 11.500 olmalı.");

                // The id is held in a fixed local because tahakkuk is replaced after each reload.
                var tahakkukId = tahakkuk.Id;
                // 12,000 is more than the 11,500 still due, so this payment must be rejected.
                app.Dogrula(Engel(() => app.Kaydet("tahsilat", new Kayit { ["tur"] = "kira", ["kira_tahakkuk_id"] = tahakkukId, ["tutar"] = 12000, ["tarih"] = bugun })) != null,
                    "Kalan borçtan fazla tahsilat engellenmeli.");
                // Once any payment is linked, deleting the accrual must throw.
                app.Dogrula(Engel(() => app.Sil("kira_tahakkuk", tahakkukId)) != null, "Tahsilatı olan tahakkuk silinememeli.");
                // Paying exactly the remaining 11,500 must close the accrual.
                var tahsilat = app.Kaydet("tahsilat", new Kayit { ["tur"] = "kira", ["kira_tahakkuk_id"] = tahakkukId, ["tutar"] = 11500, ["tarih"] = bugun }, null, null, KaydetSecenek.SessizSecenek);
                tahakkuk = app.Bul("kira_tahakkuk", tahakkukId);
                app.Dogrula(tahakkuk.Metin("durum") == "odendi", "Tam ödemede tahakkuk \"Ödendi\" olmalı.");
                // The payer was not given in the payment. It must be filled from the accrual's
                // tenant.
                app.Dogrula(app.Bul("tahsilat", tahsilat).Tam("musteri_id") == kiraci, "Tahsilatta ödeyen kiracı olmalı.");

                // Artış %50 istense de TÜFE (34,5) üstü uygulanamaz.
                var artis = Pp.KiraArtis(app, app.Bul("kira_sozlesmesi", sozlesme));
                // 20,000 raised by the capped 34.5% gives 26,900. A warning must be returned
                // because the requested 50% was cut down.
                app.Dogrula(Math.Abs(artis.Uygulanan - 34.5m) < 0.001m && Math.Abs(artis.Yeni - 26900m) < 0.01m && artis.Uyari != null,
                    "Artış TÜFE ile sınırlanmalı: 20.000 → 26.900, bulunan: " + Tr.SayiKisa(artis.Yeni, 2));
                Pp.KiraArtisUygula(app, sozlesme);
                // The saved monthly rent must equal the computed 26,900.
                app.Dogrula(Math.Abs(app.Bul("kira_sozlesmesi", sozlesme).Ondalik("aylik_kira") - 26900m) < 0.01m, "Artış uygulanınca aylık kira 26.900 olmalı.");
            });
        }
    }
}
