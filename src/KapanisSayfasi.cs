/*
 * Builds the closing screen for a sale or rental and, when opened for an existing closing record,
 * a short follow-up card instead. Ciz first fills a draft record from a portfolio, an offer or
 * neither. On a re-entry it rebuilds the draft from the posted `f_` and `p_` page parameters. It
 * then runs the formula engine and draws an editable left card and a read-only right card with the
 * legal cap, totals, document checks and the share table. Every button goes through Gonder, which
 * writes the control values back into the page parameters and either refreshes the page or saves
 * the record with its share rows.
 */
using CY.Arayuz;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>
/// Kapanış ekranı: devirden gelen alanlar, otomatik hizmet bedeli +
/// KDV hesabı, paylaşım dökümü, hesap/kontrol paneli.
/// </summary>
public static class KapanisSayfasi
{
    /// <summary>
    /// Ids and dates written into page parameters are formatted with the invariant culture, so a
    /// round trip through Gonder and Ciz does not depend on the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Editable fields of the islem entity. Each one travels between Gonder and Ciz as a page
    /// parameter named "f_" plus the field name, and this list is also what gets saved.
    /// </summary>
    private static readonly string[] Alanlar =
    {
        "islem_turu", "durum", "islem_tarihi", "portfoy_id", "satici_id", "alici_id", "teklif_id",
        "islem_bedeli", "kapora_tutari", "kapora_tarihi", "tapu_randevu",
        "alici_hizmet_orani", "satici_hizmet_orani", "alici_hizmet_bedeli", "satici_hizmet_bedeli",
        "toplam_hizmet_bedeli", "kdv_orani", "kdv_tutari",
        "ortak_ofis_adi", "ortak_ofis_yetki_no", "ortak_ofis_payi_yuzde", "ortak_ofis_tutari",
        "ofis_net_hizmet", "masak_kimlik_tespiti", "kimlik_fiziki_dosyada", "notlar"
    };

    /// <summary>
    /// Share inputs (agent id and percentage per role). They travel as "p_" plus the key and are
    /// kept apart from the record fields because they become child share rows, not columns.
    /// </summary>
    private static readonly string[] PayAlanlari = { "getiren", "getiren_oran", "satan", "satan_oran", "lider", "lider_oran" };

    /// <summary>
    /// Rebuilt from scratch on every refresh: all state between runs lives in b.Parametreler, and
    /// the local functions below close over the controls and values of this run.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // v names the source of the page (islem, teklif, portfoy or empty) and id is its record
        // id, with 0 meaning none.
        var v = Pp.Metin(b.Al("v"));
        long id = b.Id ?? 0;
        // An existing closing record gets its own card, and no form is built.
        if (v == "islem" && id != 0) return IslemdenGelen(app, b, id);

        var varlik = app.Varlik("islem");
        // Starting draft when nothing is posted: today's date, status kaporali and the VAT rate
        // from the sector setting.
        var veri = new Kayit { ["islem_tarihi"] = Tr.Bugun(), ["durum"] = "kaporali", ["kdv_orani"] = app.SektorAyar("kdv_orani", 20) };
        // Every share key starts present with a null value, so the later lookups by key do not
        // miss.
        var pay = PayAlanlari.ToDictionary(a => a, _ => (string?)null, StringComparer.Ordinal);
        Kayit? kaynakTeklif = null, kaynakPortfoy = null;
        if (v == "teklif" && id != 0) kaynakTeklif = app.Bul("teklif", id);
        // The portfolio comes from the offer when there is one, otherwise from id when v is
        // portfoy, otherwise from the "portfoy" query parameter. A result of 0 means no portfolio.
        long portfoyId = kaynakTeklif != null ? kaynakTeklif.Tam("portfoy_id")
            : (v == "portfoy" ? id : Pp.SayiParametre(b.Al("portfoy")));
        if (portfoyId != 0) kaynakPortfoy = app.Bul("portfoy", portfoyId);
        if (kaynakPortfoy != null)
        {
            veri["portfoy_id"] = kaynakPortfoy.Id;
            veri["satici_id"] = kaynakPortfoy["mal_sahibi_id"];
            // Portfolio types kiralik and devren_kiralik become a kiralama closing, and any other
            // value, including empty, becomes satis.
            veri["islem_turu"] = kaynakPortfoy.Metin("islem_turu") is "kiralik" or "devren_kiralik" ? "kiralama" : "satis";
            veri["islem_bedeli"] = kaynakPortfoy["fiyat"];
            pay["getiren"] = Cevir.MetinVeyaNull(kaynakPortfoy["portfoyu_getiren_id"]);
            pay["satan"] = Cevir.MetinVeyaNull(kaynakPortfoy["sorumlu_danisman_id"]);
        }
        if (kaynakTeklif != null)
        {
            veri["teklif_id"] = kaynakTeklif.Id;
            veri["alici_id"] = kaynakTeklif["alici_id"];
            // A counter-offer amount wins only when the offer's status is karsi_teklif and that
            // amount is above zero. For example, an offer of 1,900,000 with a counter of 1,950,000
            // in that status prices the draft at 1,950,000. Otherwise the original offer amount is
            // used.
            veri["islem_bedeli"] = kaynakTeklif.Metin("durum") == "karsi_teklif" && kaynakTeklif.Ondalik("karsi_teklif_tutari") > 0
                ? kaynakTeklif["karsi_teklif_tutari"] : kaynakTeklif["teklif_tutari"];
            // A proposed deposit above zero is copied together with today's date as the deposit
            // date.
            if (kaynakTeklif.Ondalik("kapora_onerisi") > 0) { veri["kapora_tutari"] = kaynakTeklif["kapora_onerisi"]; veri["kapora_tarihi"] = Tr.Bugun(); }
            // The offer's agent replaces the portfolio's responsible agent as the one who made the
            // sale.
            if (Pp.Dolu(kaynakTeklif["danisman_id"])) pay["satan"] = kaynakTeklif.Metin("danisman_id");
        }
        if (Pp.Dolu(veri["alici_id"]))
        {
            // Picks one demand record of the buyer that has an agent: an active one first, then
            // the newest by id.
            var alicinin = app.Db.DegerTam(
                "SELECT `sorumlu_danisman_id` FROM `talep` WHERE `musteri_id` = ? AND `sorumlu_danisman_id` IS NOT NULL ORDER BY (`durum` = 'aktif') DESC, `id` DESC LIMIT 1",
                veri.Tam("alici_id"));
            // The buyer's agent only replaces the seller-agent when no offer is the source, so an
            // offer's agent is never overwritten here.
            if (alicinin > 0 && kaynakTeklif == null) pay["satan"] = alicinin.ToString(Inv);
        }
        // Default buyer and seller rates depend on the transaction type, with satis assumed when
        // the type is missing.
        var (aliciOrani, saticiOrani) = Pp.VarsayilanOranlar(app, veri.MetinVeyaNull("islem_turu") ?? "satis");
        veri["alici_hizmet_orani"] = aliciOrani; veri["satici_hizmet_orani"] = saticiOrani;
        // gonderildi=1 marks a re-entry from Gonder. Everything derived from the source records
        // above is thrown away and rebuilt only from the posted parameters.
        bool gonderildi = b.Al("gonderildi") == "1";
        if (gonderildi)
        {
            veri = new Kayit();
            foreach (var alan in Alanlar)
                if (b.Parametreler.TryGetValue("f_" + alan, out var d)) veri[alan] = d;
                else if (varlik.Alanlar[alan].Tip == "evethayir") veri[alan] = 0;
            foreach (var alan in PayAlanlari)
                pay[alan] = b.Parametreler.TryGetValue("p_" + alan, out var d) ? d?.Trim() : null;
        }
        var hesap = new Kayit();
        // Converts each raw value through its field definition. Fields that were never set become
        // null rather than being left out.
        foreach (var a in Alanlar) hesap[a] = veri.ContainsKey(a) ? Alan.GirdidenAl(varlik.Alanlar[a], veri[a]) : null;
        // Fallbacks are applied after conversion, so the formula engine always sees a type and
        // both rates.
        if (Cevir.NullVeyaBos(hesap["islem_turu"])) hesap["islem_turu"] = "satis";
        if (hesap["alici_hizmet_orani"] == null) hesap["alici_hizmet_orani"] = Pp.VarsayilanOranlar(app, hesap.Metin("islem_turu")).Item1;
        if (hesap["satici_hizmet_orani"] == null) hesap["satici_hizmet_orani"] = Pp.VarsayilanOranlar(app, hesap.Metin("islem_turu")).Item2;
        // Fills the formula fields of the draft in place. The totals, cap check and share amounts
        // below read those computed values from hesap.
        app.Motor.FormulHesapla(varlik, hesap);

        // ----- paylaşım dökümü ve doğrulama -----
        var paylar = new List<Kayit>();
        string? paylasimHatasi = null;
        try
        {
            // The template gets the chosen agent ids and the leader's rate, with 0 when that rate
            // is blank. Typed rates for the bringer and the seller then override the template's,
            // and any office row from the template is dropped so the office share can be
            // recomputed as the remainder.
            foreach (var p in Pp.PaylasimSablonu(app, IdAl(pay["getiren"]), IdAl(pay["satan"]), IdAl(pay["lider"]), OranAl(pay["lider_oran"]) ?? 0m))
            {
                if (p.Metin("rol") == "portfoy_getiren" && OranAl(pay["getiren_oran"]) is { } go) p["oran_yuzde"] = go;
                if (p.Metin("rol") == "satisi_yapan" && OranAl(pay["satan_oran"]) is { } so) p["oran_yuzde"] = so;
                if (p.Metin("rol") != "ofis") paylar.Add(p);
            }
            var payToplam = paylar.Sum(k => k.Ondalik("oran_yuzde"));
            // The small tolerance lets rounded rates that add up to 100 pass.
            if (payToplam > 100.001m) throw new Hata("Danışman payları toplamı %100'ü aşıyor.");
            // The office takes what the agents leave. For example, 20% plus 30% gives an office
            // row of 50%. A failure shows as a red warning on the right instead of stopping the
            // page.
            paylar.Add(new Kayit { ["danisman_id"] = null, ["rol"] = "ofis", ["oran_yuzde"] = Pp.Yuvarla(100m - payToplam, 2), ["aciklama"] = "Ofis payı" });
            foreach (var p in paylar) p["odeme_durumu"] = "bekliyor";
        }
        catch (Hata e) { paylasimHatasi = e.Message; }

        // Set by a failed save in Gonder and shown at the top of the left card on the next run.
        var hata = Pp.Metin(b.Al("hata"));
        var kontroller = new Dictionary<string, AlanKontrolu>(StringComparer.Ordinal);
        // Creates the input for one field and records it in kontroller, which is the only place
        // Gonder reads field values from.
        AlanKontrolu Kontrol(string alan)
        {
            var tanim = varlik.Alanlar[alan];
            // Shows the converted value. When conversion gave null, it falls back to the raw input
            // so the user still sees what was typed.
            var k = Ui.AlanGirdisi(app, tanim, hesap[alan] ?? (veri.ContainsKey(alan) ? veri[alan] : null));
            kontroller[alan] = k; return k;
        }
        System.Windows.UIElement Bolum(string baslik, params string[] liste)
        {
            var alanlar = new List<(System.Windows.UIElement, AlanGenisligi)>();
            foreach (var alan in liste)
            {
                var tanim = varlik.Alanlar[alan];
                var k = Kontrol(alan);
                alanlar.Add((k.Girdi, AlanGirdisi.Genislik(tanim)));
            }
            return Ui.Bolum(baslik, Ui.Form(alanlar.ToArray()));
        }
        // Agents whose status is ayrildi are excluded. The same list feeds all three agent pickers
        // and the name lookup for the share table.
        var ekipSecim = app.Listele("danisman", new Kosul { ["durum !="] = "ayrildi" }, "ad_soyad ASC")
            .Select(d => new SecimOgesi(d.Id.ToString(Inv), d.Metin("ad_soyad"))).ToList();
        SecimAlani getiren = Ui.Secim("Portföyü getiren", ekipSecim, pay["getiren"], "Seçiniz…");
        MetinAlani getirenOran = Ui.Metin("Pay (%)", pay["getiren_oran"], "şablon: %" + Tr.SayiKisa(app.SektorAyar("getiren_payi", 20)));
        SecimAlani satan = Ui.Secim("Satışı / kiralamayı yapan", ekipSecim, pay["satan"], "Seçiniz…");
        MetinAlani satanOran = Ui.Metin("Pay (%)", pay["satan_oran"], "şablon: %" + Tr.SayiKisa(app.SektorAyar("satan_payi", 30)));
        SecimAlani lider = Ui.Secim("Ekip lideri (varsa)", ekipSecim, pay["lider"], "Seçiniz…");
        MetinAlani liderOran = Ui.Metin("Pay (%)", pay["lider_oran"]);

        var sol = Ui.Dikey(16);
        if (hata.Length > 0) sol.Children.Add(Ui.Uyari(hata, "hata"));
        sol.Children.Add(Bolum("Taraflar ve bedel", "islem_turu", "durum", "islem_tarihi", "portfoy_id", "satici_id", "alici_id", "islem_bedeli", "kapora_tutari", "kapora_tarihi", "tapu_randevu"));
        sol.Children.Add(Bolum("Hizmet bedeli (yasal tavan: satışta %" + Tr.SayiKisa(app.SektorAyar("satis_tavani", 4)) + ", kirada " + Tr.SayiKisa(app.SektorAyar("kira_tavani_ay", 1)) + " aylık kira — KDV hariç)",
            "alici_hizmet_orani", "satici_hizmet_orani", "alici_hizmet_bedeli", "satici_hizmet_bedeli", "toplam_hizmet_bedeli", "kdv_orani", "kdv_tutari"));
        sol.Children.Add(Bolum("Ortak (paslaşan) ofis", "ortak_ofis_adi", "ortak_ofis_yetki_no", "ortak_ofis_payi_yuzde", "ortak_ofis_tutari", "ofis_net_hizmet"));
        sol.Children.Add(Ui.Bolum("Danışman paylaşımı (ofis net hizmet bedelinden)", Ui.Dikey(6,
            Ui.Form(
                (getiren, (AlanGenisligi)8), (getirenOran, AlanGenisligi.UcteBir),
                (satan, (AlanGenisligi)8), (satanOran, AlanGenisligi.UcteBir),
                (lider, (AlanGenisligi)8), (liderOran, AlanGenisligi.UcteBir)),
            Ui.Ipucu("Kalan oran otomatik ofis payı olur. Danışman kartındaki varsayılan oranlar şablonun önüne geçer."))));
        sol.Children.Add(Bolum("MASAK ve not", "masak_kimlik_tespiti", "kimlik_fiziki_dosyada", "notlar"));
        // Both buttons post through Gonder, and only the second one saves. The save button is left
        // out (null) when the user lacks write permission on islem.
        sol.Children.Add(PpArayuz.Dugmeler(
            Ui.Buton("Hesapla ve kontrol et", "ikincil", "hesap", () => Gonder(false)),
            app.Kimlik.Izin("islem", "yaz") ? Ui.Buton("Kapanışı kaydet", "ana", "onay", () => Gonder(true)) : null));

        // ----- hesap ve kontrol -----
        decimal tavan = Pp.Tavan(app, hesap); string? tavanHatasi = Pp.TavanHatasi(app, hesap);
        // The remaining buyer payment is the price minus the deposit. For example, 2,000,000 with
        // a 100,000 deposit shows 1,900,000.
        var degerler = new List<(string, object)>
        {
            ("Yasal tavan (KDV hariç)", Ui.Yatay(6, Ui.Yazi(Tr.ParaBicim(tavan, "₺"), false, 13), tavanHatasi != null ? Ui.Rozet("Aşıldı", "kirmizi") : Ui.Rozet("Uygun", "yesil"))),
            ("Toplam hizmet bedeli", Ui.ZenginYazi((Tr.ParaBicim(hesap["toplam_hizmet_bedeli"] ?? 0, "₺"), true), " + KDV " + Tr.ParaBicim(hesap["kdv_tutari"] ?? 0, "₺"))),
            ("Fatura toplamı", Tr.ParaBicim(hesap.Ondalik("toplam_hizmet_bedeli") + hesap.Ondalik("kdv_tutari"), "₺")),
            ("Ortak ofis / ofis net", Ui.ZenginYazi(Tr.ParaBicim(hesap["ortak_ofis_tutari"] ?? 0, "₺") + " / ", (Tr.ParaBicim(hesap["ofis_net_hizmet"] ?? 0, "₺"), true))),
            ("Alıcının kalan ödemesi", Tr.ParaBicim(hesap.Ondalik("islem_bedeli") - hesap.Ondalik("kapora_tutari"), "₺")),
        };
        System.Windows.UIElement? kanitDugmesi = null;
        // The document and evidence checks need both a portfolio and a buyer, because each lookup
        // is keyed by the two ids.
        if (Pp.Dolu(hesap["portfoy_id"]) && Pp.Dolu(hesap["alici_id"]))
        {
            long pId = hesap.Tam("portfoy_id"), aId = hesap.Tam("alici_id");
            var gosterme = Pp.IlkGosterme(app, aId, pId);
            // The authority contract is checked against the closing date when one is filled,
            // otherwise with null, and only with the three listed contract statuses.
            var yetki = Pp.GecerliYetki(app, pId, Pp.Dolu(hesap["islem_tarihi"]) ? Cevir.Metin(hesap["islem_tarihi"]) : null, "imzali", "sonuclandi", "suresi_doldu");
            degerler.Add(("Gösterme belgesi", gosterme != null ? Ui.Rozet(gosterme.Metin("belge_no") + " · " + Tr.TarihBicim(gosterme["tarih"]), "yesil") : Ui.Rozet("Alıcıya ait gösterme belgesi yok", "kirmizi")));
            degerler.Add(("Yetki sözleşmesi", yetki != null ? Ui.Rozet(yetki.Metin("sozlesme_no") + " · " + Tr.TarihBicim(yetki["bitis"]) + "'e kadar", "yesil") : Ui.Rozet("İşlem tarihinde geçerli yetki yok", "kirmizi")));
            var delil = Pp.DelilOlaylari(app, pId, aId);
            // Any verdict other than guclu or orta, including an empty one, is shown as Zayıf in
            // red.
            var (kararAdi, rozetRenk) = delil.Karar switch { "guclu" => ("Güçlü", "yesil"), "orta" => ("Orta", "sari"), _ => ("Zayıf", "kirmizi") };
            degerler.Add(("Komisyon kalkanı", Ui.Dikey(3, Ui.Rozet(kararAdi, rozetRenk), Ui.Yazi(delil.Ozet, true, 11.5, false, true))));
            kanitDugmesi = Ui.Buton("Delil dosyasını aç", "hayalet", "kalkan", () => Gezgin.Sayfa("delil", new { portfoy = pId, musteri = aId }));
        }
        degerler.Add(("MASAK", Pp.Dolu(hesap["masak_kimlik_tespiti"]) ? Ui.Rozet("Kimlik tespiti yapıldı", "yesil") : Ui.Rozet("Tamamlanmadan önce kimlik tespiti zorunlu", "sari")));

        // Maps agent id to name for the share table. Agents not in the list, such as those with
        // status "ayrildi", are looked up one by one in PaySatiri.
        var adlar = ekipSecim.ToDictionary(x => Cevir.Tam(x.Deger), x => x.Etiket);
        // Each share row's amount is its percentage of the office net service fee after the
        // formula run.
        var satirlar = paylar.Select(PaySatiri).ToList();
        var sag = Ui.Dikey(12);
        if (tavanHatasi != null) sag.Children.Add(Ui.Uyari(tavanHatasi, "hata"));
        if (paylasimHatasi != null) sag.Children.Add(Ui.Uyari(paylasimHatasi, "hata"));
        sag.Children.Add(Ui.TanimListesi(degerler.Select(x => new KeyValuePair<string, object>(x.Item1, x.Item2)), 1));
        sag.Children.Add(Ui.Bolum("Paylaşım", Ui.Tablo(new TabloSutunu[] { "Kişi", "Rol", new("Oran", true, "Auto"), new("Tutar", true, "Auto") }, satirlar, null, null, "Kayıt bulunamadı.")));
        if (kanitDugmesi != null) sag.Children.Add(PpArayuz.Dugmeler(kanitDugmesi));

        var dis = Ui.Dikey(16);
        if (kaynakTeklif != null)
            dis.Children.Add(Ui.Uyari("Teklif " + kaynakTeklif.Metin("teklif_no") + " (" + Tr.ParaBicim(kaynakTeklif["teklif_tutari"], "₺") + ", " + app.Goster("teklif", "durum", kaynakTeklif["durum"]) + ") üzerinden hazırlanıyor.", "bilgi"));
        else if (kaynakPortfoy == null && !gonderildi)
            dis.Children.Add(Ui.Uyari("Portföy ve alıcıyı seçip \"Hesapla ve kontrol et\" ile hizmet bedelini ve delil durumunu görün. Kabul edilen tekliften açmak için teklif detayındaki \"Kapanışa dönüştür\" düğmesini kullanın.", "bilgi"));
        var solKart = Ui.Kart(sol, "Kapanış bilgileri");
        var sagKart = Ui.Kart(sag, "Hesap ve kontrol");
        solKart.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        sagKart.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        var satir = new System.Windows.Controls.Grid();
        // The left column stretches but never goes below 420 pixels. The right card sits in a
        // fixed 390-pixel column after a 16-pixel gap.
        satir.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinWidth = 420 });
        satir.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(16) });
        satir.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(390) });
        satir.Children.Add(solKart); System.Windows.Controls.Grid.SetColumn(sagKart, 2); satir.Children.Add(sagKart);
        dis.Children.Add(satir);
        return dis;

        // Writes the form back into page parameters and then either refreshes or saves. Clearing
        // first removes stale keys, and restoring v and id keeps the page in the same mode on the
        // next run.
        void Gonder(bool kaydet)
        {
            b.Parametreler.Clear();
            if (v.Length > 0) b.Parametreler["v"] = v;
            if (id != 0) b.Parametreler["id"] = id.ToString(Inv);
            // This flag makes the next Ciz run read from f_ and p_ parameters instead of the
            // source records.
            b.Parametreler["gonderildi"] = "1";
            var gonderilen = new Kayit();
            foreach (var (alan, kontrol) in kontroller)
            {
                // Formula fields are not posted because FormulHesapla recomputes them on every
                // run.
                if (!string.IsNullOrEmpty(kontrol.Alan.Formul)) continue;
                object? d = kontrol.Alan.Tip == "evethayir" ? (Cevir.Bool(kontrol.Deger) ? 1 : 0) : Alan.GirdidenAl(kontrol.Alan, kontrol.Deger);
                // Date-only fields are posted as yyyy-MM-dd and other dates with the time. Null
                // values are not posted at all.
                if (d != null) { gonderilen[alan] = d; b.Parametreler["f_" + alan] = d is DateTime x ? x.ToString(kontrol.Alan.Tip == "tarih" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv) : Cevir.Metin(d); }
            }
            // teklif_id has no input on the form, so it is carried over from the draft here.
            // Without this the link to the offer would be lost after the first refresh.
            if (veri.ContainsKey("teklif_id") && !gonderilen.ContainsKey("teklif_id") && Pp.Dolu(veri["teklif_id"])) b.Parametreler["f_teklif_id"] = veri.Metin("teklif_id");
            // Blank agent or rate inputs are left out, which the next run reads as null.
            foreach (var (anahtar, deger) in new Dictionary<string, string?> { ["getiren"] = getiren.SeciliDeger, ["getiren_oran"] = getirenOran.Deger, ["satan"] = satan.SeciliDeger, ["satan_oran"] = satanOran.Deger, ["lider"] = lider.SeciliDeger, ["lider_oran"] = liderOran.Deger })
                if (!string.IsNullOrWhiteSpace(deger)) b.Parametreler["p_" + anahtar] = deger!.Trim();
            if (kaydet)
            {
                // Permission is checked again at save time, not only when the button is drawn.
                if (!app.Kimlik.Izin("islem", "yaz")) { app.Bildir("hata", "Bu işlem için yetkiniz yok. Yöneticinizle görüşün."); return; }
                var kaydedilecek = new Kayit();
                // The saved record is built from the parameters just posted, the same way Ciz
                // rebuilds veri on a re-entry.
                foreach (var alan in Alanlar)
                    if (b.Parametreler.TryGetValue("f_" + alan, out var d)) kaydedilecek[alan] = d;
                    else if (varlik.Alanlar[alan].Tip == "evethayir") kaydedilecek[alan] = 0;
                var gelenPay = PayAlanlari.ToDictionary(a => a, a => b.Parametreler.TryGetValue("p_" + a, out var d) ? d : null, StringComparer.Ordinal);
                long yeni = 0; string? hataMetni = null;
                try
                {
                    var kayitPaylari = new List<Kayit>();
                    // Share rows for saving are rebuilt from the posted p_ values with the same
                    // override and office-remainder rules as the preview.
                    foreach (var p in Pp.PaylasimSablonu(app, IdAl(gelenPay["getiren"]), IdAl(gelenPay["satan"]), IdAl(gelenPay["lider"]), OranAl(gelenPay["lider_oran"]) ?? 0m))
                    {
                        if (p.Metin("rol") == "portfoy_getiren" && OranAl(gelenPay["getiren_oran"]) is { } go) p["oran_yuzde"] = go;
                        if (p.Metin("rol") == "satisi_yapan" && OranAl(gelenPay["satan_oran"]) is { } so) p["oran_yuzde"] = so;
                        if (p.Metin("rol") != "ofis") kayitPaylari.Add(p);
                    }
                    var payToplam = kayitPaylari.Sum(k => k.Ondalik("oran_yuzde"));
                    if (payToplam > 100.001m) throw new Hata("Danışman payları toplamı %100'ü aşıyor.");
                    kayitPaylari.Add(new Kayit { ["danisman_id"] = null, ["rol"] = "ofis", ["oran_yuzde"] = Pp.Yuvarla(100m - payToplam, 2), ["aciklama"] = "Ofis payı" });
                    foreach (var p in kayitPaylari) p["odeme_durumu"] = "bekliyor";
                    // Saves the closing together with its share rows and returns the new record
                    // id.
                    yeni = app.Kaydet("islem", kaydedilecek, null, kayitPaylari);
                }
                catch (DogrulamaHatasi e) { hataMetni = "Kayıt yapılamadı: " + string.Join(" ", e.Hatalar.Values.Take(4)); }
                catch (Hata e) { hataMetni = e.Message; }
                // On success the page opens the new record and returns without a refresh. On
                // failure the message is also stored under "hata" so the refreshed page shows it.
                if (hataMetni == null)
                {
                    app.Bildir("basari", "Kapanış kaydedildi. Komisyon paylaşımı ve delil bağlantıları oluşturuldu.");
                    KayitIslemleri.Duyur("islem");
                    Gezgin.Ac("islem", yeni);
                    return;
                }
                else { app.Bildir("hata", hataMetni); b.Parametreler["hata"] = hataMetni; }
            }
            // Reached after a plain calculation or a failed save.
            b.Yenile();
        }
        // Builds one share table row. The name comes from the active-agent list first, falls back
        // to a single lookup, and a row without an agent is labelled Ofis. The amount is net fee
        // times the rate divided by 100, rounded to 2 places: 40,000 at 20% gives 8,000.
        object?[] PaySatiri(Kayit k) => new object?[]
        {
            Pp.Dolu(k["danisman_id"]) ? (adlar.TryGetValue(k.Tam("danisman_id"), out var ad) ? ad : Pp.DanismanAdi(app, k["danisman_id"])) : "Ofis",
            app.Goster("komisyon_paylasim", "rol", k["rol"]), "%" + Tr.SayiKisa(k["oran_yuzde"], 2),
            PpArayuz.Kalin(Tr.ParaBicim(Pp.Yuvarla(hesap.Ondalik("ofis_net_hizmet") * k.Ondalik("oran_yuzde") / 100m, 2), "₺"))
        };
    }

    /// <summary>Kapanıştan gelen (v=islem&amp;id=…) ekran: kiralama için
    /// tek tıkla kira sözleşmesi açar, diğerleri kayda gider.</summary>
    static object IslemdenGelen(Uygulama app, SayfaBaglami b, long id)
    {
        // An unknown id shows an empty card that only offers starting a new closing.
        var islem = app.Bul("islem", id);
        if (islem == null) return Ui.Kart(Ui.Bos("Kapanış kaydı bulunamadı.", "hesap", Ui.Buton("Yeni kapanış hesabı", "ana", "hesap", () => Gezgin.Sayfa("kapanis"))));
        var git = Ui.Buton("Kapanış kaydını aç", "hayalet", "onay", () => Gezgin.Ac("islem", id));
        // The lease form is offered only when yap=kira is asked for and the closing is a rental.
        if (Pp.Metin(b.Al("yap")) == "kira" && islem.Metin("islem_turu") == "kiralama")
        {
            System.Windows.Controls.Button kiraFormu = Ui.Buton("Kira sözleşmesi formunu aç", "ana", "anahtar", () =>
            {
                var onDegerler = new
                {
                    portfoy_id = islem["portfoy_id"], kiraya_veren_id = islem["satici_id"], kiraci_id = islem["alici_id"],
                    aylik_kira = islem["islem_bedeli"], baslangic = islem["islem_tarihi"]
                };
                var yeni = Gezgin.YeniKayit("kira_sozlesmesi", onDegerler);
                // The new lease is opened only when a long id comes back. Any other result leaves
                // the page as it is.
                if (yeni is long y) Gezgin.Ac("kira_sozlesmesi", y);
            });
            return Ui.Kart(Ui.Dikey(12, Ui.Uyari(islem.Metin("islem_no") + " kiralama kapanışından kira sözleşmesi açılacak: mülk, kiraya veren, kiracı, aylık kira (" + Tr.ParaBicim(islem["islem_bedeli"], "₺") + ") ve başlangıç (" + Tr.TarihBicim(islem["islem_tarihi"]) + ") kapanıştan doldurulur.", "bilgi"),
                PpArayuz.Dugmeler(kiraFormu, git)), "Kira sözleşmesi aç");
        }
        // Asking for a lease from a non-rental closing shows a warning. Otherwise a plain notice
        // points to the record.
        return Ui.Kart(Ui.Dikey(12, Pp.Metin(b.Al("yap")) == "kira"
            ? Ui.Uyari("Kira sözleşmesi yalnız kiralama kapanışından açılabilir.", "uyari")
            : Ui.Uyari(islem.Metin("islem_no") + " kapanışı kayıtlı. Hesap ve paylaşım ayrıntıları kapanış kaydındadır.", "bilgi"),
            PpArayuz.Dugmeler(git, Ui.Buton("Yeni kapanış hesabı", "ikincil", "hesap", () => Gezgin.Sayfa("kapanis")))));
    }

    /// <summary>
    /// Returns null for blank, non-numeric, zero or negative input, so an empty picker means no
    /// agent.
    /// </summary>
    static long? IdAl(string? x) => Cevir.SayisalMi(x) && Cevir.Tam(x) > 0 ? Cevir.Tam(x) : null;
    /// <summary>
    /// Blank input gives null, which lets the template's rate stand. Any other text is parsed by
    /// Tr.SayiCoz.
    /// </summary>
    static decimal? OranAl(string? x) => string.IsNullOrWhiteSpace(x) ? null : Tr.SayiCoz(x);
}
