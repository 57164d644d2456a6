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

    /// <summary>Adres olmadan mahalle düzeyinde konum: "İlçe / Mahalle".</summary>
    public static string KonumOzet(Kayit portfoy) =>
        string.Join(" / ", new[] { Metin(portfoy["ilce"]), Metin(portfoy["mahalle"]) }.Where(x => x.Length > 0));

    /// <summary>Pozitifse net m², değilse brüt m², o da değilse 0.</summary>
    public static decimal M2(Kayit portfoy)
    {
        var net = portfoy.Ondalik("net_m2");
        if (net > 0) return net;
        var brut = portfoy.Ondalik("brut_m2");
        return brut > 0 ? brut : 0m;
    }

    /// <summary>Oda kodunun etiketi ("o31" → "3+1"); boşsa "", bilinmiyorsa kodun kendisi.</summary>
    public static string OdaEtiket(object? oda) => Etiket(Oda, Metin(oda));

    /// <summary>İşlem türü, oda ve emlak tipi: "Satılık 3+1 daire".</summary>
    private static string Nitelik(Kayit portfoy) => string.Join(" ", new[]
    {
        Etiket(IslemTuruAdlari, portfoy.Metin("islem_turu")), OdaEtiket(portfoy["oda_sayisi"]), Tr.TrKucuk(Etiket(EmlakTipleri, portfoy.Metin("emlak_tipi"))),
    }.Where(x => x.Length > 0));

    /// <summary>Kat etiketi: negatif → bodrum, 0 → zemin, n → n + katEki.</summary>
    public static string KatMetni(Kayit portfoy, string bodrum, string zemin, string katEki)
    {
        var kat = portfoy.Tam("bulundugu_kat");
        return kat < 0 ? bodrum : kat == 0 ? zemin : kat.ToString(Kultur) + katEki;
    }

    /// <summary>Başlıksız kaydedilen portföy için başlık, ör. "Nilüfer Beşevler satılık 3+1 daire" (adressiz).</summary>
    public static string OtomatikBaslik(Kayit portfoy)
    {
        var baslik = string.Join(" ", new[] { Metin(portfoy["ilce"]), Metin(portfoy["mahalle"]), Tr.TrKucuk(Nitelik(portfoy)) }.Where(x => x.Length > 0));
        return baslik.Length > 0 ? baslik : "Portföy";
    }

    /// <summary>
    /// İlan metni olmadan kaydedilen portföy için ilan metni: başlık, mahalle düzeyinde konum,
    /// özellikler, açıklama, fiyat, ofis ve yetki belge numarası. Adres, ada/parsel ya da mal
    /// sahibi yer almaz.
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

    /// <summary>Talep kriterlerinin tek satırlık özeti.</summary>
    public static string TalepOzet(Uygulama app, Kayit talep)
    {
        var parcalar = new List<string>();
        if (IslemTuruAdlari.TryGetValue(talep.Metin("aranan_islem"), out var islemAdi)) parcalar.Add(islemAdi);
        var tipler = ListeAyir(talep["emlak_tipleri"]).Select(x => Tr.TrKucuk(Etiket(EmlakTipleri, x))).ToList();
        if (tipler.Count > 0) parcalar.Add(string.Join(", ", tipler));
        var ilceler = string.Join(", ", ListeAyir(talep["ilceler"]));
        var mahalleler = string.Join(", ", ListeAyir(talep["mahalleler"]));
        var bolge = ilceler.Length > 0 && mahalleler.Length > 0 ? ilceler + " (" + mahalleler + ")" : ilceler + mahalleler;
        if (bolge.Length > 0) parcalar.Add(bolge);
        var odalar = ListeAyir(talep["oda_sayilari"]).Select(OdaEtiket).ToList();
        if (odalar.Count > 0) parcalar.Add(string.Join(", ", odalar));
        string? Aralik(string alan, Func<decimal, string> yaz)
        {
            decimal min = talep.Ondalik("min_" + alan), max = talep.Ondalik("max_" + alan);
            return min > 0 && max > 0 ? yaz(min) + " – " + yaz(max) : max > 0 ? "en çok " + yaz(max) : min > 0 ? "en az " + yaz(min) : null;
        }
        if (Aralik("butce", x => Tr.ParaBicim(x)) is { } butce) parcalar.Add(butce);
        if (Aralik("m2", x => Tr.SayiKisa(x) + " m²") is { } m2) parcalar.Add(m2);
        if (Dolu(talep["max_bina_yasi"])) parcalar.Add("bina en çok " + talep.Tam("max_bina_yasi") + " yaşında");
        switch (Tercih(talep["site_icinde"])) { case true: parcalar.Add("site içinde"); break; case false: parcalar.Add("site dışı"); break; }
        switch (Tercih(talep["esyali"])) { case true: parcalar.Add("eşyalı"); break; case false: parcalar.Add("eşyasız"); break; }
        if (Dolu(talep["zemin_kat_olmasin"])) parcalar.Add("zemin kat olmasın");
        if (Dolu(talep["kredi_kullanacak"])) parcalar.Add("kredi kullanacak");
        var il = Metin(talep["il"]);
        if (il.Length > 0 && Normal(il) != Normal(app.SektorAyar("varsayilan_il", "Bursa"))) parcalar.Insert(Math.Min(parcalar.Count, 1), il);
        return parcalar.Count > 0 ? string.Join(" · ", parcalar) : "Kriter girilmemiş";
    }

    /// <summary>Ofisin taşınmaz ticareti yetki belge numarası (yetki_belge_no ayarı); girilmemişse "".</summary>
    public static string YetkiBelgeNo(Uygulama app) => app.SektorAyarMetin("yetki_belge_no").Trim();

    /// <summary>
    /// Aynı konum anahtarına sahip başka bir açık portföy: il, ilçe, mahalle, işlem türü, emlak
    /// tipi, oda ve kat. Satılmış, kiralanmış ve pasif portföyler karşılaştırılmaz.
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

    /// <summary>Eşleşme puanı eşiği: sektör ayarı eslesme_esigi, varsayılan 60.</summary>
    public static int Esik(Uygulama app) => (int)app.SektorAyarTam("eslesme_esigi", 60);

    /// <summary>Aktif talepler (durum aktif) — eşleştirmenin adayları.</summary>
    public static List<Kayit> AktifTalepler(Uygulama app) =>
        Onbellegi(app).AktifTalepler ??= app.Db.Satirlar("SELECT * FROM `talep` WHERE `durum` = 'aktif' ORDER BY `id`");

    /// <summary>Piyasadaki portföyler (durum aktif ya da opsiyonlu) — eşleştirmenin adayları.</summary>
    public static List<Kayit> AktifPortfoyler(Uygulama app) =>
        Onbellegi(app).AktifPortfoyler ??= app.Db.Satirlar("SELECT * FROM `portfoy` WHERE `durum` IN ('aktif', 'opsiyonlu') ORDER BY `id`");

    /// <summary>
    /// Portföyü bir talebe göre puanlar. Ön koşullar: işlem türü, emlak tipi, il ve en yüksek
    /// bütçeyi en çok %10 aşan fiyat. Puanlar: ilçe/mahalle 30, bütçe 20, oda 15, m² 10, bina
    /// yaşı 10, site 5, eşyalı 5, kredi 5; talebin boş bıraktığı kriter tam puan alır.
    /// "Zemin kat olmasın" ihlal edilirse 10 puan düşer.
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

    /// <summary>İşlem ailesi: devren_ türleri yalın tür sayılır.</summary>
    private static string IslemAilesi(string kod) => kod.Replace("devren_", string.Empty);

    /// <summary>Talep için puanı en az alt sınır (varsayılan eşik) olan uygun portföyler, en iyisi önce.</summary>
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

    /// <summary>Portföy için puanı en az alt sınır (varsayılan eşik) olan uygun aktif talepler, en iyisi önce.</summary>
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

    /// <summary>Bir (talep, portföy) çiftinin eşleşme satırı ya da null.</summary>
    public static Kayit? EslesmeBul(Uygulama app, long talepId, long portfoyId) =>
        app.Db.Satir("SELECT * FROM `eslesme` WHERE `talep_id` = ? AND `portfoy_id` = ? ORDER BY `id` LIMIT 1", talepId, portfoyId);

    /// <summary>
    /// Portföye eşikte uyan aktif talepler için eşleşme bildirimleri (durum yeni) oluşturur. Fiyat
    /// düşüşünde gönderilmiş ya da ilgilenilmemiş eşleşmeler neden fiyat_dususu ile yeni olarak
    /// yeniden açılır, bekleyenler bu nedeni alır; kapanmış ve teklif verilmişlere dokunulmaz.
    /// Oluşturulan ya da yeniden açılan bildirim sayısını döndürür.
    /// </summary>
    public static int EslestirPortfoy(Uygulama app, long portfoyId, string neden)
    {
        var portfoy = app.Db.Satir("SELECT * FROM `portfoy` WHERE `id` = ?", portfoyId);
        if (portfoy is null) return 0;
        var adet = 0;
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
        return adet;
    }

    /// <summary>
    /// Aktif bir talebe eşikte uyan portföyler için eşleşme bildirimleri oluşturur; zaten satırı
    /// olan çiftler atlanır. Talepten tetiklenen satırlar neden yeni_talep taşır.
    /// Oluşturulan bildirim sayısını döndürür.
    /// </summary>
    public static int EslestirTalep(Uygulama app, long talepId)
    {
        var talep = app.Db.Satir("SELECT * FROM `talep` WHERE `id` = ?", talepId);
        if (talep is null) return 0;
        var adet = 0;
        foreach (var (portfoy, _) in TalepIcinPortfoyler(app, talep))
        {
            if (EslesmeBul(app, talepId, portfoy.Id) is not null) continue;
            app.Kaydet("eslesme", new Kayit
            {
                ["talep_id"] = talepId, ["portfoy_id"] = portfoy.Id, ["durum"] = "yeni", ["neden"] = "yeni_talep",
            }, null, null, KaydetSecenek.DenetimsizSecenek);
            adet++;
        }
        return adet;
    }

    /// <summary>
    /// Portföylerin talebin müşterisine bir kanaldan gönderildiğini kaydeder: her çiftin eşleşmesi
    /// (yoksa oluşturulur) kanal ve gönderim zamanıyla gonderildi olur (teklif verilmiş eşleşme
    /// durumunu korur; daha önce gönderilmiş eşleşme ilk kanalını ve zamanını korur), tamamlanmış
    /// bir aktivite işlenir ve temas zamanı güncellenir.
    /// Kaydedilen portföy sayısını döndürür.
    /// </summary>
    public static int GonderimKaydet(Uygulama app, long talepId, IEnumerable<long> portfoyIdleri, string kanal)
    {
        var talep = app.Db.Satir("SELECT * FROM `talep` WHERE `id` = ?", talepId) ?? throw new Hata("Talep bulunamadı.");
        var numaralar = new List<string>();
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
        if (numaralar.Count == 0) return 0;

        var kanalAdi = app.Goster("eslesme", "gonderim_kanali", kanal);
        app.Kaydet("aktivite", new Kayit
        {
            ["baslik"] = Tr.Kisalt("Portföy gönderimi (" + kanalAdi + "): " + string.Join(", ", numaralar), 150),
            ["tur"] = kanal switch { "whatsapp" => "whatsapp", "telefon" => "arama", _ => "diger" },
            ["baslangic"] = Tr.Simdi(),
            ["durum"] = "tamamlandi",
            ["musteri_id"] = talep.TamVeyaNull("musteri_id"),
            ["talep_id"] = talepId,
            ["danisman_id"] = BenimDanisman(app) ?? talep.TamVeyaNull("sorumlu_danisman_id"),
            ["sonuc_notu"] = numaralar.Count + " portföy gönderildi (" + kanalAdi + ", talep " + talep.Metin("talep_no") + "): " + string.Join(", ", numaralar) + ".",
        }, null, null, KaydetSecenek.SessizSecenek);
        return numaralar.Count;
    }

    /// <summary>
    /// Portföy satıldı/kiralandı: eşleşmeleri kapanır, açık teklifleri reddedilir ve imzalı yetki
    /// sözleşmeleri sonuçlandırılır (sonuclandi), ardından yetkisi yenilenir.
    /// </summary>
    public static void PortfoyKapandi(Uygulama app, Kayit portfoy)
    {
        var pid = portfoy.Id;
        app.Db.Sorgu("UPDATE `eslesme` SET `durum` = 'kapandi' WHERE `portfoy_id` = ? AND COALESCE(`durum`, '') <> 'kapandi'", pid);
        app.Db.Sorgu("UPDATE `teklif` SET `durum` = 'red' WHERE `portfoy_id` = ? AND `durum` IN ('verildi', 'mal_sahibine_iletildi', 'karsi_teklif')", pid);
        app.Db.Sorgu("UPDATE `yetki_sozlesmesi` SET `durum` = 'sonuclandi' WHERE `portfoy_id` = ? AND `durum` = 'imzali'", pid);
        PortfoyYetkiYenile(app, pid);
    }
}
