/*
 * Seeds a full demo office into the application. It writes settings, staff users and consultant
 * records, 35 customers, 14 customer requests and 21 listings. It then adds authority contracts,
 * portal publications, sends and showings, offers, deals with commission shares, collections,
 * leases with three months of charges and payments, and activities, and finally runs the daily
 * maintenance once. Yukle passes Calistir to Sistemde, and Calistir saves records in dependency
 * order. Each returned id goes into a dictionary (u, D, M, T, P, islemIdler, kira), and later
 * records look it up by key or by customer index. Most dates are day offsets from one day value
 * captured at the start, made through the local helpers Gun and GunSaat, and some rows are patched
 * with raw SQL after saving to set chosen timestamps and flags.
 */
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static PortfoyPusula.Pp;

namespace PortfoyPusula;

/// <summary>PortföyPusula demo verisi — 35 kişi, 21 portföy, dolu bir aylık dönem.</summary>
public static class PpDemo
{
    /// <summary>
    /// Numbers that become text, such as phone suffixes, listing numbers and invoice suffixes, are
    /// formatted with the invariant culture so no culture-specific digit grouping or symbols get
    /// into them.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The whole seeding runs as the single delegate given to Sistemde, so whatever Sistemde sets
    /// up around its delegate covers every save and SQL statement below.
    /// </summary>
    public static void Yukle(Uygulama app) => Sistemde(() => Calistir(app));

    /// <summary>
    /// Sorumlu is a key into D, the consultant ids, so it must be one of broker, selin, burak, okan
    /// or ece. Tur is a comma-separated list of customer roles and Kaynak is the lead source. A
    /// person's position in the kisiler array becomes its key in M.
    /// </summary>
    private sealed record Kisi(string Ad, string Sorumlu, string Tur, string Kaynak);
    /// <summary>
    /// Anahtar becomes the key in P and in pIndis, so it must be unique across the list, or
    /// ToDictionary throws. Sahip is an index into M, Sorumlu a consultant key into D, Veri the
    /// field template for the listing, and GunOnce how many days ago it was registered.
    /// </summary>
    private sealed record PortfoyTanimi(string Anahtar, int Sahip, string Sorumlu, Kayit Veri, int GunOnce);
    /// <summary>
    /// Bas and Bit are day offsets from today for the contract start and end, so a negative Bit
    /// means the contract has already ended. EidsBit is used only when Eids is true. Asil adds the
    /// sentence about the wet-signed original to the special terms.
    /// </summary>
    private sealed record YetkiTanimi(string Anahtar, string Tip, int Bas, int Bit, bool Eids,
        int? EidsBit, bool Asil);
    /// <summary>
    /// Musteri is an index into M and Sorumlu a consultant key. Temas is a negative day offset for
    /// the last contact, and the follow-up date is set 14 days after it, so for Temas -22 the
    /// follow-up is 8 days ago.
    /// </summary>
    private sealed record TalepTanimi(string Anahtar, int Musteri, string Sorumlu, Kayit Veri, int Temas);

    /// <summary>
    /// The sections must stay in this order because each one reads ids stored by earlier ones.
    /// Customers need D, requests need M and D, listings need M and D, contracts and publications
    /// need P, sends and showings need T and P, deals need the accepted offer ids, collections need
    /// islemIdler, and lease payments need kira.
    /// </summary>
    private static void Calistir(Uygulama app)
    {
        // The day is captured once and shared by Gun, GunSaat, the publication expiry update and
        // the payment-date clamp. It is a string, because it is compared with
        // string.CompareOrdinal when lease payments are dated.
        var bugun = Tr.Bugun();
        // This option is passed as secenek only to the customer saves, the referral update, the
        // listing saves and the collection saves. Every other save uses the default.
        var k = KaydetSecenek.SessizSecenek;

        // Firma ve sektör bilgileri.
        app.AyarYaz("firma_adi", "Nilüfer Pusula Gayrimenkul");
        // The firm's contact details are stored as plain setting strings. The tax number and IBAN
        // below come from the Demo generators rather than fixed text.
        app.AyarYaz("firma_adres", "Fethiye Mah. Ataevler Cad. No:41/B Nilüfer / Bursa");
        app.AyarYaz("firma_telefon", "02244521877");
        app.AyarYaz("firma_eposta", "bilgi@ofis.example");
        app.AyarYaz("firma_vergi_dairesi", "Nilüfer");
        app.AyarYaz("firma_vergi_no", Demo.Vkn());
        app.AyarYaz("firma_iban", Demo.Iban());
        app.AyarYaz("sektor_yetki_belge_no", "1609999");
        // The sector certificate expires 45 days from today, so it falls inside any near-term
        // expiry window the application shows.
        app.AyarYaz("sektor_yetki_belge_bitis", Gun(45));
        // The 12-month average inflation rate is stored as text with a dot decimal separator. The
        // next two lines build the label for the period it belongs to.
        app.AyarYaz("sektor_tufe_12_ay_ort", "34.5");
        // AddDays(1 - Day) moves to the first of the current month, and AddMonths(-1) then gives
        // the first of the previous month. For example, on the 17th, AddDays(-16) reaches the 1st,
        // and stepping back one month yields the previous month's first day, whose Month and Year
        // feed the label.
        var gecenAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1);
        // The label is the Turkish month name, the four-digit year and a fixed suffix saying the
        // figure is a sample value.
        app.AyarYaz("sektor_tufe_donem", Tr.AyAdi(gecenAy.Month) + " " + gecenAy.Year.ToString(Inv) + " (örnek değer)");

        // Ofis ekibi
        var u = new Dictionary<string, long>
        {
            ["selin"] = app.KullaniciOlustur("Selin Kaya", "danisman@demo.local", "Demo1234", "danisman"),
            ["burak"] = app.KullaniciOlustur("Burak Yıldız", "danisman2@demo.local", "Demo1234", "danisman"),
            ["okan"] = app.KullaniciOlustur("Okan Tekin", "okan@demo.local", "Demo1234", "danisman"),
            ["ece"] = app.KullaniciOlustur("Ece Demir", "asistan@demo.local", "Demo1234", "asistan"),
            ["murat"] = app.KullaniciOlustur("Murat Çelik", "muhasebe@demo.local", "Demo1234", "muhasebe")
        };
        // D maps consultant keys to consultant record ids. Its keys match u except for broker,
        // which gets a consultant record but no user account and so no kullanici_id.
        var D = new Dictionary<string, long>();
        // The broker record carries a monthly revenue target and a certificate valid 820 days
        // ahead, but no TCKN, IBAN or default share rates.
        D["broker"] = app.Kaydet("danisman", new Kayit
        {
            ["ad_soyad"] = "Levent Aydın", ["unvan"] = "broker", ["telefon"] = "05324417702",
            ["eposta"] = "levent@ofis.example", ["myk_belge_no"] = "MYK-16-004512",
            ["myk_gecerlilik"] = Gun(820), ["aylik_ciro_hedefi"] = 80000, ["ise_baslama"] = "2016-03-01",
            ["durum"] = "aktif"
        });

        // This consultant's certificate expires 40 days ahead, and it is the only record here with
        // default referral (25) and selling (30) percentages.
        D["selin"] = app.Kaydet("danisman", new Kayit
        {
            ["ad_soyad"] = "Selin Kaya", ["unvan"] = "danisman", ["kullanici_id"] = u["selin"],
            ["telefon"] = "05335528190", ["eposta"] = "danisman@demo.local",
            ["tckn"] = Demo.Tckn(), ["iban"] = Demo.Iban(),
            ["myk_belge_no"] = "MYK-16-009871", ["myk_gecerlilik"] = Gun(40),
            ["varsayilan_getiren_orani"] = 25, ["varsayilan_satis_orani"] = 30,
            ["aylik_ciro_hedefi"] = 60000, ["ise_baslama"] = "2021-09-15", ["durum"] = "aktif"
        });

        // This record's certificate runs 410 days ahead, so it stays out of short-term expiry
        // warnings.
        D["burak"] = app.Kaydet("danisman", new Kayit
        {
            ["ad_soyad"] = "Burak Yıldız", ["unvan"] = "danisman", ["kullanici_id"] = u["burak"],
            ["telefon"] = "05427731406", ["eposta"] = "danisman2@demo.local",
            ["tckn"] = Demo.Tckn(), ["iban"] = Demo.Iban(),
            ["myk_belge_no"] = "MYK-16-011254", ["myk_gecerlilik"] = Gun(410),
            ["aylik_ciro_hedefi"] = 50000, ["ise_baslama"] = "2023-02-01", ["durum"] = "aktif"
        });

        // This consultant record has no e-mail, TCKN or IBAN. Near the end of the run it is marked
        // as departed, with its work handed over to D["selin"].
        D["okan"] = app.Kaydet("danisman", new Kayit
        {
            ["ad_soyad"] = "Okan Tekin", ["unvan"] = "danisman", ["kullanici_id"] = u["okan"],
            ["telefon"] = "05051184420",
            ["myk_belge_no"] = "MYK-16-012008", ["myk_gecerlilik"] = Gun(200),
            ["aylik_ciro_hedefi"] = 40000, ["ise_baslama"] = "2024-04-10", ["durum"] = "aktif"
        });

        // The assistant is saved as a consultant record with unvan asistan and without certificate
        // or revenue-target fields, so it is linked to the asistan user account.
        D["ece"] = app.Kaydet("danisman", new Kayit
        {
            ["ad_soyad"] = "Ece Demir", ["unvan"] = "asistan", ["kullanici_id"] = u["ece"],
            ["telefon"] = "05553307715", ["ise_baslama"] = "2024-09-02", ["durum"] = "aktif"
        });

        // ---- 35 kişi ----
        var kisiler = new[]
        {
            new Kisi("Hüseyin Arslan", "burak", "mal_sahibi", "tabela"),
            new Kisi("Gülay Özkan", "selin", "mal_sahibi", "referans"),
            new Kisi("Kemal Yıldırım", "selin", "mal_sahibi,kiraya_veren", "web_sitesi"),
            new Kisi("Sevim Aksoy", "burak", "mal_sahibi", "yuruyen"),
            new Kisi("Tuncay Erdem", "okan", "mal_sahibi", "sahibinden"),
            new Kisi("Nermin Şahin", "okan", "mal_sahibi", "tabela"),
            new Kisi("Ahmet Karaca", "broker", "mal_sahibi,yatirimci", "referans"),
            new Kisi("Uludağ Tekstil Yatırım A.Ş.", "burak", "mal_sahibi,kiraya_veren", "referans"),
            new Kisi("Recep Polat", "selin", "mal_sahibi", "tabela"),
            new Kisi("Derya Güneş", "selin", "mal_sahibi,kiraya_veren", "instagram"),
            new Kisi("Cengiz Kurt", "selin", "mal_sahibi", "referans"),
            new Kisi("Filiz Ateş", "selin", "mal_sahibi,kiraya_veren", "web_sitesi"),
            new Kisi("Orhan Bulut", "burak", "mal_sahibi,kiraya_veren", "yuruyen"),
            new Kisi("Mert Tekin", "burak", "kiraya_veren", "tabela"),
            new Kisi("Yasin Koç", "okan", "mal_sahibi", "sahibinden"),
            new Kisi("Halil Kara", "burak", "mal_sahibi", "tabela"),
            new Kisi("Elif Çetin", "selin", "kiraci", "sahibinden"),
            new Kisi("Serkan Doğan", "selin", "alici", "sahibinden"),
            new Kisi("Zeynep Kılıç", "burak", "alici", "instagram"),
            new Kisi("Murat Aydemir", "broker", "alici,yatirimci", "referans"),
            new Kisi("Ayşe Yalçın", "selin", "alici", "tabela"),
            new Kisi("Emre Toprak", "burak", "kiraci", "web_sitesi"),
            new Kisi("Burcu Ekinci", "okan", "alici", "hepsiemlak"),
            new Kisi("Can Uysal", "selin", "alici,yatirimci", "yuruyen"),
            new Kisi("Hakan Öztürk", "okan", "kiraci", "emlakjet"),
            new Kisi("Ozan Er", "burak", "alici", "sahibinden"),
            new Kisi("Pınar Demirtaş", "selin", "kiraci", "instagram"),
            new Kisi("Volkan Şen", "burak", "alici", "referans"),
            new Kisi("Sena Akın", "selin", "kiraci", "sahibinden"),
            new Kisi("İpek Yazıcı", "okan", "alici", "emlakjet"),
            new Kisi("Tolga Bayram", "selin", "kiraci", "web_sitesi"),
            new Kisi("Melike Uçar", "burak", "kiraci", "hepsiemlak"),
            new Kisi("Akın Gıda Ltd. Şti.", "burak", "kiraci", "yuruyen"),
            new Kisi("Nihat Er", "burak", "alici", "sahibinden"),
            new Kisi("Gizem Aslan", "okan", "alici", "instagram")
        };
        // M maps each person's position in kisiler (0 to 34) to the new customer id. Later
        // sections refer to customers only by these indices, for example M[17] as the buyer on the
        // first offer and M[28] as the Görükle tenant.
        var M = new Dictionary<int, long>();
        for (var i = 0; i < kisiler.Length; i++)
        {
            var p = kisiler[i];
            // A name containing A.Ş. or Ltd. marks a legal entity, which matches indices 7 and 32.
            // Such customers get a VKN instead of a TCKN and no e-mail address.
            var tuzelmi = p.Ad.Contains("A.Ş.") || p.Ad.Contains("Ltd.");
            // KVKK consent is 0 where i % 7 == 3, which gives indices 3, 10, 17, 24 and 31. IYS
            // consent is 0 for every multiple of 3, twelve customers from 0 to 33. A consent date
            // is written even where consent is 0. Only indices 2, 9, 11, 12 and 13 get an IBAN.
            // The phone number comes from Tel(i), whose prefix cycles with i % 10.
            M[i] = app.Kaydet("musteri", new Kayit
            {
                ["ad_soyad"] = p.Ad, ["tur"] = p.Tur, ["telefon"] = Tel(i),
                ["eposta"] = tuzelmi ? null : Demo.Eposta(p.Ad),
                ["tckn_vkn"] = tuzelmi ? Demo.Vkn() : Demo.Tckn(),
                ["adres"] = Demo.Adres("Bursa"), ["kaynak"] = p.Kaynak, ["sorumlu_danisman_id"] = D[p.Sorumlu],
                ["durum"] = "aktif", ["kvkk_onay"] = i % 7 == 3 ? 0 : 1,
                ["kvkk_onay_tarihi"] = Gun(-(int)Demo.Sayi(5, 200)),
                ["iys_onay"] = i % 3 == 0 ? 0 : 1,
                ["iban"] = new[] { 2, 9, 11, 12, 13 }.Contains(i) ? Demo.Iban() : null
            }, secenek: k);
        }
        // Ahmet Karaca'nın referansı
        app.Kaydet("musteri", new Kayit { ["referans_id"] = M[6] }, id: M[19], secenek: k);

        // ---- Müşteri talepleri (14) ----
        var T = new Dictionary<string, long>();
        // The Musteri indices run from 16 to 29 without gaps, so each of the 14 requests belongs
        // to a different customer. Only the last template sets its own durum; the others leave
        // status to the save.
        foreach (var t in new TalepTanimi[]
        {
            new("kiralik_daire", 16, "selin", new Kayit { ["aranan_islem"] = "kiralik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Nilüfer", ["mahalleler"] = "Görükle, Fethiye", ["oda_sayilari"] = "o21,o31", ["max_butce"] = 22000, ["esyali"] = "farketmez", ["aciliyet"] = "acil" }, -3),
            new("ataevler_31", 17, "selin", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Nilüfer", ["mahalleler"] = "Ataevler, Özlüce", ["oda_sayilari"] = "o31,o41", ["min_butce"] = 5000000, ["max_butce"] = 6500000, ["min_m2"] = 120, ["site_icinde"] = "evet", ["kredi_kullanacak"] = 1, ["aciliyet"] = "1_3_ay" }, -2),
            new("nilufer_21", 18, "burak", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Nilüfer", ["oda_sayilari"] = "o21", ["max_butce"] = 3800000, ["max_bina_yasi"] = 20, ["kredi_kullanacak"] = 1, ["aciliyet"] = "1_3_ay" }, -1),
            new("villa", 19, "broker", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "villa,mustakil", ["ilceler"] = "Mudanya", ["min_butce"] = 12000000, ["max_butce"] = 20000000, ["oda_sayilari"] = "o41,o51,o6", ["aciliyet"] = "3_ay_ustu" }, -4),
            new("arsa", 20, "selin", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "arsa", ["ilceler"] = "Gürsu, Kestel", ["max_butce"] = 4500000, ["min_m2"] = 400, ["aciliyet"] = "arastiriyor" }, -6),
            new("dukkan", 21, "burak", new Kayit { ["aranan_islem"] = "kiralik", ["emlak_tipleri"] = "dukkan", ["ilceler"] = "Nilüfer", ["max_butce"] = 50000, ["min_m2"] = 80, ["aciliyet"] = "acil" }, -2),
            new("osmangazi", 22, "okan", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Osmangazi, Yıldırım", ["oda_sayilari"] = "o21,o31", ["max_butce"] = 4600000, ["zemin_kat_olmasin"] = 1, ["aciliyet"] = "1_3_ay" }, -22),
            new("yatirim_11", 23, "selin", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "daire,rezidans", ["ilceler"] = "Nilüfer", ["oda_sayilari"] = "o11,o21", ["max_butce"] = 3200000, ["esyali"] = "evet", ["aciliyet"] = "arastiriyor" }, -9),
            new("ofis", 24, "okan", new Kayit { ["aranan_islem"] = "kiralik", ["emlak_tipleri"] = "ofis", ["ilceler"] = "Osmangazi, Nilüfer", ["max_butce"] = 25000, ["aciliyet"] = "1_3_ay" }, -5),
            new("ozluce_41", 25, "burak", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Nilüfer", ["oda_sayilari"] = "o41,o51", ["max_butce"] = 9000000, ["site_icinde"] = "evet", ["aciliyet"] = "acil" }, -12),
            new("kiralik_31", 26, "selin", new Kayit { ["aranan_islem"] = "kiralik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Nilüfer", ["oda_sayilari"] = "o31", ["max_butce"] = 28000, ["aciliyet"] = "1_3_ay" }, -30),
            new("satilan_ataevler", 27, "burak", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Nilüfer", ["oda_sayilari"] = "o31", ["max_butce"] = 5600000, ["aciliyet"] = "acil" }, -60),
            new("kiralanan_gorukle", 28, "selin", new Kayit { ["aranan_islem"] = "kiralik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Nilüfer", ["mahalleler"] = "Görükle", ["oda_sayilari"] = "o11", ["max_butce"] = 17000, ["aciliyet"] = "acil" }, -40),
            new("beklemede", 29, "okan", new Kayit { ["aranan_islem"] = "satilik", ["emlak_tipleri"] = "daire", ["ilceler"] = "Nilüfer", ["oda_sayilari"] = "o31", ["max_butce"] = 5500000, ["aciliyet"] = "3_ay_ustu", ["durum"] = "beklemede" }, -15)
        })
        {
            // Fields are added to the value returned by Kopya, so the template record in the array
            // is not written to directly.
            var v = t.Veri.Kopya();
            // Every request is placed in Bursa regardless of the districts listed in its template.
            v["musteri_id"] = M[t.Musteri]; v["il"] = "Bursa";
            v["sorumlu_danisman_id"] = D[t.Sorumlu];
            // The last contact is set at 11:30 on the Temas day, and the follow-up 14 days later.
            // For kiralik_31, Temas -30 gives a follow-up 16 days ago. Three requests have both
            // dates overwritten by raw SQL further down.
            v["son_temas"] = GunSaat(t.Temas, "11:30"); v["takip_tarihi"] = Gun(t.Temas + 14);
            // T keys the request ids by Anahtar. The sends, showings and the later last-contact
            // update all look requests up here, and an unknown key throws KeyNotFoundException.
            T[t.Anahtar] = app.Kaydet("talep", v);
        }

        // ---- Portföyler (21) ----
        var sokaklar = new[] { "Ihlamur Sk.", "Akasya Cad.", "Çınar Sk.", "Lale Sk.", "Zambak Sk.", "Menekşe Cad.", "Erguvan Sk.", "Defne Sk." };
        // P maps listing keys to listing ids. It is the lookup used by contracts, publications,
        // sends, showings, offers, deals, leases, activities and price revisions.
        var P = new Dictionary<string, long>();
        // The list is read once and reused both to save the listings and to build pIndis. Its
        // order fixes the counter s and so each generated address.
        var port = PortfoyListesi();
        // The counter s is incremented before use, so the first listing gets s = 1.
        var s = 0;
        foreach (var pt in port)
        {
            s++;
            var v = pt.Veri.Kopya();
            // Sahip indexes the customers saved above. Several owners hold two listings, for
            // example index 1 for both ataevler_31 and yildirim_21.
            v["il"] = "Bursa"; v["mal_sahibi_id"] = M[pt.Sahip]; v["sorumlu_danisman_id"] = D[pt.Sorumlu];
            // Listings run by the broker record D["selin"] as the consultant who brought them in.
            // Every other listing records its responsible consultant in both roles.
            v["portfoyu_getiren_id"] = D[pt.Sorumlu == "broker" ? "selin" : pt.Sorumlu];
            // The registration date is GunOnce days before today. The status keeps a value set in
            // the template (taslak, or kiralandi for the three leased listings) and otherwise
            // falls back to aktif when MetinVeyaNull gives null.
            v["kayit_tarihi"] = Gun(-pt.GunOnce); v["durum"] = v.MetinVeyaNull("durum") ?? "aktif";
            // The street is sokaklar[s % 8] and the door number is 3 + 2s. Flats and offices also
            // get a unit number 1 + s % 9. For the second listing, s = 2, this gives Ataevler Mah.
            // Çınar Sk. No:7 D:3 Nilüfer/Bursa, while the first listing, a field, gets no unit
            // number.
            v["adres"] = v.Metin("mahalle") + " Mah. " + sokaklar[s % sokaklar.Length] + " No:" + (3 + s * 2)
                + (new[] { "daire", "ofis" }.Contains(v.Metin("emlak_tipi")) ? " D:" + (1 + s % 9) : string.Empty) + " " + v.Metin("ilce") + "/Bursa";
            // The listing id is stored by key right after the save, so later listings never depend
            // on earlier ones.
            P[pt.Anahtar] = app.Kaydet("portfoy", v, secenek: k);
        }

        // ---- Yetki belgeleri ----
        var pIndis = port.ToDictionary(x => x.Anahtar);
        // There are 17 definitions, so kestel_mustakil, konak_21, kukurtlu_31 and ucevler_dukkan
        // get no authority contract. Negative Bit values (-5, -10, -60) describe contracts that
        // have already ended. EidsBit is null exactly where Eids is false.
        var yetkiler = new YetkiTanimi[]
        {
            new("tarla", "genel", -140, 40, true, 200, true),
            new("ataevler_31", "tek_yetkili", -75, 12, true, 12, true),
            new("gorukle_21", "tek_yetkili", -20, 70, true, 150, true),
            new("ozluce_41", "tek_yetkili", -45, 135, true, 180, true),
            new("ihsaniye_21", "genel", -30, 60, true, 120, false),
            new("cekirge_31", "tek_yetkili", -95, -5, true, 30, true),          // bitmiş
            new("mudanya_villa", "tek_yetkili", -60, 120, true, 10, true),      // EİDS yetkisi 10 gün içinde bitiyor
            new("besevler_dukkan", "genel", -25, 65, true, 120, true),
            new("gursu_arsa", "tek_yetkili", -50, 40, true, 9, true),           // bitiyor
            new("fethiye_31", "tek_yetkili", -12, 78, true, 160, true),
            new("yildirim_21", "genel", -8, 82, false, null, false),             // EİDS'e girilmedi
            new("ekim_11", "tek_yetkili", -5, 85, true, 175, true),
            new("altiparmak_ofis", "genel", -35, 55, false, null, true),         // kiralama
            new("satilan_ataevler", "tek_yetkili", -110, 20, true, 70, true),    // satıldı
            new("kiralanan_gorukle", "tek_yetkili", -70, 20, true, 100, true),   // kiralandı
            new("kultur_31", "tek_yetkili", -130, -10, true, 50, true),          // bitmiş
            new("yildirim_satilan", "genel", -190, -60, true, 0, true)           // eski
        };
        // Each definition produces one signed contract. Its contract type, fee rate and consultant
        // come from the matching listing definition, not from the saved listing.
        foreach (var yt in yetkiler)
        {
            // The lookup throws KeyNotFoundException if a contract names a listing key that is not
            // in PortfoyListesi.
            var p = pIndis[yt.Anahtar];
            // Only kiralik and devren_kiralik count as rentals. That choice sets the contract type
            // to kiralama and the fee rate to 50 instead of 2.
            var kiralik = new[] { "kiralik", "devren_kiralik" }.Contains(p.Veri.Metin("islem_turu"));
            // The exclusive-authority sentence and the original-copy sentence are joined, and Trim
            // removes the leading space when only Asil applies. For example, genel with Asil true
            // keeps only the second sentence, and genel with Asil false (yildirim_21) gives an
            // empty string, which is saved as null.
            var ozelSartlar = ((yt.Tip == "tek_yetkili"
                    ? "Mal sahibi süre boyunca başka işletmeye yetki vermeyecektir. Fotoğraf ve video çekimi işletme tarafından yapılır."
                    : string.Empty)
                + (yt.Asil ? " Islak imzalı asıl nüsha ofis dosyasındadır." : string.Empty)).Trim();
            // The EIDS authority date is one day after the contract start. Its end date is written
            // only when Eids is true and EidsBit has a value, so both fields are null for the two
            // contracts not entered into EIDS.
            app.Kaydet("yetki_sozlesmesi", new Kayit
            {
                ["portfoy_id"] = P[yt.Anahtar], ["sozlesme_turu"] = kiralik ? "kiralama" : "satis",
                ["yetki_tipi"] = yt.Tip, ["baslangic"] = Gun(yt.Bas), ["bitis"] = Gun(yt.Bit),
                ["hizmet_orani"] = kiralik ? 50 : 2, ["durum"] = "imzali",
                ["eids_yetkisi_verildi"] = yt.Eids ? 1 : 0, ["eids_yetki_tarihi"] = yt.Eids ? Gun(yt.Bas + 1) : null,
                ["eids_yetki_bitis"] = yt.Eids && yt.EidsBit is int eb ? Gun(eb) : null,
                ["danisman_id"] = D[pIndis[yt.Anahtar].Sorumlu],
                ["ozel_sartlar"] = ozelSartlar.Length > 0 ? ozelSartlar : null
            });
        }

        // Portföylerin yetki durumları
        foreach (var yt in yetkiler) Pp.PortfoyYetkiYenile(app, P[yt.Anahtar]);
        // İlan yayınları
        foreach (var y in new[]
        {
            ("ataevler_31", "sahibinden", -70, 5, 1840, 26), ("ataevler_31", "hepsiemlak", -70, 20, 620, 7),
            ("ataevler_31", "ofis_web_sitesi", -74, 60, 310, 3), ("gorukle_21", "sahibinden", -18, 2, 950, 31),
            ("ozluce_41", "sahibinden", -40, 20, 1220, 14), ("ozluce_41", "emlakjet", -40, 20, 340, 4),
            ("ihsaniye_21", "hepsiemlak", -28, 32, 480, 9), ("mudanya_villa", "sahibinden", -55, 5, 2640, 11),
            ("mudanya_villa", "instagram", -50, 40, 5300, 6), ("besevler_dukkan", "sahibinden", -22, 8, 760, 12),
            ("gursu_arsa", "zingat", -45, 15, 290, 3), ("fethiye_31", "sahibinden", -10, 20, 410, 9),
            ("ekim_11", "ofis_web_sitesi", -4, 56, 85, 2), ("cekirge_31", "hepsiemlak", -90, -1, 910, 6)
        })
        {
            // Each tuple holds the listing key, portal, start offset, end offset, view count and
            // call count. Instagram and office-website entries get no listing number, the others a
            // random ten-digit number. All are saved as yayinda, and only the cekirge_31 entry
            // gets manager approval.
            app.Kaydet("ilan_yayini", new Kayit
            {
                ["portfoy_id"] = P[y.Item1], ["portal"] = y.Item2,
                ["ilan_no"] = y.Item2 is "instagram" or "ofis_web_sitesi" ? null : Demo.Sayi(1100000000, 1199999999).ToString(Inv),
                ["yayin_tarihi"] = Gun(y.Item3), ["bitis_tarihi"] = Gun(y.Item4),
                ["goruntulenme"] = y.Item5, ["gelen_arama"] = y.Item6, ["durum"] = "yayinda",
                ["yonetici_onayi"] = y.Item1 == "cekirge_31" ? 1 : 0
            });
        }
        // Publications are saved as yayinda first, and this statement then marks every publication
        // whose end date is before today as expired. In this data that is only the cekirge_31
        // entry, which ended yesterday.
        app.Db.Sorgu("UPDATE `ilan_yayini` SET `durum` = 'suresi_doldu' WHERE `bitis_tarihi` < ?", bugun);

        // Gönderimler + yer gösterme kayıtları
        GonderimEkle("satilan_ataevler", ["satilan_ataevler"], "whatsapp", 62, "10:15");
        // Each send is followed by backdating the newest aktivite row, so the sends run one after
        // another with no other activity-producing save between them.
        GonderimEkle("kiralanan_gorukle", ["kiralanan_gorukle"], "whatsapp", 40, "16:40");
        // One send can cover several listings. Both matching eslesme rows for this request then
        // get the same timestamp, 14 days ago at 11:05.
        GonderimEkle("ataevler_31", ["ataevler_31", "ozluce_41"], "whatsapp", 14, "11:05");
        GonderimEkle("nilufer_21", ["ihsaniye_21"], "telefon", 9, "14:20");
        GonderimEkle("villa", ["mudanya_villa"], "whatsapp", 20, "18:10");
        GonderimEkle("kiralik_daire", ["gorukle_21"], "whatsapp", 4, "09:45");
        GonderimEkle("ozluce_41", ["ozluce_41"], "whatsapp", 13, "12:30");
        // The last send is by telephone and dates 25 days back, before the showing of the same
        // listing 20 days ago.
        GonderimEkle("osmangazi", ["cekirge_31"], "telefon", 25, "15:00");

        // Arguments are customer index, request key, consultant key, days ago, time, the viewed
        // listings and the customer-declaration flag. In every call the customer index equals the
        // Musteri of the named request, for example 27 for satilan_ataevler.
        YerGosterme(27, "satilan_ataevler", "burak", 55, "11:00", [("satilan_ataevler", "11:00", "teklif_verecek", "Mutfak yenilenmeli ama konum çok iyi.")], true);
        YerGosterme(28, "kiralanan_gorukle", "selin", 36, "17:30", [("kiralanan_gorukle", "17:30", "begendi", "Eşyalar yeni, hemen taşınabilirim.")], true);
        // A showing can cover several listings one hour apart. Each item becomes a detail row with
        // its own time, outcome and comment.
        YerGosterme(17, "ataevler_31", "selin", 10, "14:00", [("ataevler_31", "14:00", "begendi", "Site havuzu ve otopark önemli; eşimle ikinci kez gelmek istiyoruz."), ("ozluce_41", "15:00", "dusunuyor", "Bütçemizin üstünde.")], true);
        YerGosterme(18, "nilufer_21", "burak", 6, "12:00", [("ihsaniye_21", "12:00", "teklif_verecek", "Fiyatta pazarlık payı var mı?"), ("ekim_11", "13:00", "begenmedi", "Oda küçük.")], true);
        // This showing and the last one are saved with the customer-declaration flag 0. The other
        // six have it set to 1.
        YerGosterme(19, "villa", "broker", 15, "16:00", [("mudanya_villa", "16:00", "ikinci_gosterim", "Havuz bakım maliyetini sordu.")], false);
        YerGosterme(25, "ozluce_41", "burak", 9, "18:00", [("ozluce_41", "18:00", "teklif_verecek", "Kapora vermeye hazır.")], true);
        YerGosterme(22, "osmangazi", "okan", 20, "11:30", [("cekirge_31", "11:30", "begenmedi", "Bahçe katı istemiyor.")], true);
        YerGosterme(16, "kiralik_daire", "selin", 2, "10:30", [("gorukle_21", "10:30", "dusunuyor", "Ev arkadaşıyla tekrar bakacak.")], false);

        // ---- Teklifler ----
        app.Kaydet("teklif", new Kayit
        {
            ["portfoy_id"] = P["ataevler_31"], ["alici_id"] = M[17], ["teklif_tarihi"] = Gun(-5), ["teklif_tutari"] = 5600000, ["odeme_sekli"] = "kredi",
            ["kapora_onerisi"] = 150000, ["gecerlilik"] = Gun(2), ["durum"] = "karsi_teklif", ["karsi_teklif_tutari"] = 5800000,
            ["danisman_id"] = D["selin"], ["notlar"] = "Mal sahibi 5.800.000 ₺ altına inmiyor; alıcı kredi onayını bekliyor."
        });
        // This offer is valid until tomorrow and is waiting on the owner. It has no deposit
        // proposal, unlike the accepted offers below.
        app.Kaydet("teklif", new Kayit { ["portfoy_id"] = P["ihsaniye_21"], ["alici_id"] = M[18], ["teklif_tarihi"] = Gun(-2), ["teklif_tutari"] = 3450000, ["odeme_sekli"] = "kredi", ["gecerlilik"] = Gun(1), ["durum"] = "mal_sahibine_iletildi", ["danisman_id"] = D["burak"] });
        // A rejected offer whose validity ended nine days ago; its buyer, M[19], is the requester
        // of the villa request.
        app.Kaydet("teklif", new Kayit { ["portfoy_id"] = P["mudanya_villa"], ["alici_id"] = M[19], ["teklif_tarihi"] = Gun(-12), ["teklif_tutari"] = 16500000, ["odeme_sekli"] = "pesin", ["gecerlilik"] = Gun(-9), ["durum"] = "red", ["danisman_id"] = D["broker"] });
        // This offer has no payment method field. Its validity passed five days ago while its
        // status stays verildi.
        app.Kaydet("teklif", new Kayit { ["portfoy_id"] = P["cekirge_31"], ["alici_id"] = M[29], ["teklif_tarihi"] = Gun(-8), ["teklif_tutari"] = 3900000, ["gecerlilik"] = Gun(-5), ["durum"] = "verildi", ["danisman_id"] = D["okan"] });
        // The id of the accepted offer is kept so the completed satilan_ataevler deal can point to
        // it through teklif_id with the same buyer and amount.
        var kabulTeklif = app.Kaydet("teklif", new Kayit
        {
            ["portfoy_id"] = P["satilan_ataevler"], ["alici_id"] = M[27], ["teklif_tarihi"] = Gun(-50), ["teklif_tutari"] = 5400000,
            ["odeme_sekli"] = "karma", ["kapora_onerisi"] = 200000, ["gecerlilik"] = Gun(-47), ["durum"] = "kabul", ["danisman_id"] = D["burak"]
        });
        // Accepted three days ago at 8400000 in cash; the ozan deal below reuses this id, the
        // amount and the 250000 deposit.
        var ozluceKabul = app.Kaydet("teklif", new Kayit
        {
            ["portfoy_id"] = P["ozluce_41"], ["alici_id"] = M[25], ["teklif_tarihi"] = Gun(-3), ["teklif_tutari"] = 8400000,
            ["odeme_sekli"] = "pesin", ["kapora_onerisi"] = 250000, ["gecerlilik"] = Gun(4), ["durum"] = "kabul", ["danisman_id"] = D["burak"]
        });

        // ---- İşlemler ----
        var islemIdler = new Dictionary<string, long>();
        // Each share is a consultant id, or null for the office, with a role and a percentage.
        // This deal splits 50/50 and all share rows are marked paid 135 days ago. The invoice
        // numbers get a random suffix from a separate range for each deal (110–199, 200–299,
        // 300–399), so the suffixes cannot clash.
        islemIdler["yildirim"] = IslemEkle(new Kayit
        {
            ["islem_turu"] = "satis", ["portfoy_id"] = P["yildirim_satilan"], ["alici_id"] = M[34],
            ["islem_bedeli"] = 2300000, ["kapora_tutari"] = 100000, ["kapora_tarihi"] = Gun(-160), ["islem_tarihi"] = Gun(-150),
            ["alici_hizmet_orani"] = 2, ["satici_hizmet_orani"] = 2, ["durum"] = "tamamlandi",
            ["fatura_no"] = "GIB2026000000" + Demo.Sayi(110, 199).ToString(Inv)
        }, [(D["okan"], "satisi_yapan", 50), (null, "ofis", 50)], "odendi", Gun(-135));
        // This sale was made together with another office taking 50 percent. The same consultant
        // holds both the portfolio-bringer and seller roles, and shares of 20, 30 and 50 add up to
        // 100.
        islemIdler["kultur"] = IslemEkle(new Kayit
        {
            ["islem_turu"] = "satis", ["portfoy_id"] = P["kultur_31"], ["alici_id"] = M[33],
            ["islem_bedeli"] = 4100000, ["kapora_tutari"] = 150000, ["kapora_tarihi"] = Gun(-90), ["islem_tarihi"] = Gun(-80),
            ["alici_hizmet_orani"] = 2, ["satici_hizmet_orani"] = 2,
            ["ortak_ofis_adi"] = "Uludağ Emlak", ["ortak_ofis_yetki_no"] = "1600194", ["ortak_ofis_payi_yuzde"] = 50, ["durum"] = "tamamlandi",
            ["fatura_no"] = "GIB2026000000" + Demo.Sayi(200, 299).ToString(Inv)
        }, [(D["burak"], "portfoy_getiren", 20), (D["burak"], "satisi_yapan", 30), (null, "ofis", 50)], "odendi", Gun(-60));
        // This deal links to the accepted offer and repeats its buyer and price. Its share rows
        // stay bekliyor with no payout date, because odemeTarihi defaults to null.
        islemIdler["satilan"] = IslemEkle(new Kayit
        {
            ["islem_turu"] = "satis", ["portfoy_id"] = P["satilan_ataevler"], ["alici_id"] = M[27],
            ["teklif_id"] = kabulTeklif, ["islem_bedeli"] = 5400000, ["kapora_tutari"] = 200000,
            ["kapora_tarihi"] = Gun(-48), ["tapu_randevu"] = GunSaat(-40, "14:30"), ["islem_tarihi"] = Gun(-40),
            ["alici_hizmet_orani"] = 2, ["satici_hizmet_orani"] = 2, ["durum"] = "tamamlandi",
            ["fatura_no"] = "GIB2026000000" + Demo.Sayi(300, 399).ToString(Inv)
        }, [(D["selin"], "portfoy_getiren", 25), (D["burak"], "satisi_yapan", 30), (null, "ofis", 45)], "bekliyor");
        // This rental deal starts 35 days ago at the listed 16000 rent, with 50 percent fee rates
        // on both sides and no deposit fields. Its tenant and start day match the Görükle lease
        // saved later.
        islemIdler["kiralanan"] = IslemEkle(new Kayit
        {
            ["islem_turu"] = "kiralama", ["portfoy_id"] = P["kiralanan_gorukle"], ["alici_id"] = M[28],
            ["islem_bedeli"] = 16000, ["islem_tarihi"] = Gun(-35), ["alici_hizmet_orani"] = 50, ["satici_hizmet_orani"] = 50, ["durum"] = "tamamlandi"
        }, [(D["selin"], "satisi_yapan", 55), (null, "ofis", 45)], "bekliyor");
        // This deal waits for the title appointment two days ahead. Passing masak_kimlik_tespiti
        // as 0 stops IslemEkle from defaulting it to 1. The SQL that follows clears both identity
        // flags, including kimlik_fiziki_dosyada, which IslemEkle had set to 1. The only
        // office-side share here is a 5 percent team-lead row for the broker.
        islemIdler["ozan"] = IslemEkle(new Kayit
        {
            ["islem_turu"] = "satis", ["portfoy_id"] = P["ozluce_41"], ["alici_id"] = M[25],
            ["teklif_id"] = ozluceKabul, ["islem_bedeli"] = 8400000, ["kapora_tutari"] = 250000,
            ["kapora_tarihi"] = Gun(-1), ["tapu_randevu"] = GunSaat(2, "14:00"), ["islem_tarihi"] = Gun(-1),
            ["alici_hizmet_orani"] = 2, ["satici_hizmet_orani"] = 2, ["durum"] = "tapu_bekliyor",
            ["masak_kimlik_tespiti"] = 0
        }, [(D["burak"], "portfoy_getiren", 20), (D["burak"], "satisi_yapan", 30), (D["broker"], "ekip_lideri", 5)], "bekliyor");
        // Özlüce işleminde kimlik tespiti ve fiziki dosya eksik
        app.Db.Sorgu("UPDATE `islem` SET `masak_kimlik_tespiti` = 0, `kimlik_fiziki_dosyada` = 0 WHERE `id` = ?", islemIdler["ozan"]);

        // Tahsilatlar — işlemin KDV dahil hizmet bedeli üzerinden
        foreach (var t in new[] { ("yildirim", 1.0m, -150), ("kultur", 1.0m, -79), ("satilan", 0.6m, -40), ("kiralanan", 1.0m, -34) })
        {
            // The deal is read back because its fee total, VAT amount and deal number are not set
            // here and are taken from the stored record. The ! asserts that the lookup found the
            // row.
            var i = app.Bul("islem", islemIdler[t.Item1])!;
            // The amount is (fee total + VAT) times the tuple's fraction, rounded to 2 decimals.
            // All deals are paid in full except satilan, at 0.6, so 40 percent stays open; with
            // fee plus VAT of 100000, it would record 60000.00.
            app.Kaydet("tahsilat", new Kayit { ["tarih"] = Gun(t.Item3), ["tur"] = "hizmet_bedeli", ["islem_id"] = islemIdler[t.Item1],
                ["tutar"] = Pp.Yuvarla((i.Ondalik("toplam_hizmet_bedeli") + i.Ondalik("kdv_tutari")) * t.Item2, 2), ["odeme_sekli"] = "havale_eft", ["aciklama"] = i.Metin("islem_no") + " hizmet bedeli" }, secenek: k);
        }
        // This deposit held in trust equals the ozan deal's 250000 deposit and is dated yesterday,
        // the same day as its kapora_tarihi.
        app.Kaydet("tahsilat", new Kayit { ["tarih"] = Gun(-1), ["tur"] = "kapora_emanet", ["islem_id"] = islemIdler["ozan"],
            ["tutar"] = 250000, ["odeme_sekli"] = "havale_eft", ["aciklama"] = "Özlüce 4+1 kaporası (satıcıya iletilecek)" }, secenek: k);

        // ---- Kira sözleşmeleri + aylık tahakkuk + ödemeler ----
        var kira = new Dictionary<string, long>();
        // The Görükle lease reuses the rental deal's tenant, start day and rent. Its deposit is
        // two months' rent, and the office manages it for 8 percent.
        kira["gorukle"] = app.Kaydet("kira_sozlesmesi", new Kayit
        {
            ["portfoy_id"] = P["kiralanan_gorukle"], ["kiraci_id"] = M[28], ["kullanim"] = "konut",
            ["baslangic"] = Gun(-35), ["sure_ay"] = 12, ["aylik_kira"] = 16000, ["aidat"] = 750,
            ["aidat_kiracida"] = 1, ["odeme_gunu"] = 5, ["depozito"] = 32000,
            ["artis_yontemi"] = "tufe_12_ay_ort", ["ofis_yonetiyor"] = 1, ["yonetim_bedeli_yuzde"] = 8,
            ["durum"] = "aktif"
        });
        // The start is 11 months and then 5 days before today, so the 12-month term ends about a
        // month from now minus five days, which puts this lease near its renewal.
        kira["konak"] = app.Kaydet("kira_sozlesmesi", new Kayit
        {
            ["portfoy_id"] = P["konak_21"], ["kiraci_id"] = M[30], ["kullanim"] = "konut",
            ["baslangic"] = Tr.TarihEkle(Pp.AyEkle(bugun, -11), -5, "day"), ["sure_ay"] = 12, ["aylik_kira"] = 15000,
            ["aidat"] = 500, ["aidat_kiracida"] = 1, ["odeme_gunu"] = 1, ["depozito"] = 30000,
            ["artis_yontemi"] = "tufe_12_ay_ort", ["ofis_yonetiyor"] = 1, ["yonetim_bedeli_yuzde"] = 8,
            ["durum"] = "aktif"
        });
        // Going 20 days ahead and then 24 months back puts the second anniversary of this 36-month
        // lease 20 days from now. The last increase is stored as the first anniversary, start plus
        // 12 months.
        var kukurtluBas = Pp.AyEkle(Tr.TarihEkle(bugun, 20, "day"), -24);
        kira["kukurtlu"] = app.Kaydet("kira_sozlesmesi", new Kayit
        {
            ["portfoy_id"] = P["kukurtlu_31"], ["kiraci_id"] = M[31], ["kullanim"] = "konut",
            ["baslangic"] = kukurtluBas, ["sure_ay"] = 36, ["aylik_kira"] = 21000, ["aidat"] = 900,
            ["aidat_kiracida"] = 1, ["odeme_gunu"] = 10, ["depozito"] = 30000,
            ["artis_yontemi"] = "tufe_12_ay_ort", ["son_artis_tarihi"] = Pp.AyEkle(kukurtluBas, 12),
            ["ofis_yonetiyor"] = 1, ["yonetim_bedeli_yuzde"] = 10,
            ["kira_odeme_iban"] = Demo.Iban(), ["durum"] = "aktif"
        });
        // This is the only workplace lease, with a fixed 40 percent increase, no service charge
        // and ofis_yonetiyor 0. It started five months ago on a 60-month term.
        kira["ucevler"] = app.Kaydet("kira_sozlesmesi", new Kayit
        {
            ["portfoy_id"] = P["ucevler_dukkan"], ["kiraci_id"] = M[32], ["kullanim"] = "isyeri",
            ["baslangic"] = Pp.AyEkle(bugun, -5), ["sure_ay"] = 60, ["aylik_kira"] = 38000, ["aidat"] = 0,
            ["aidat_kiracida"] = 0, ["odeme_gunu"] = 5, ["depozito"] = 76000,
            ["artis_yontemi"] = "sabit_oran", ["sabit_artis_orani"] = 40,
            ["ofis_yonetiyor"] = 0, ["kira_odeme_iban"] = Demo.Iban(), ["durum"] = "aktif"
        });

        // The offsets -2, -1 and 0 are two months ago, last month and the current month, in that
        // order. For each one, charges are created first and then paid one by one, except the
        // cases excluded below.
        foreach (var ek in new[] { -2, -1, 0 })
        {
            // The period key is the first seven characters of the shifted month start. The same
            // string both creates the charges and filters them back out.
            var donem = Pp.AyEkle(Tr.AyBasi(), ek).Substring(0, 7);
            // Charges for the period must exist before the listing that follows, because payments
            // are written only for rows this query returns.
            Pp.KiraTahakkukOlustur(app, donem);
            foreach (var tk in app.Listele("kira_tahakkuk", new Kosul { ["donem"] = donem }))
            {
                // The contract id is read as an integer so it can be compared with the ids kept in
                // kira.
                var sozlesme = tk.Tam("kira_sozlesmesi_id");
                // The current month's charge is left unpaid for the Kükürtlü contract, and for
                // Üçevler just below, so both show as open this month.
                var eksik = ek == 0 && sozlesme == kira["kukurtlu"];                                     // cari ay eksik kalsın
                // Üçevler skips only the current month, so its debt is less than a month overdue and
                // differs from the Kükürtlü case.
                var birHafta = ek == 0 && sozlesme == kira["ucevler"];                                   // 1 aydan az gecikmiş
                // Kükürtlü also gets only a partial 12000 payment last month, so part of that
                // charge stays open alongside the unpaid current month.
                var tamGec = ek == -1 && sozlesme == kira["kukurtlu"];                                   // hâlâ açık, 2+ ay
                // A skipped charge gets no collection at all. Because both flags require ek == 0,
                // earlier months of these contracts are still paid.
                if (eksik || birHafta) continue;
                // The Kükürtlü charge for last month gets the fixed partial 12000. Every other
                // paid charge is settled for its full toplam.
                var tutar = tamGec ? 12000m : tk.Ondalik("toplam");
                // The due date is shifted by a random Demo.Sayi(-2, 3) number of days so payments
                // fall slightly before or after the due day.
                var vade = Tr.TarihEkle(tk["vade_tarihi"], (int)Demo.Sayi(-2, 3), "day");
                // The payment date is capped at today: if the shifted due date is later, today is
                // used, so a current-month payment with a due date three days ahead is dated
                // today. The ordinal comparison only works because these date strings sort in date
                // order.
                var tarih = string.CompareOrdinal(bugun, vade) <= 0 ? bugun : vade;
                app.Kaydet("tahsilat", new Kayit
                {
                    ["tarih"] = tarih, ["tur"] = "kira", ["kira_tahakkuk_id"] = tk.Id,
                    ["tutar"] = tutar, ["odeme_sekli"] = "havale_eft",
                    ["aciklama"] = Pp.DonemAdi(donem) + " kira + aidat"
                }, secenek: k);
            }
        }

        // ---- Aktiviteler ----
        foreach (var a in new[]
        {
            ("Gösterim: Fethiye 3+1 — Pınar Demirtaş", "randevu", GunSaat(0, "11:00"), 26, "fethiye_31", "selin", "planlandi", (string)null),
            ("Fotoğraf ve video çekimi: Kestel müstakil", "fotograf_cekimi", GunSaat(0, "15:30"), 15, "kestel_mustakil", "burak", "planlandi", "Drone çekimi için hava durumuna bakılacak."),
            ("Ekspertiz: Ataevler 3+1 (konut kredisi)", "ekspertiz", GunSaat(1, "10:00"), 17, "ataevler_31", "selin", "planlandi", null),
            ("Yetki yenileme görüşmesi: Ataevler 3+1", "sozlesme_imza", GunSaat(2, "17:00"), 1, "ataevler_31", "selin", "planlandi", "Yetki 12 gün içinde bitiyor; aylık raporla birlikte fiyat revizyonu konuşulacak."),
            ("Tapu randevusu: Özlüce 4+1", "tapu_randevusu", GunSaat(2, "14:00"), 25, "ozluce_41", "burak", "planlandi", "Web Tapu randevusu alındı; alıcı ve satıcıya hatırlatılacak."),
            ("İkinci gösterim: Mudanya villa — Murat Aydemir", "randevu", GunSaat(3, "16:00"), 19, "mudanya_villa", "broker", "planlandi", null),
            ("Gelen arama: kiralık 3+1 bilgisi", "arama", GunSaat(-1, "09:40"), 26, "fethiye_31", "selin", "tamamlandi", "Site içi ve otopark önemli; hafta içi gösterim istedi."),
            ("Mal sahibi bilgilendirme: Çekirge 3+1", "arama", GunSaat(-6, "13:15"), 5, "cekirge_31", "okan", "tamamlandi", "Bahçe katı nedeniyle talep az; fiyat revizyonu önerildi."),
            ("Kira artışı bilgilendirmesi: Kükürtlü 3+1", "arama", GunSaat(-3, "11:00"), 31, "kukurtlu_31", "burak", "tamamlandi", "Yıl dönümünde TÜFE oranında artış yapılacağı bildirildi."),
            ("Arsa için belediye imar durumu sorgusu", "diger", GunSaat(-4, "10:00"), 8, "gursu_arsa", "selin", "tamamlandi", "Emsal 1,20 teyit edildi."),
            ("Ofis ziyareti: Hakan Öztürk", "randevu", GunSaat(-2, "15:00"), 24, "altiparmak_ofis", "okan", "ertelendi", "Müşteri hafta sonuna erteledi.")
        })
        {
            // Each tuple holds the title, type, start, customer index, listing key, consultant
            // key, status and note. The note is the eighth element, so it sits in Rest.Item1. The
            // (string)null cast in the first tuple fixes that element's type for the array.
            app.Kaydet("aktivite", new Kayit
            {
                ["baslik"] = a.Item1, ["tur"] = a.Item2, ["baslangic"] = a.Item3,
                ["musteri_id"] = M[a.Item4], ["portfoy_id"] = P[a.Item5], ["danisman_id"] = D[a.Item6],
                ["durum"] = a.Item7, ["sonuc_notu"] = a.Rest.Item1
            });
        }

        // Fiyat revizyonları
        app.Kaydet("portfoy", new Kayit { ["fiyat"] = 5750000 }, id: P["ataevler_31"]);
        // Saving with only fiyat and an id changes the price of an existing listing. The two
        // revisions lower Ataevler from 5950000 to 5750000 and Çekirge from 4400000 to 4150000.
        app.Kaydet("portfoy", new Kayit { ["fiyat"] = 4150000 }, id: P["cekirge_31"]);

        // Bazı taleplerin son temas tarihlerini geriye çek
        foreach (var t in new[] { ("osmangazi", 22), ("kiralik_31", 30), ("arsa", 18) })
            app.Db.Sorgu("UPDATE `talep` SET `son_temas` = ?, `takip_tarihi` = ? WHERE `id` = ?",
                GunSaat(-t.Item2, "12:00"), Gun(-t.Item2 + 14), T[t.Item1]);

        // Ayrılan danışman (Okan → Selin'e devir)
        app.Kaydet("danisman", new Kayit { ["durum"] = "ayrildi", ["ayrilis_tarihi"] = Gun(-1),
            ["devralan_danisman_id"] = D["selin"] }, id: D["okan"]);

        // Daily maintenance runs last, after every record and raw SQL patch above, including the
        // consultant's departure, so it works on the finished dataset.
        Pp.GunlukBakim(app, true);

        // ---- Yardımcı fonksiyonlar ----
        static string Tel(int i) =>
            new[] { "0532", "0533", "0535", "0542", "0544", "0505", "0555", "0507", "0538", "0546" }[i % 10]
            + (3100000 + i * 7919).ToString(Inv).PadLeft(7, '0');

        // Returns the day n days from the captured day, negative for the past, using Tr.TarihEkle
        // with the day unit.
        string Gun(int n) => Tr.TarihEkle(bugun, n, "day");

        // The time must be given as hours and minutes, because ":00" seconds are appended. For
        // example, GunSaat(-1, "09:40") gives yesterday's date followed by 09:40:00.
        string GunSaat(int n, string saat = "10:00") => Tr.TarihEkle(bugun, n, "day") + " " + saat + ":00";

        // Records a send through Pp.GonderimKaydet and then backdates its traces to the chosen
        // moment. It updates the eslesme rows for the request and each listing, and the aktivite
        // row with the highest id.
        void GonderimEkle(string talep, string[] portfoyler, string kanal, int gunOnce, string saat)
        {
            // The listing keys are turned into ids lazily through Select. An unknown request or
            // listing key throws KeyNotFoundException.
            Pp.GonderimKaydet(app, T[talep], portfoyler.Select(x => P[x]), kanal);
            // All rows touched by one send share this timestamp, gunOnce days ago at the given
            // time.
            var zaman = GunSaat(-gunOnce, saat);
            foreach (var x in portfoyler)
                app.Db.Sorgu("UPDATE `eslesme` SET `gonderim_tarihi` = ? WHERE `talep_id` = ? AND `portfoy_id` = ?", zaman, T[talep], P[x]);
            // The newest aktivite id is read right after the send, so only the activity that is
            // newest at that moment gets the backdated start.
            var sonAktivite = app.Db.DegerTam("SELECT MAX(`id`) FROM `aktivite`");
            app.Db.Sorgu("UPDATE `aktivite` SET `baslangic` = ? WHERE `id` = ?", zaman, sonAktivite);
        }

        // Builds one detail row per viewed listing and saves them with the showing header in one
        // Kaydet call, then returns the showing id.
        long YerGosterme(int musteri, string talep, string danisman, int gunOnce, string saat,
            (string Portfoy, string Saat, string Sonuc, string Yorum)[] kalemler, bool onay)
        {
            // Each item becomes a detail row with its own listing id, time, outcome and comment.
            // ToList materialises them before the save.
            var satirlar = kalemler.Select(x => new Kayit
            {
                ["portfoy_id"] = P[x.Portfoy], ["gosterim_saati"] = x.Saat, ["sonuc"] = x.Sonuc, ["musteri_yorumu"] = x.Yorum
            }).ToList();
            // The third argument is passed as null and the detail rows as the fourth. The
            // declaration flag is stored as 1 or 0.
            return app.Kaydet("yer_gosterme", new Kayit
            {
                ["tarih"] = GunSaat(-gunOnce, saat), ["musteri_id"] = M[musteri], ["talep_id"] = T[talep],
                ["danisman_id"] = D[danisman], ["musteri_beyani_onay"] = onay ? 1 : 0
            }, null, satirlar);
        }

        // A null consultant in a share means the office's own share. odeme and odemeTarihi are
        // copied to every share row, so one call cannot mix paid and unpaid shares.
        long IslemEkle(Kayit veri, (long? Danisman, string Rol, decimal Oran)[] paylar, string odeme = "bekliyor", string? odemeTarihi = null)
        {
            // Only rows with rol ofis get the Ofis payı description; the rest leave it null.
            var satirlar = paylar.Select(x => new Kayit
            {
                ["danisman_id"] = x.Danisman, ["rol"] = x.Rol, ["oran_yuzde"] = x.Oran, ["odeme_durumu"] = odeme,
                ["odeme_tarihi"] = odemeTarihi, ["aciklama"] = x.Rol == "ofis" ? "Ofis payı" : null
            }).ToList();
            // Both identity flags default to 1 only when the caller has not set them. An explicit
            // 0, as in the ozan deal, is kept.
            if (!veri.ContainsKey("masak_kimlik_tespiti")) veri["masak_kimlik_tespiti"] = 1;
            if (!veri.ContainsKey("kimlik_fiziki_dosyada")) veri["kimlik_fiziki_dosyada"] = 1;
            // The deal and its share rows are saved in one call, and the returned id is stored in
            // islemIdler by the callers.
            return app.Kaydet("islem", veri, null, satirlar);
        }
    }

    // =======================================================================
    // Yardımcılar
    // =======================================================================

    private static List<PortfoyTanimi> PortfoyListesi() =>
    [
        new("tarla", 0, "burak", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "tarla", ["ilce"] = "İnegöl",
            ["mahalle"] = "Cerrah", ["brut_m2"] = 8500, ["fiyat"] = 2950000, ["tapu_durumu"] = "hisseli", ["imar_durumu"] = "tarla",
            ["ada"] = "412", ["parsel"] = "18", ["aciklama"] = "Asfalt yola cepheli, elektriğe yakın, sulama kuyusu bulunan düz tarla." }, 140),
        new("ataevler_31", 1, "selin", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Ataevler", ["oda_sayisi"] = "o31", ["brut_m2"] = 150, ["net_m2"] = 130, ["bulundugu_kat"] = 3,
            ["kat_sayisi"] = 5, ["bina_yasi"] = 12, ["banyo_sayisi"] = 2, ["fiyat"] = 5950000, ["site_icinde"] = 1,
            ["krediye_uygun"] = 1, ["isitma"] = "kombi", ["aidat"] = 1500, ["tapu_durumu"] = "kat_mulkiyeti",
            ["ada"] = "3315", ["parsel"] = "7", ["anahtar_ofiste"] = 1, ["anahtar_no"] = "A-12",
            ["aciklama"] = "Havuzlu site içinde, güney cepheli, ebeveyn banyolu, kapalı otoparklı." }, 75),
        new("gorukle_21", 2, "selin", new Kayit { ["islem_turu"] = "kiralik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Görükle", ["oda_sayisi"] = "o21", ["brut_m2"] = 95, ["net_m2"] = 85, ["bulundugu_kat"] = 2,
            ["kat_sayisi"] = 4, ["bina_yasi"] = 8, ["fiyat"] = 17500, ["esyali"] = 1, ["isitma"] = "kombi", ["aidat"] = 600,
            ["tapu_durumu"] = "kat_mulkiyeti", ["aciklama"] = "Uludağ Üniversitesi kampüsüne yürüme mesafesinde, eşyalı." }, 20),
        new("ozluce_41", 3, "burak", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Özlüce", ["oda_sayisi"] = "o41", ["brut_m2"] = 185, ["net_m2"] = 160, ["bulundugu_kat"] = 6,
            ["kat_sayisi"] = 12, ["bina_yasi"] = 3, ["banyo_sayisi"] = 2, ["fiyat"] = 8750000, ["site_icinde"] = 1,
            ["krediye_uygun"] = 1, ["isitma"] = "yerden", ["aidat"] = 2500, ["tapu_durumu"] = "kat_mulkiyeti",
            ["ada"] = "5102", ["parsel"] = "3", ["aciklama"] = "Sosyal tesisli sitede, Uludağ manzaralı, akıllı ev sistemli." }, 45),
        new("ihsaniye_21", 4, "okan", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "İhsaniye", ["oda_sayisi"] = "o21", ["brut_m2"] = 110, ["net_m2"] = 95, ["bulundugu_kat"] = 1,
            ["kat_sayisi"] = 5, ["bina_yasi"] = 18, ["fiyat"] = 3650000, ["krediye_uygun"] = 1, ["isitma"] = "kombi",
            ["aidat"] = 450, ["tapu_durumu"] = "kat_mulkiyeti", ["aciklama"] = "Metroya 5 dakika, yeni yapılmış mutfak ve banyo." }, 30),
        new("cekirge_31", 5, "okan", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Osmangazi",
            ["mahalle"] = "Çekirge", ["oda_sayisi"] = "o31", ["brut_m2"] = 140, ["net_m2"] = 120, ["bulundugu_kat"] = 0,
            ["kat_sayisi"] = 6, ["bina_yasi"] = 22, ["fiyat"] = 4400000, ["isitma"] = "kombi", ["tapu_durumu"] = "kat_mulkiyeti",
            ["aciklama"] = "Bahçe katı, 60 m² kullanımlı bahçe, termal otellere yakın." }, 95),
        new("mudanya_villa", 6, "broker", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "villa", ["ilce"] = "Mudanya",
            ["mahalle"] = "Güzelyalı", ["oda_sayisi"] = "o51", ["brut_m2"] = 320, ["net_m2"] = 280, ["bulundugu_kat"] = 0,
            ["kat_sayisi"] = 3, ["bina_yasi"] = 6, ["banyo_sayisi"] = 4, ["fiyat"] = 18500000, ["site_icinde"] = 1,
            ["isitma"] = "yerden", ["aidat"] = 4000, ["tapu_durumu"] = "kat_mulkiyeti", ["ada"] = "118", ["parsel"] = "44",
            ["aciklama"] = "Deniz manzaralı, özel havuzlu tripleks villa." }, 60),
        new("besevler_dukkan", 7, "burak", new Kayit { ["islem_turu"] = "kiralik", ["emlak_tipi"] = "dukkan", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Beşevler", ["brut_m2"] = 120, ["net_m2"] = 110, ["bulundugu_kat"] = 0, ["fiyat"] = 45000,
            ["tapu_durumu"] = "kat_mulkiyeti", ["aciklama"] = "Cadde üzeri, 8 m vitrin, asma katlı dükkân." }, 25),
        new("gursu_arsa", 8, "selin", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "arsa", ["ilce"] = "Gürsu",
            ["mahalle"] = "Kurtuluş", ["brut_m2"] = 650, ["fiyat"] = 3900000, ["tapu_durumu"] = "arsa_tapu", ["imar_durumu"] = "konut",
            ["kaks"] = 1.2m, ["ada"] = "901", ["parsel"] = "12", ["aciklama"] = "Konut imarlı, köşe parsel, 4 kat izinli." }, 50),
        new("fethiye_31", 9, "selin", new Kayit { ["islem_turu"] = "kiralik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Fethiye", ["oda_sayisi"] = "o31", ["brut_m2"] = 135, ["net_m2"] = 120, ["bulundugu_kat"] = 4,
            ["kat_sayisi"] = 8, ["bina_yasi"] = 10, ["fiyat"] = 26000, ["site_icinde"] = 1, ["isitma"] = "kombi", ["aidat"] = 1200,
            ["tapu_durumu"] = "kat_mulkiyeti", ["aciklama"] = "Site içinde, kapalı otopark, çocuk oyun alanı." }, 12),
        new("yildirim_21", 1, "burak", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Yıldırım",
            ["mahalle"] = "Mimar Sinan", ["oda_sayisi"] = "o21", ["brut_m2"] = 100, ["net_m2"] = 88, ["bulundugu_kat"] = 2,
            ["kat_sayisi"] = 4, ["bina_yasi"] = 25, ["fiyat"] = 2650000, ["krediye_uygun"] = 1, ["isitma"] = "kombi",
            ["tapu_durumu"] = "kat_mulkiyeti", ["aciklama"] = "Merkezi konumda, toplu taşımaya yakın." }, 8),
        new("ekim_11", 2, "selin", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "29 Ekim", ["oda_sayisi"] = "o11", ["brut_m2"] = 65, ["net_m2"] = 55, ["bulundugu_kat"] = 3,
            ["kat_sayisi"] = 6, ["bina_yasi"] = 4, ["fiyat"] = 2950000, ["site_icinde"] = 1, ["esyali"] = 1, ["krediye_uygun"] = 1,
            ["isitma"] = "kombi", ["aidat"] = 900, ["tapu_durumu"] = "kat_mulkiyeti",
            ["aciklama"] = "Kiracılı, yatırımlık 1+1; aylık kira getirisi 15.000 ₺." }, 5),
        new("altiparmak_ofis", 3, "okan", new Kayit { ["islem_turu"] = "kiralik", ["emlak_tipi"] = "ofis", ["ilce"] = "Osmangazi",
            ["mahalle"] = "Altıparmak", ["brut_m2"] = 90, ["net_m2"] = 80, ["bulundugu_kat"] = 2, ["kat_sayisi"] = 7,
            ["bina_yasi"] = 15, ["fiyat"] = 22000, ["isitma"] = "klima", ["tapu_durumu"] = "kat_mulkiyeti",
            ["aciklama"] = "İş merkezinde, 3 bölmeli, asansörlü." }, 35),
        // Satılan ve kiralanan portföyler
        new("satilan_ataevler", 10, "selin", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Ataevler", ["oda_sayisi"] = "o31", ["brut_m2"] = 145, ["net_m2"] = 125, ["bulundugu_kat"] = 2,
            ["kat_sayisi"] = 5, ["bina_yasi"] = 14, ["fiyat"] = 5700000, ["krediye_uygun"] = 1, ["isitma"] = "kombi", ["aidat"] = 800,
            ["tapu_durumu"] = "kat_mulkiyeti", ["ada"] = "3317", ["parsel"] = "2" }, 110),
        new("kiralanan_gorukle", 11, "selin", new Kayit { ["islem_turu"] = "kiralik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Görükle", ["oda_sayisi"] = "o11", ["brut_m2"] = 60, ["net_m2"] = 52, ["bulundugu_kat"] = 1, ["kat_sayisi"] = 4,
            ["bina_yasi"] = 6, ["fiyat"] = 16000, ["esyali"] = 1, ["isitma"] = "kombi", ["aidat"] = 750 }, 70),
        // Telefon görüşmesinden gelen, henüz bakılmamış portföy (durum: taslak)
        new("kestel_mustakil", 15, "burak", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "mustakil", ["ilce"] = "Kestel",
            ["mahalle"] = "Barakfakı", ["oda_sayisi"] = "o31", ["brut_m2"] = 160, ["bina_yasi"] = 20, ["fiyat"] = 4200000,
            ["isitma"] = "soba", ["tapu_durumu"] = "mustakil_tapu", ["durum"] = "taslak",
            ["aciklama"] = "500 m² bahçe içinde müstakil ev (telefonla gelen ilk bilgi)." }, 1),
        // Devam eden kira sözleşmeleri
        new("konak_21", 11, "selin", new Kayit { ["islem_turu"] = "kiralik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Konak", ["oda_sayisi"] = "o21", ["brut_m2"] = 100, ["net_m2"] = 90, ["bulundugu_kat"] = 3, ["kat_sayisi"] = 5,
            ["bina_yasi"] = 9, ["fiyat"] = 15000, ["isitma"] = "kombi", ["aidat"] = 500, ["durum"] = "kiralandi" }, 340),
        new("kukurtlu_31", 12, "burak", new Kayit { ["islem_turu"] = "kiralik", ["emlak_tipi"] = "daire", ["ilce"] = "Osmangazi",
            ["mahalle"] = "Kükürtlü", ["oda_sayisi"] = "o31", ["brut_m2"] = 130, ["net_m2"] = 115, ["bulundugu_kat"] = 4, ["kat_sayisi"] = 6,
            ["bina_yasi"] = 16, ["fiyat"] = 21000, ["isitma"] = "merkezi", ["aidat"] = 900, ["durum"] = "kiralandi" }, 700),
        new("ucevler_dukkan", 13, "burak", new Kayit { ["islem_turu"] = "kiralik", ["emlak_tipi"] = "dukkan", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Üçevler", ["brut_m2"] = 75, ["net_m2"] = 70, ["bulundugu_kat"] = 0, ["fiyat"] = 38000, ["durum"] = "kiralandi" }, 150),
        // Ortak ofisle satışı yapılmış konut
        new("kultur_31", 12, "burak", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Nilüfer",
            ["mahalle"] = "Kültür", ["oda_sayisi"] = "o31", ["brut_m2"] = 130, ["net_m2"] = 112, ["bulundugu_kat"] = 3, ["kat_sayisi"] = 6,
            ["bina_yasi"] = 11, ["fiyat"] = 4250000, ["krediye_uygun"] = 1, ["isitma"] = "kombi" }, 130),
        // Eski bir satış
        new("yildirim_satilan", 14, "okan", new Kayit { ["islem_turu"] = "satilik", ["emlak_tipi"] = "daire", ["ilce"] = "Yıldırım",
            ["mahalle"] = "Değirmenönü", ["oda_sayisi"] = "o21", ["brut_m2"] = 95, ["net_m2"] = 85, ["bulundugu_kat"] = 2, ["kat_sayisi"] = 4,
            ["bina_yasi"] = 19, ["fiyat"] = 2400000, ["isitma"] = "kombi" }, 190)
    ];
}
