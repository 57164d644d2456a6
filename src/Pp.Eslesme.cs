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
    public static string OdaEtiket(object? oda)
    {
        var kod = Metin(oda);
        if (kod.Length == 0) return string.Empty;
        return Oda.TryGetValue(kod, out var etiket) ? etiket : kod;
    }

    /// <summary>Floor label: negative → bodrum, 0 → zemin, n → n + katEki.</summary>
    public static string KatMetni(Kayit portfoy, string bodrum, string zemin, string katEki)
    {
        var kat = portfoy.Tam("bulundugu_kat");
        return kat < 0 ? bodrum : kat == 0 ? zemin : kat.ToString(Kultur) + katEki;
    }

    /// <summary>Title for a listing saved without one, e.g. "Nilüfer Beşevler satılık 3+1 daire" (no address).</summary>
    public static string OtomatikBaslik(Kayit portfoy)
    {
        var parcalar = new List<string>
        {
            Metin(portfoy["ilce"]),
            Metin(portfoy["mahalle"]),
            IslemTuruAdlari.TryGetValue(portfoy.Metin("islem_turu"), out var it) ? KucukHarf(it) : string.Empty,
            OdaEtiket(portfoy["oda_sayisi"]),
            EmlakTipleri.TryGetValue(portfoy.Metin("emlak_tipi"), out var et) ? KucukHarf(et) : Metin(portfoy["emlak_tipi"]),
        };
        var baslik = string.Join(" ", parcalar.Where(x => x.Length > 0));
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
        var tip = EmlakTipleri.TryGetValue(portfoy.Metin("emlak_tipi"), out var et) ? KucukHarf(et) : string.Empty;
        var tanim = string.Join(" ", new[] { OdaEtiket(portfoy["oda_sayisi"]), tip }.Where(x => x.Length > 0));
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
        if (portfoy.Ondalik("aidat") > 0) sb.Append('\n').Append("Aidat: ").Append(Para(portfoy.Ondalik("aidat")));

        var aciklama = Metin(portfoy["aciklama"]);
        if (aciklama.Length > 0) sb.Append("\n\n").Append(aciklama);
        if (portfoy.Ondalik("fiyat") > 0)
            sb.Append("\n\n").Append(portfoy.Metin("islem_turu") is "kiralik" or "devren_kiralik" ? "Aylık kira: " : "Fiyat: ")
              .Append(Para(portfoy.Ondalik("fiyat")));

        var firma = (app.Ayar("firma_adi") ?? string.Empty).Trim();
        var yetkiNo = YetkiBelgeNo(app);
        var alt = new List<string>();
        if (firma.Length > 0) alt.Add(firma);
        if (yetkiNo.Length > 0) alt.Add("Yetki belge no: " + yetkiNo);
        if (alt.Count > 0) sb.Append("\n\n").Append(string.Join(" · ", alt));
        return sb.ToString().Trim();
    }

    /// <summary>One-line summary of a request's criteria.</summary>
    public static string TalepOzet(Uygulama app, Kayit talep)
    {
        var p = new List<string>();
        if (IslemTuruAdlari.TryGetValue(talep.Metin("aranan_islem"), out var it)) p.Add(it);
        var tipler = ListeAyir(talep["emlak_tipleri"]).Select(x => EmlakTipleri.TryGetValue(x, out var e) ? KucukHarf(e) : x).ToList();
        if (tipler.Count > 0) p.Add(string.Join(", ", tipler));
        var ilceler = ListeAyir(talep["ilceler"]);
        var mahalleler = ListeAyir(talep["mahalleler"]);
        var bolge = string.Join(", ", ilceler) + (mahalleler.Count > 0 ? (ilceler.Count > 0 ? " (" : "") + string.Join(", ", mahalleler) + (ilceler.Count > 0 ? ")" : "") : "");
        if (bolge.Length > 0) p.Add(bolge);
        var odalar = ListeAyir(talep["oda_sayilari"]).Select(OdaEtiket).Where(x => x.Length > 0).ToList();
        if (odalar.Count > 0) p.Add(string.Join(", ", odalar));
        decimal min = talep.Ondalik("min_butce"), max = talep.Ondalik("max_butce");
        if (min > 0 && max > 0) p.Add(Para(min) + " – " + Para(max));
        else if (max > 0) p.Add("en çok " + Para(max));
        else if (min > 0) p.Add("en az " + Para(min));
        decimal minM2 = talep.Ondalik("min_m2"), maxM2 = talep.Ondalik("max_m2");
        if (minM2 > 0 && maxM2 > 0) p.Add(Tr.SayiKisa(minM2) + "–" + Tr.SayiKisa(maxM2) + " m²");
        else if (minM2 > 0) p.Add("en az " + Tr.SayiKisa(minM2) + " m²");
        else if (maxM2 > 0) p.Add("en çok " + Tr.SayiKisa(maxM2) + " m²");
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
    public static string YetkiBelgeNo(Uygulama app) => (app.SektorAyarMetin("yetki_belge_no") ?? string.Empty).Trim();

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
    public static int Esik(Uygulama app)
    {
        var ob = Onbellegi(app);
        if (ob.Esik is { } e) return e;
        var deger = (int)Math.Clamp(app.SektorAyarTam("eslesme_esigi", 60), 0, 100);
        ob.Esik = deger;
        return deger;
    }

    /// <summary>Active requests (durum aktif) — the candidates of matching.</summary>
    public static List<Kayit> AktifTalepler(Uygulama app)
    {
        var ob = Onbellegi(app);
        return ob.AktifTalepler ??= app.Db.Satirlar("SELECT * FROM `talep` WHERE `durum` = 'aktif' ORDER BY `id`").ToList();
    }

    /// <summary>Listings on the market (durum aktif or opsiyonlu) — the candidates of matching.</summary>
    public static List<Kayit> AktifPortfoyler(Uygulama app)
    {
        var ob = Onbellegi(app);
        return ob.AktifPortfoyler ??= app.Db.Satirlar("SELECT * FROM `portfoy` WHERE `durum` IN ('aktif', 'opsiyonlu') ORDER BY `id`").ToList();
    }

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
            eksik.Add("İşlem türü (" + (IslemTuruAdlari.TryGetValue(portfoy.Metin("islem_turu"), out var pit) ? pit : portfoy.Metin("islem_turu")) + ")");
        }
        var tipler = ListeAyir(talep["emlak_tipleri"]);
        if (tipler.Count > 0 && !tipler.Contains(portfoy.Metin("emlak_tipi")))
        {
            uygun = false;
            eksik.Add("Emlak tipi (" + (EmlakTipleri.TryGetValue(portfoy.Metin("emlak_tipi"), out var et) ? et : portfoy.Metin("emlak_tipi")) + ")");
        }
        if (Dolu(talep["il"]) && Dolu(portfoy["il"]) && Normal(talep["il"]) != Normal(portfoy["il"]))
        {
            uygun = false;
            eksik.Add("İl (" + Metin(portfoy["il"]) + ")");
        }
        var fiyat = portfoy.Ondalik("fiyat");
        decimal maxButce = talep.Ondalik("max_butce"), minButce = talep.Ondalik("min_butce");
        if (maxButce > 0 && fiyat > maxButce * 1.10m)
        {
            uygun = false;
            eksik.Add("Bütçe (%" + Tr.SayiKisa(Yuvarla((fiyat / maxButce - 1m) * 100m, 0)) + " üstünde)");
        }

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
        if (maxButce > 0 && fiyat > maxButce)
        {
            if (fiyat <= maxButce * 1.10m)
            {
                skor += 10;
                eksik.Add("Bütçe (%" + Tr.SayiKisa(Yuvarla((fiyat / maxButce - 1m) * 100m, 0)) + " üstünde)");
            }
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

    /// <summary>evet/hayir/farketmez → true/false/null (1/0 accepted too).</summary>
    private static bool? Tercih(object? deger) => Normal(deger) switch
    {
        "evet" or "1" or "true" => true,
        "hayir" or "hayır" or "0" or "false" => false,
        _ => null,
    };

    /// <summary>Deal family: devren_ kinds count as the plain kind.</summary>
    private static string IslemAilesi(string kod) => kod switch
    {
        "kiralik" or "devren_kiralik" or "kiralama" => "kiralik",
        "satilik" or "devren_satilik" or "satis" => "satilik",
        _ => kod,
    };

    /// <summary>Eligible listings for a request with score at least the floor (threshold by default), best first.</summary>
    public static List<(Kayit Portfoy, EslesmeSonucu Sonuc)> TalepIcinPortfoyler(Uygulama app, Kayit talep, int? altSinir = null)
    {
        talep = TamSatir(app, "talep", talep, "aranan_islem");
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
        portfoy = TamSatir(app, "portfoy", portfoy, "islem_turu");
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

    /// <summary>Re-reads a stored row when the given one lacks its columns (e.g. a partial record).</summary>
    private static Kayit TamSatir(Uygulama app, string tablo, Kayit kayit, string ornekAlan)
    {
        if (kayit.Var(ornekAlan) || kayit.Id <= 0) return kayit;
        return app.Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", kayit.Id) ?? kayit;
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
                    }, null, null, SessizDenetimsiz);
                    adet++;
                }
                else if (neden == "fiyat_dususu" && es.Metin("durum") is "gonderildi" or "ilgilenmedi" or "yeni")
                {
                    app.Kaydet("eslesme", new Kayit { ["durum"] = "yeni", ["neden"] = neden }, es.Id, null, SessizDenetimsiz);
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
                }, null, null, SessizDenetimsiz);
                adet++;
            }
        });
        return adet;
    }

    private static readonly Dictionary<string, string> KanalAdlari = new()
    {
        ["whatsapp"] = "WhatsApp",
        ["telefon"] = "Telefon",
        ["secki"] = "Portföy seçkisi",
    };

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
                if (es is null)
                    app.Kaydet("eslesme", new Kayit
                    {
                        // A pair the user sent without a notification is a hand-made match.
                        ["talep_id"] = talepId, ["portfoy_id"] = pid, ["durum"] = "gonderildi", ["gonderim_kanali"] = kanal, ["neden"] = "manuel",
                    }, null, null, SessizDenetimsiz);
                else
                    app.Kaydet("eslesme", new Kayit
                    {
                        ["durum"] = es.Metin("durum") == "teklif_verildi" ? "teklif_verildi" : "gonderildi",
                        ["gonderim_kanali"] = kanal,
                        // A match already sent keeps its first send time (commission evidence).
                        ["gonderim_tarihi"] = Dolu(es["gonderim_tarihi"]) ? es["gonderim_tarihi"] : SuAn(),
                    }, es.Id, null, SessizDenetimsiz);
                numaralar.Add(Dolu(portfoy["portfoy_no"]) ? portfoy.Metin("portfoy_no") : "#" + pid.ToString(Kultur));
            }
        });
        if (numaralar.Count == 0) return 0;

        var kanalAdi = KanalAdlari.TryGetValue(kanal, out var ka) ? ka : kanal;
        var simdi = SuAn();
        var musteriId = Dolu(talep["musteri_id"]) ? talep.Tam("musteri_id") : (long?)null;
        var danisman = BenimDanisman(app) ?? (Dolu(talep["sorumlu_danisman_id"]) ? talep.Tam("sorumlu_danisman_id") : null);
        Sistemde(() => app.Kaydet("aktivite", new Kayit
        {
            ["baslik"] = Kisalt("Portföy gönderimi (" + kanalAdi + "): " + string.Join(", ", numaralar), 150),
            ["tur"] = kanal switch { "whatsapp" => "whatsapp", "telefon" => "arama", _ => "diger" },
            ["baslangic"] = simdi,
            ["durum"] = "tamamlandi",
            ["musteri_id"] = musteriId,
            ["talep_id"] = talepId,
            ["danisman_id"] = danisman,
            ["sonuc_notu"] = numaralar.Count + " portföy " + kanalAdi + " ile gönderildi (talep " + talep.Metin("talep_no") + "): " + string.Join(", ", numaralar) + ".",
        }, null, null, SessizKayit));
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
        if (pid <= 0) return;
        app.Db.Sorgu("UPDATE `eslesme` SET `durum` = 'kapandi' WHERE `portfoy_id` = ? AND COALESCE(`durum`, '') <> 'kapandi'", pid);
        app.Db.Sorgu("UPDATE `teklif` SET `durum` = 'red' WHERE `portfoy_id` = ? AND `durum` IN ('verildi', 'mal_sahibine_iletildi', 'karsi_teklif')", pid);
        app.Db.Sorgu("UPDATE `yetki_sozlesmesi` SET `durum` = 'sonuclandi' WHERE `portfoy_id` = ? AND `durum` = 'imzali'", pid);
        PortfoyYetkiYenile(app, pid);
        OnbellekSifirla();
    }
}
