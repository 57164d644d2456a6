using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CY.Veri;

namespace PortfoyPusula;

/// <summary>Portföy ve talep tanımları, portföy–talep eşleştirmesi ve gönderim kaydı.</summary>
public static partial class Pp
{
    /* ==================== portföy ve talep tanımları ==================== */

    /// <summary>Location at neighbourhood level, without address: "İlçe / Mahalle".</summary>
    public static string KonumOzet(Kayit portfoy) =>
        string.Join(" / ", new[] { Metin(portfoy["ilce"]), Metin(portfoy["mahalle"]) }.Where(x => x.Length > 0));

    /// <summary>Net m² when positive, else gross m², else 0.</summary>
    public static decimal M2(Kayit portfoy)
    {
        var net = portfoy.Ondalik("net_m2");
        if (net > 0) return net;
        var brut = portfoy.Ondalik("brut_m2");
        return brut > 0 ? brut : 0m;
    }

    /// <summary>Label of a room code ("o31" → "3+1"); "" for empty, the code itself when unknown.</summary>
    public static string OdaEtiket(object? oda) => Etiket(Oda, Metin(oda));

    /// <summary>Deal kind, rooms and property type: "Satılık 3+1 daire".</summary>
    private static string Nitelik(Kayit portfoy) => string.Join(" ", new[]
    {
        Etiket(IslemTuruAdlari, portfoy.Metin("islem_turu")), OdaEtiket(portfoy["oda_sayisi"]), Tr.TrKucuk(Etiket(EmlakTipleri, portfoy.Metin("emlak_tipi"))),
    }.Where(x => x.Length > 0));

    /// <summary>Floor label: negative → bodrum, 0 → zemin, n → n + katEki.</summary>
    public static string KatMetni(Kayit portfoy, string bodrum, string zemin, string katEki)
    {
        var kat = portfoy.Tam("bulundugu_kat");
        return kat < 0 ? bodrum : kat == 0 ? zemin : kat.ToString(Kultur) + katEki;
    }

    /// <summary>Title for a listing saved without one, e.g. "Nilüfer Beşevler satılık 3+1 daire" (no address).</summary>
    public static string OtomatikBaslik(Kayit portfoy)
    {
        var baslik = string.Join(" ", new[] { Metin(portfoy["ilce"]), Metin(portfoy["mahalle"]), Tr.TrKucuk(Nitelik(portfoy)) }.Where(x => x.Length > 0));
        return baslik.Length > 0 ? baslik : "Portföy";
    }

    /// <summary>
    /// Advertisement text for a listing saved without one: title, location at neighbourhood
    /// level, features, description, price, office and licence number. No address, block/parcel
    /// or owner.
    /// </summary>
    public static string IlanMetni(Uygulama app, Kayit portfoy)
    {
        var sb = new StringBuilder();
        var baslik = Metin(portfoy["baslik"]);
        sb.Append(baslik.Length > 0 ? baslik : OtomatikBaslik(portfoy)).Append('\n');

        var konum = string.Join(" / ", new[] { Metin(portfoy["il"]), KonumOzet(portfoy) }.Where(x => x.Length > 0));
        var nitelik = new List<string>();
        if (konum.Length > 0) nitelik.Add(konum);
        var tanim = string.Join(" ", new[] { OdaEtiket(portfoy["oda_sayisi"]), Tr.TrKucuk(Etiket(EmlakTipleri, portfoy.Metin("emlak_tipi"))) }.Where(x => x.Length > 0));
        if (tanim.Length > 0) nitelik.Add(tanim);
        if (portfoy.Ondalik("brut_m2") > 0) nitelik.Add(Tr.SayiKisa(portfoy.Ondalik("brut_m2")) + " m² brüt");
        if (portfoy.Ondalik("net_m2") > 0) nitelik.Add(Tr.SayiKisa(portfoy.Ondalik("net_m2")) + " m² net");
        if (Var(portfoy["bulundugu_kat"]))
            nitelik.Add(KatMetni(portfoy, "bodrum kat", "giriş kat", ". kat") + (Dolu(portfoy["kat_sayisi"]) ? " (" + portfoy.Tam("kat_sayisi") + " katlı bina)" : string.Empty));
        if (Var(portfoy["bina_yasi"])) nitelik.Add(portfoy.Tam("bina_yasi") + " yaşında bina");
        if (nitelik.Count > 0) sb.Append('\n').Append(string.Join(" · ", nitelik));

        var ozellik = new List<string>();
        if (Dolu(portfoy["site_icinde"])) ozellik.Add("site içinde");
        if (Dolu(portfoy["esyali"])) ozellik.Add("eşyalı");
        if (Dolu(portfoy["krediye_uygun"])) ozellik.Add("krediye uygun");
        if (Dolu(portfoy["banyo_sayisi"])) ozellik.Add(portfoy.Tam("banyo_sayisi") + " banyo");
        if (ozellik.Count > 0) sb.Append('\n').Append("Özellikler: ").Append(string.Join(", ", ozellik));
        if (portfoy.Ondalik("aidat") > 0) sb.Append('\n').Append("Aidat: ").Append(Tr.ParaBicim(portfoy.Ondalik("aidat")));

        var aciklama = Metin(portfoy["aciklama"]);
        if (aciklama.Length > 0) sb.Append("\n\n").Append(aciklama);
        if (portfoy.Ondalik("fiyat") > 0)
            sb.Append("\n\n").Append(portfoy.Metin("islem_turu") is "kiralik" or "devren_kiralik" ? "Aylık kira: " : "Fiyat: ")
              .Append(Tr.ParaBicim(portfoy.Ondalik("fiyat")));

        var alt = FirmaImzasi(app);
        if (alt.Count > 0) sb.Append("\n\n").Append(string.Join(" · ", alt));
        return sb.ToString().Trim();
    }

    /// <summary>One-line summary of a request's criteria.</summary>
    public static string TalepOzet(Uygulama app, Kayit talep)
    {
        var p = new List<string>();
        if (IslemTuruAdlari.TryGetValue(talep.Metin("aranan_islem"), out var it)) p.Add(it);
        var tipler = ListeAyir(talep["emlak_tipleri"]).Select(x => Tr.TrKucuk(Etiket(EmlakTipleri, x))).ToList();
        if (tipler.Count > 0) p.Add(string.Join(", ", tipler));
        var ilceler = string.Join(", ", ListeAyir(talep["ilceler"]));
        var mahalleler = string.Join(", ", ListeAyir(talep["mahalleler"]));
        var bolge = ilceler.Length > 0 && mahalleler.Length > 0 ? ilceler + " (" + mahalleler + ")" : ilceler + mahalleler;
        if (bolge.Length > 0) p.Add(bolge);
        var odalar = ListeAyir(talep["oda_sayilari"]).Select(OdaEtiket).ToList();
        if (odalar.Count > 0) p.Add(string.Join(", ", odalar));
        string? Aralik(string alan, Func<decimal, string> yaz)
        {
            decimal min = talep.Ondalik("min_" + alan), max = talep.Ondalik("max_" + alan);
            return min > 0 && max > 0 ? yaz(min) + " – " + yaz(max) : max > 0 ? "en çok " + yaz(max) : min > 0 ? "en az " + yaz(min) : null;
        }
        if (Aralik("butce", x => Tr.ParaBicim(x)) is { } butce) p.Add(butce);
        if (Aralik("m2", x => Tr.SayiKisa(x) + " m²") is { } m2) p.Add(m2);
        if (Dolu(talep["max_bina_yasi"])) p.Add("bina en çok " + talep.Tam("max_bina_yasi") + " yaşında");
        switch (Tercih(talep["site_icinde"])) { case true: p.Add("site içinde"); break; case false: p.Add("site dışı"); break; }
        switch (Tercih(talep["esyali"])) { case true: p.Add("eşyalı"); break; case false: p.Add("eşyasız"); break; }
        if (Dolu(talep["zemin_kat_olmasin"])) p.Add("zemin kat olmasın");
        if (Dolu(talep["kredi_kullanacak"])) p.Add("kredi kullanacak");
        var il = Metin(talep["il"]);
        if (il.Length > 0 && Normal(il) != Normal(app.SektorAyar("varsayilan_il", "Bursa"))) p.Insert(Math.Min(p.Count, 1), il);
        return p.Count > 0 ? string.Join(" · ", p) : "Kriter girilmemiş";
    }

    /// <summary>The office's real-estate trade licence number (setting yetki_belge_no); "" when unset.</summary>
    public static string YetkiBelgeNo(Uygulama app) => app.SektorAyarMetin("yetki_belge_no").Trim();

    /// <summary>
    /// Another open listing with the same location key: province, district, neighbourhood, deal
    /// kind, property type, rooms and floor. Sold, rented and passive listings are not compared.
    /// </summary>
    public static Kayit? MukerrerPortfoy(Uygulama app, Kayit portfoy, long? haricId)
    {
        if (!Dolu(portfoy["ilce"]) || !Dolu(portfoy["mahalle"])) return null;
        object? kat = Var(portfoy["bulundugu_kat"]) ? portfoy.Tam("bulundugu_kat") : null;
        return app.Db.Satir(
            "SELECT * FROM `portfoy` WHERE `id` <> ? AND COALESCE(`durum`, '') NOT IN ('satildi', 'kiralandi', 'pasif') " +
            "AND COALESCE(`il`, '') = ? AND COALESCE(`ilce`, '') = ? AND COALESCE(`mahalle`, '') = ? " +
            "AND COALESCE(`islem_turu`, '') = ? AND COALESCE(`emlak_tipi`, '') = ? AND COALESCE(`oda_sayisi`, '') = ? " +
            "AND `bulundugu_kat` IS ? ORDER BY `id` LIMIT 1",
            haricId ?? 0L, Metin(portfoy["il"]), Metin(portfoy["ilce"]), Metin(portfoy["mahalle"]),
            Metin(portfoy["islem_turu"]), Metin(portfoy["emlak_tipi"]), Metin(portfoy["oda_sayisi"]), kat);
    }

    /* ==================== eşleştirme ==================== */

    /// <summary>Match score threshold: sector setting eslesme_esigi, default 60.</summary>
    public static int Esik(Uygulama app) => (int)app.SektorAyarTam("eslesme_esigi", 60);

    /// <summary>Active requests (durum aktif) — the candidates of matching.</summary>
    public static List<Kayit> AktifTalepler(Uygulama app) =>
        Onbellegi(app).AktifTalepler ??= app.Db.Satirlar("SELECT * FROM `talep` WHERE `durum` = 'aktif' ORDER BY `id`");

    /// <summary>Listings on the market (durum aktif or opsiyonlu) — the candidates of matching.</summary>
    public static List<Kayit> AktifPortfoyler(Uygulama app) =>
        Onbellegi(app).AktifPortfoyler ??= app.Db.Satirlar("SELECT * FROM `portfoy` WHERE `durum` IN ('aktif', 'opsiyonlu') ORDER BY `id`");

    /// <summary>
    /// Scores a listing against a request. Prerequisites: deal kind, property type, province and a
    /// price at most 10 % over the maximum budget. Points: district/neighbourhood 30, budget 20,
    /// rooms 15, m² 10, building age 10, site 5, furnished 5, credit 5; a criterion the request
    /// leaves empty scores in full. "Zemin kat olmasın" costs 10 points when broken.
    /// </summary>
    public static EslesmeSonucu EslesmeHesapla(Uygulama app, Kayit portfoy, Kayit talep)
    {
        var eksik = new List<string>();
        var uygun = true;
        var skor = 0;

        // --- ön koşullar ---
        var aranan = Metin(talep["aranan_islem"]);
        if (aranan.Length > 0 && IslemAilesi(portfoy.Metin("islem_turu")) != IslemAilesi(aranan))
        {
            uygun = false;
            eksik.Add("İşlem türü (" + Etiket(IslemTuruAdlari, portfoy.Metin("islem_turu")) + ")");
        }
        var tipler = ListeAyir(talep["emlak_tipleri"]);
        if (tipler.Count > 0 && !tipler.Contains(portfoy.Metin("emlak_tipi")))
        {
            uygun = false;
            eksik.Add("Emlak tipi (" + Etiket(EmlakTipleri, portfoy.Metin("emlak_tipi")) + ")");
        }
        if (Dolu(talep["il"]) && Dolu(portfoy["il"]) && Normal(talep["il"]) != Normal(portfoy["il"]))
        {
            uygun = false;
            eksik.Add("İl (" + Metin(portfoy["il"]) + ")");
        }
        var fiyat = portfoy.Ondalik("fiyat");
        decimal maxButce = talep.Ondalik("max_butce"), minButce = talep.Ondalik("min_butce");
        var butceAsimi = maxButce > 0 && fiyat > maxButce;
        if (butceAsimi && fiyat > maxButce * 1.10m) uygun = false;

        // --- ilçe / mahalle (30) ---
        var ilceler = ListeAyir(talep["ilceler"]).Select(Normal).ToList();
        var mahalleler = ListeAyir(talep["mahalleler"]).Select(Normal).ToList();
        var ilceTutar = ilceler.Count == 0 || ilceler.Contains(Normal(portfoy["ilce"]));
        var mahalleTutar = mahalleler.Count == 0 || mahalleler.Contains(Normal(portfoy["mahalle"]));
        if (ilceTutar && mahalleTutar) skor += 30;
        else if (ilceTutar)
        {
            skor += 15;
            eksik.Add("Mahalle (" + Metin(portfoy["mahalle"]) + ")");
        }
        else
        {
            // A neighbourhood named explicitly still earns its half when the district differs.
            if (mahalleler.Count > 0 && mahalleTutar) skor += 15;
            eksik.Add("İlçe (" + Metin(portfoy["ilce"]) + ")");
        }

        // --- bütçe (20) ---
        if (butceAsimi)
        {
            if (fiyat <= maxButce * 1.10m) skor += 10;
            eksik.Add("Bütçe (%" + Tr.SayiKisa((fiyat / maxButce - 1m) * 100m, 0) + " üstünde)");
        }
        else if (minButce > 0 && fiyat > 0 && fiyat < minButce)
        {
            skor += 10;
            eksik.Add("Fiyat en az bütçenin altında");
        }
        else skor += 20;

        // --- oda (15) ---
        var odalar = ListeAyir(talep["oda_sayilari"]);
        if (odalar.Count == 0 || odalar.Contains(portfoy.Metin("oda_sayisi"))) skor += 15;
        else eksik.Add("Oda (" + (Dolu(portfoy["oda_sayisi"]) ? OdaEtiket(portfoy["oda_sayisi"]) : "belirtilmemiş") + ")");

        // --- m² (10) ---
        decimal minM2 = talep.Ondalik("min_m2"), maxM2 = talep.Ondalik("max_m2");
        var m2 = M2(portfoy);
        if (minM2 <= 0 && maxM2 <= 0) skor += 10;
        else if (m2 > 0 && (minM2 <= 0 || m2 >= minM2) && (maxM2 <= 0 || m2 <= maxM2)) skor += 10;
        else eksik.Add("m² (" + (m2 > 0 ? Tr.SayiKisa(m2) : "belirtilmemiş") + ")");

        // --- bina yaşı (10) ---
        if (!Dolu(talep["max_bina_yasi"])) skor += 10;
        else if (Var(portfoy["bina_yasi"]) && portfoy.Tam("bina_yasi") <= talep.Tam("max_bina_yasi")) skor += 10;
        else eksik.Add("Bina yaşı (" + (Var(portfoy["bina_yasi"]) ? portfoy.Tam("bina_yasi").ToString(Kultur) : "belirtilmemiş") + ")");

        // --- site (5), eşya (5) ---
        var site = Tercih(talep["site_icinde"]);
        if (site is null || site == Dolu(portfoy["site_icinde"])) skor += 5;
        else eksik.Add(site == true ? "Site içinde değil" : "Site içinde");
        var esya = Tercih(talep["esyali"]);
        if (esya is null || esya == Dolu(portfoy["esyali"])) skor += 5;
        else eksik.Add(esya == true ? "Eşyalı değil" : "Eşyalı");

        // --- kredi (5) ---
        if (!Dolu(talep["kredi_kullanacak"]) || Dolu(portfoy["krediye_uygun"])) skor += 5;
        else eksik.Add("Krediye uygun değil");

        // --- zemin kat olmasın (−10) ---
        if (Dolu(talep["zemin_kat_olmasin"]) && Var(portfoy["bulundugu_kat"]) && portfoy.Tam("bulundugu_kat") <= 0)
        {
            skor -= 10;
            eksik.Add(portfoy.Tam("bulundugu_kat") < 0 ? "Bodrum kat" : "Zemin kat");
        }

        return new EslesmeSonucu(uygun, Math.Clamp(skor, 0, 100), eksik);
    }

    /// <summary>evet/hayir/farketmez → true/false/null.</summary>
    private static bool? Tercih(object? deger) => Metin(deger) switch
    {
        "evet" => true,
        "hayir" => false,
        _ => null,
    };

    /// <summary>Deal family: devren_ kinds count as the plain kind.</summary>
    private static string IslemAilesi(string kod) => kod.Replace("devren_", string.Empty);

    /// <summary>Eligible listings for a request with score at least the floor (threshold by default), best first.</summary>
    public static List<(Kayit Portfoy, EslesmeSonucu Sonuc)> TalepIcinPortfoyler(Uygulama app, Kayit talep, int? altSinir = null)
    {
        var sinir = altSinir ?? Esik(app);
        var musteri = talep.Tam("musteri_id");
        var sonuc = new List<(Kayit Portfoy, EslesmeSonucu Sonuc)>();
        foreach (var p in AktifPortfoyler(app))
        {
            // A person's own listing is never offered to their own request.
            if (musteri > 0 && p.Tam("mal_sahibi_id") == musteri) continue;
            var s = EslesmeHesapla(app, p, talep);
            if (s.Uygun && s.Skor >= sinir) sonuc.Add((p, s));
        }
        return sonuc.OrderByDescending(x => x.Sonuc.Skor).ThenByDescending(x => x.Portfoy.Id).ToList();
    }

    /// <summary>Eligible active requests for a listing with score at least the floor (threshold by default), best first.</summary>
    public static List<(Kayit Talep, EslesmeSonucu Sonuc)> PortfoyIcinTalepler(Uygulama app, Kayit portfoy, int? altSinir = null)
    {
        var sinir = altSinir ?? Esik(app);
        var sahip = portfoy.Tam("mal_sahibi_id");
        var sonuc = new List<(Kayit Talep, EslesmeSonucu Sonuc)>();
        foreach (var t in AktifTalepler(app))
        {
            if (sahip > 0 && t.Tam("musteri_id") == sahip) continue;
            var s = EslesmeHesapla(app, portfoy, t);
            if (s.Uygun && s.Skor >= sinir) sonuc.Add((t, s));
        }
        return sonuc.OrderByDescending(x => x.Sonuc.Skor).ThenByDescending(x => x.Talep.Id).ToList();
    }

    /// <summary>The match row of a (request, listing) pair, or null.</summary>
    public static Kayit? EslesmeBul(Uygulama app, long talepId, long portfoyId) =>
        app.Db.Satir("SELECT * FROM `eslesme` WHERE `talep_id` = ? AND `portfoy_id` = ? ORDER BY `id` LIMIT 1", talepId, portfoyId);

    /// <summary>
    /// Creates match notifications (durum yeni) for the active requests that fit the listing at the
    /// threshold. On a price drop, sent or dismissed matches are reopened as yeni with neden
    /// fiyat_dususu and pending ones get that reason; closed and offered ones are left alone.
    /// Returns how many notifications were created or reopened.
    /// </summary>
    public static int EslestirPortfoy(Uygulama app, long portfoyId, string neden)
    {
        var portfoy = app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", portfoyId);
        if (portfoy is null || portfoy.Metin("durum") is not ("aktif" or "opsiyonlu")) return 0;
        var adet = 0;
        Sistemde(() =>
        {
            foreach (var (talep, _) in PortfoyIcinTalepler(app, portfoy))
            {
                var es = EslesmeBul(app, talep.Id, portfoyId);
                if (es is null)
                {
                    app.Kaydet("eslesme", new Kayit
                    {
                        ["talep_id"] = talep.Id, ["portfoy_id"] = portfoyId, ["durum"] = "yeni", ["neden"] = neden,
                    }, null, null, KaydetSecenek.DenetimsizSecenek);
                    adet++;
                }
                else if (neden == "fiyat_dususu" && es.Metin("durum") is "gonderildi" or "ilgilenmedi" or "yeni")
                {
                    app.Kaydet("eslesme", new Kayit { ["durum"] = "yeni", ["neden"] = neden }, es.Id, null, KaydetSecenek.DenetimsizSecenek);
                    adet++;
                }
            }
        });
        return adet;
    }

    /// <summary>
    /// Creates match notifications for the listings that fit an active request at the threshold;
    /// pairs that already have a row are skipped. Request-triggered rows carry neden yeni_talep.
    /// Returns how many were created.
    /// </summary>
    public static int EslestirTalep(Uygulama app, long talepId)
    {
        var talep = app.Db.Satir("SELECT * FROM `talep` WHERE `id` = ?", talepId);
        if (talep is null || talep.Metin("durum") != "aktif") return 0;
        var adet = 0;
        Sistemde(() =>
        {
            foreach (var (portfoy, _) in TalepIcinPortfoyler(app, talep))
            {
                if (EslesmeBul(app, talepId, portfoy.Id) is not null) continue;
                app.Kaydet("eslesme", new Kayit
                {
                    ["talep_id"] = talepId, ["portfoy_id"] = portfoy.Id, ["durum"] = "yeni", ["neden"] = "yeni_talep",
                }, null, null, KaydetSecenek.DenetimsizSecenek);
                adet++;
            }
        });
        return adet;
    }

    /// <summary>
    /// Records that listings were sent to the request's customer on a channel: each pair's match
    /// (created when missing) becomes gonderildi with the channel and the send time (an offered
    /// match keeps its state), one completed activity is logged and the contact time is updated.
    /// Returns the number of listings recorded.
    /// </summary>
    public static int GonderimKaydet(Uygulama app, long talepId, IEnumerable<long> portfoyIdleri, string kanal)
    {
        var talep = app.Db.Satir("SELECT * FROM `talep` WHERE `id` = ?", talepId) ?? throw new Hata("Talep bulunamadı.");
        var numaralar = new List<string>();
        Sistemde(() =>
        {
            foreach (var pid in portfoyIdleri.Where(x => x > 0).Distinct().ToList())
            {
                var portfoy = app.Db.Satir("SELECT `id`, `portfoy_no` FROM `portfoy` WHERE `id` = ?", pid);
                if (portfoy is null) continue;
                var es = EslesmeBul(app, talepId, pid);
                // A match already sent keeps its first send time and channel (commission evidence).
                var ilk = Dolu(es?["gonderim_tarihi"]);
                var kayit = new Kayit
                {
                    ["durum"] = es?.Metin("durum") == "teklif_verildi" ? "teklif_verildi" : "gonderildi",
                    ["gonderim_kanali"] = ilk ? es!["gonderim_kanali"] : kanal,
                    ["gonderim_tarihi"] = ilk ? es!["gonderim_tarihi"] : Tr.Simdi(),
                };
                // A pair the user sent without a notification is a hand-made match.
                if (es is null)
                {
                    kayit["talep_id"] = talepId;
                    kayit["portfoy_id"] = pid;
                    kayit["neden"] = "manuel";
                }
                app.Kaydet("eslesme", kayit, es?.Id, null, KaydetSecenek.DenetimsizSecenek);
                numaralar.Add(Dolu(portfoy["portfoy_no"]) ? portfoy.Metin("portfoy_no") : "#" + pid.ToString(Kultur));
            }
        });
        if (numaralar.Count == 0) return 0;

        var kanalAdi = app.Goster("eslesme", "gonderim_kanali", kanal);
        var simdi = Tr.Simdi();
        var musteriId = talep.TamVeyaNull("musteri_id");
        Sistemde(() => app.Kaydet("aktivite", new Kayit
        {
            ["baslik"] = Tr.Kisalt("Portföy gönderimi (" + kanalAdi + "): " + string.Join(", ", numaralar), 150),
            ["tur"] = kanal switch { "whatsapp" => "whatsapp", "telefon" => "arama", _ => "diger" },
            ["baslangic"] = simdi,
            ["durum"] = "tamamlandi",
            ["musteri_id"] = musteriId,
            ["talep_id"] = talepId,
            ["danisman_id"] = BenimDanisman(app) ?? talep.TamVeyaNull("sorumlu_danisman_id"),
            ["sonuc_notu"] = numaralar.Count + " portföy gönderildi (" + kanalAdi + ", talep " + talep.Metin("talep_no") + "): " + string.Join(", ", numaralar) + ".",
        }, null, null, KaydetSecenek.SessizSecenek));
        TemasGuncelle(app, musteriId, talepId, simdi);
        OnbellekSifirla();
        return numaralar.Count;
    }

    /// <summary>
    /// A listing became sold/rented: its matches close, its open offers are rejected and its
    /// signed authority contracts are concluded (sonuclandi), then its authority is refreshed.
    /// </summary>
    public static void PortfoyKapandi(Uygulama app, Kayit portfoy)
    {
        var pid = portfoy.Id;
        app.Db.Sorgu("UPDATE `eslesme` SET `durum` = 'kapandi' WHERE `portfoy_id` = ? AND COALESCE(`durum`, '') <> 'kapandi'", pid);
        app.Db.Sorgu("UPDATE `teklif` SET `durum` = 'red' WHERE `portfoy_id` = ? AND `durum` IN ('verildi', 'mal_sahibine_iletildi', 'karsi_teklif')", pid);
        app.Db.Sorgu("UPDATE `yetki_sozlesmesi` SET `durum` = 'sonuclandi' WHERE `portfoy_id` = ? AND `durum` = 'imzali'", pid);
        PortfoyYetkiYenile(app, pid);
        OnbellekSifirla();
    }
}
