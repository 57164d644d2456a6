using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CY.Arayuz;

namespace CY.Veri;

/// <summary>The application object: data access, current user, settings, hooks.</summary>
public sealed class Uygulama : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
    private const int SifreTur = 100_000;
    private static readonly string[] OrtakKolonlar = { "id", "olusturma", "olusturan_id" };

    private int _sessiz;
    private int _gorunumDerinlik;

    public Uygulama(ArayuzSektoru sektor, string dosyaYolu)
    {
        Sektor = sektor;
        DbDosyasi = Path.GetFullPath(dosyaYolu);
        VeriKlasoru = Path.GetDirectoryName(DbDosyasi) ?? Directory.GetCurrentDirectory();
        Directory.CreateDirectory(VeriKlasoru);
        Sema = Sema.Yukle();
        Kimlik = new Kimlik(Sema);
        Motor = new Motor();
        Davranis = new Davranis();
        Db = new Db(DbDosyasi);
        TablolariKur();
        sektor.Davranislar(Davranis);
    }

    public ArayuzSektoru Sektor { get; }
    public Davranis Davranis { get; }
    public Sema Sema { get; }
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public Motor Motor { get; }
    /// <summary>Folder of the database file; attachments live under it.</summary>
    public string VeriKlasoru { get; }
    public string DbDosyasi { get; }

    /// <summary>(tur, metin); tur ∈ basari, hata, uyari, bilgi.</summary>
    public event Action<string, string>? Bildirildi;
    /// <summary>Notifications raised while no handler was attached.</summary>
    public List<(string Tur, string Metin)> BekleyenBildirimler { get; } = new();

    public void Dispose() => Db.Dispose();

    // ------------------------------------------------------------------ tables

    private void TablolariKur()
    {
        Db.Islem(() =>
        {
            TabloKur("kullanici", new (string, string)[]
            {
                ("ad", "TEXT"), ("eposta", "TEXT"), ("sifre_ozet", "TEXT"), ("tuz", "TEXT"), ("rol", "TEXT"), ("aktif", "INTEGER"),
            });
            Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
            TabloKur("sistem_kayit", new (string, string)[]
            {
                ("tarih", "TEXT"), ("kullanici_ad", "TEXT"), ("varlik", "TEXT"), ("kayit_id", "INTEGER"), ("islem", "TEXT"), ("ozet", "TEXT"),
            });
            Db.Sorgu("CREATE INDEX IF NOT EXISTS `ix_sistem_kayit_varlik` ON `sistem_kayit` (`varlik`, `kayit_id`)");
            foreach (var v in Sema.Varliklar)
            {
                TabloKur(v.Ad, v.Kolonlar.Where(a => !OrtakKolonlar.Contains(a.Ad)).Select(a => (a.Ad, a.KolonTipi)));
                foreach (var a in v.Kolonlar.Where(a => a.Tip == "ref"))
                    Db.Sorgu($"CREATE INDEX IF NOT EXISTS `ix_{v.Ad}_{a.Ad}` ON `{v.Ad}` (`{a.Ad}`)");
            }
        });
    }

    private void TabloKur(string tablo, IEnumerable<(string Ad, string Tip)> kolonlar)
    {
        var liste = kolonlar.ToList();
        var sb = new StringBuilder($"CREATE TABLE IF NOT EXISTS `{tablo}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `olusturma` TEXT, `olusturan_id` INTEGER");
        foreach (var (ad, tip) in liste) sb.Append($", `{ad}` {tip}");
        Db.Sorgu(sb.Append(')').ToString());
        var var_ = new HashSet<string>(Db.Kolonlar(tablo), StringComparer.OrdinalIgnoreCase);
        foreach (var (ad, tip) in liste.Prepend(("olusturan_id", "INTEGER")).Prepend(("olusturma", "TEXT")))
            if (!var_.Contains(ad))
                Db.Sorgu($"ALTER TABLE `{tablo}` ADD COLUMN `{ad}` {tip}");
    }

    // ------------------------------------------------------------------ schema

    /// <summary>Entity definition; throws Hata for an unknown name.</summary>
    public VarlikTanimi Varlik(string ad) => Sema.Bul(ad) ?? throw new Hata($"Tanımsız varlık: {ad}");

    // ------------------------------------------------------------------ save

    /// <summary>
    /// Inserts (id null) or updates record id: merge over the stored row → defaults → KaydetOnce →
    /// formulas → validation → numbering → write (with line items) → change log → KaydetSonra.
    /// </summary>
    public long Kaydet(string varlik, Kayit kayit, long? id = null, List<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        secenek ??= new KaydetSecenek();
        var v = Varlik(varlik);
        if (secenek.Sessiz) _sessiz++;
        try
        {
            return KaydetIc(v, kayit, id is > 0 ? id : null, kalemler, secenek);
        }
        finally
        {
            if (secenek.Sessiz) _sessiz--;
        }
    }

    private long KaydetIc(VarlikTanimi v, Kayit kayit, long? id, List<Kayit>? kalemler, KaydetSecenek secenek)
    {
        Kayit? eski = null;
        if (id is long mevcut)
        {
            eski = HamBul(v, mevcut) ?? throw new Hata($"{v.Etiket} kaydı bulunamadı (#{mevcut}).");
            // stored values in the same shape as the merged ones (REAL → decimal), so hooks compare like with like
            foreach (var a in v.Kolonlar)
                if (eski.ContainsKey(a.Ad)) eski[a.Ad] = Normal(a, eski[a.Ad]);
        }
        bool yeni = eski is null;

        // merge
        var k = eski?.Kopya() ?? new Kayit();
        foreach (var (alan, deger) in kayit)
        {
            if (alan == "id") continue;
            k[alan] = v.Alanlar.TryGetValue(alan, out var a) ? Normal(a, deger) : deger;
        }
        if (!yeni) k["id"] = id!.Value;
        else k.Remove("id");

        // defaults
        if (yeni)
        {
            if (Davranis.Varsayilanlar.TryGetValue(v.Ad, out var vs))
                foreach (var (alan, f) in vs)
                    if (Cevir.NullVeyaBos(k[alan]))
                    {
                        var d = f(this);
                        if (d is not null) k[alan] = v.Alanlar.TryGetValue(alan, out var a) ? Normal(a, d) : d;
                    }
            foreach (var a in v.Kolonlar)
                if (a.Varsayilan is not null && Cevir.NullVeyaBos(k[a.Ad])) k[a.Ad] = Normal(a, a.Varsayilan);
        }

        // before-save hooks
        if (Davranis.KaydetOnceler.TryGetValue(v.Ad, out var onceler))
            foreach (var f in onceler) k = f(k, eski, this, kalemler) ?? k;
        if (!yeni) k["id"] = id!.Value;

        // normalise, formulas, validation
        foreach (var a in v.Kolonlar)
            if (k.ContainsKey(a.Ad)) k[a.Ad] = Normal(a, k[a.Ad]);
        if (yeni)
            foreach (var a in v.Kolonlar.Where(a => a.Tip == "evethayir"))
                if (k[a.Ad] is null) k[a.Ad] = 0L;
        Motor.FormulHesapla(v, k);

        VarlikTanimi? kv = v.KalemVarlik is null ? null : Sema.Bul(v.KalemVarlik);
        var hatalar = Dogrulama(v, k);
        if (kalemler is not null && kv is not null)
        {
            for (int i = 0; i < kalemler.Count; i++)
            {
                var s = kalemler[i];
                foreach (var a in kv.Kolonlar)
                    if (s.ContainsKey(a.Ad)) s[a.Ad] = Normal(a, s[a.Ad]);
                foreach (var a in kv.Kolonlar.Where(a => a.Tip == "evethayir"))
                    if (s[a.Ad] is null) s[a.Ad] = 0L;
                Motor.FormulHesapla(kv, s);
                foreach (var (alan, mesaj) in Dogrulama(kv, s, v.KalemBag ?? kv.KalemBag))
                    hatalar.TryAdd($"{kv.Ad}[{i}].{alan}", $"{i + 1}. satır: {mesaj}");
            }
        }
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

        // numbering
        if (yeni && v.NumaraAlani is { } no && Cevir.NullVeyaBos(k[no]))
            k[no] = YeniNumara(v);

        // write
        string simdi = Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
        long kayitId = Db.Islem(() =>
        {
            long yid;
            var kolonlar = v.Kolonlar.Where(a => !OrtakKolonlar.Contains(a.Ad) && k.ContainsKey(a.Ad)).ToList();
            if (yeni)
            {
                k["olusturma"] = simdi;
                k["olusturan_id"] = Kimlik.KullaniciId;
                var adlar = new List<string> { "olusturma", "olusturan_id" };
                var degerler = new List<object?> { simdi, Kimlik.KullaniciId };
                foreach (var a in kolonlar) { adlar.Add(a.Ad); degerler.Add(Yazilacak(a, k[a.Ad])); }
                Db.Sorgu($"INSERT INTO `{v.Ad}` ({string.Join(", ", adlar.Select(x => "`" + x + "`"))}) VALUES ({string.Join(", ", adlar.Select(_ => "?"))})", degerler.ToArray());
                yid = Db.SonEklenenId();
            }
            else
            {
                yid = id!.Value;
                if (kolonlar.Count > 0)
                {
                    var degerler = kolonlar.Select(a => Yazilacak(a, k[a.Ad])).ToList();
                    degerler.Add(yid);
                    Db.Sorgu($"UPDATE `{v.Ad}` SET {string.Join(", ", kolonlar.Select(a => "`" + a.Ad + "` = ?"))} WHERE `id` = ?", degerler.ToArray());
                }
            }
            if (kalemler is not null && kv is not null && v.KalemBag is { } bag)
                KalemleriYaz(kv, bag, yid, kalemler, simdi);
            return yid;
        });
        k["id"] = kayitId;

        // change log
        if (secenek.Denetim)
        {
            if (yeni) KayitEkle("ekle", v.Ad, kayitId, $"{v.Etiket} oluşturuldu: {GorunumAdi(v.Ad, kayitId)}");
            else
            {
                var ozet = DegisiklikOzeti(v, eski!, k);
                if (kalemler is not null && kv is not null)
                    ozet = (ozet.Length > 0 ? ozet + "; " : "") + $"{kv.CogulEtiket}: {kalemler.Count} satır";
                if (ozet.Length > 0) KayitEkle("guncelle", v.Ad, kayitId, ozet);
            }
        }

        // after-save hooks
        if (Davranis.KaydetSonralar.TryGetValue(v.Ad, out var sonralar))
            foreach (var a in sonralar) a(k, eski, this, kalemler);
        return kayitId;
    }

    private void KalemleriYaz(VarlikTanimi kv, string bag, long ustId, List<Kayit> kalemler, string simdi)
    {
        var eskiIdler = new HashSet<long>(Db.KolonTam($"SELECT `id` FROM `{kv.Ad}` WHERE `{bag}` = ?", ustId));
        Db.Sorgu($"DELETE FROM `{kv.Ad}` WHERE `{bag}` = ?", ustId);
        var kolonlar = kv.Kolonlar.Where(a => !OrtakKolonlar.Contains(a.Ad) && a.Ad != bag).ToList();
        foreach (var s in kalemler)
        {
            var adlar = new List<string>();
            var degerler = new List<object?>();
            long sid = s.Id;
            if (sid > 0 && eskiIdler.Contains(sid)) { adlar.Add("id"); degerler.Add(sid); }
            adlar.Add(bag); degerler.Add(ustId);
            adlar.Add("olusturma"); degerler.Add(s.MetinVeyaNull("olusturma") ?? simdi);
            adlar.Add("olusturan_id"); degerler.Add(s.TamVeyaNull("olusturan_id") ?? Kimlik.KullaniciId);
            foreach (var a in kolonlar.Where(a => s.ContainsKey(a.Ad))) { adlar.Add(a.Ad); degerler.Add(Yazilacak(a, s[a.Ad])); }
            Db.Sorgu($"INSERT INTO `{kv.Ad}` ({string.Join(", ", adlar.Select(x => "`" + x + "`"))}) VALUES ({string.Join(", ", adlar.Select(_ => "?"))})", degerler.ToArray());
            s["id"] = Db.SonEklenenId();
            s[bag] = ustId;
        }
    }

    /// <summary>Next record number: prefix-year-sequence, e.g. PF-2026-0001.</summary>
    private string YeniNumara(VarlikTanimi v)
    {
        var onek = $"{(string.IsNullOrEmpty(v.NumaraOnEki) ? v.Ad.ToUpperInvariant() : v.NumaraOnEki)}-{Saat.Bugun.Year.ToString(Inv)}-";
        long son = Db.DegerTam(
            $"SELECT COALESCE(MAX(CAST(SUBSTR(`{v.NumaraAlani}`, ?) AS INTEGER)), 0) FROM `{v.Ad}` WHERE `{v.NumaraAlani}` LIKE ?",
            onek.Length + 1, onek + "%");
        return onek + (son + 1).ToString("0000", Inv);
    }

    /// <summary>Value as written to the column (decimal → double for REAL, bool → 0/1).</summary>
    private static object? Yazilacak(Alan a, object? d) => d switch
    {
        null => null,
        decimal m when a.KolonTipi == "REAL" => (double)m,
        bool b => b ? 1L : 0L,
        string s when s.Length == 0 && a.KolonTipi != "TEXT" => null,
        _ => d,
    };

    /// <summary>Brings a value to the field's stored form; unparseable input stays as it is for validation.</summary>
    private static object? Normal(Alan a, object? d)
    {
        if (d is null || d is DBNull) return null;
        switch (a.Tip)
        {
            case "tam":
            case "ref":
            case "evethayir":
            case "para":
            case "ondalik":
            case "tarih":
            case "tarihsaat":
            case "coklusecim":
                if (d is string s && s.Trim().Length == 0) return null;
                var x = Alan.GirdidenAl(a, d);
                // a number given as text that GirdidenAl could not read stays as text
                return x;
            default:
                return d switch
                {
                    string t => t,
                    DateTime dt => dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
                    bool b => b ? "1" : "0",
                    IFormattable f => f.ToString(null, Inv),
                    _ => d.ToString(),
                };
        }
    }

    private static bool TarihMi(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", Inv, DateTimeStyles.None, out _);

    private static bool TarihSaatMi(string s) =>
        DateTime.TryParseExact(s, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" }, Inv, DateTimeStyles.None, out _);

    /// <summary>Per-field validation messages (required, numbers, dates, choice codes).</summary>
    private Dictionary<string, string> Dogrulama(VarlikTanimi v, Kayit k, string? haricAlan = null)
    {
        var h = new Dictionary<string, string>();
        foreach (var a in v.Kolonlar)
        {
            if (OrtakKolonlar.Contains(a.Ad) || a.Ad == haricAlan) continue;
            var d = k[a.Ad];
            bool bos = d is null || (d is string s0 && s0.Trim().Length == 0);
            if (bos)
            {
                if (a.Zorunlu && string.IsNullOrEmpty(a.Formul)) h[a.Ad] = $"{a.Etiket} zorunludur.";
                continue;
            }
            switch (a.Tip)
            {
                case "tam":
                case "ref":
                case "evethayir":
                    if (d is not long) h[a.Ad] = $"{a.Etiket} bir tam sayı olmalıdır.";
                    break;
                case "para":
                case "ondalik":
                    if (d is not decimal) h[a.Ad] = $"{a.Etiket} bir sayı olmalıdır.";
                    break;
                case "tarih":
                    if (d is not string t1 || !TarihMi(t1)) h[a.Ad] = $"{a.Etiket} geçerli bir tarih olmalıdır.";
                    break;
                case "tarihsaat":
                    if (d is not string t2 || !TarihSaatMi(t2)) h[a.Ad] = $"{a.Etiket} geçerli bir tarih ve saat olmalıdır.";
                    break;
                case "secim":
                    if (!a.SaltOkunur && a.Secenekler.Count > 0 && a.SecenekBul(Cevir.Metin(d)) is null)
                        h[a.Ad] = $"{a.Etiket}: geçersiz seçim \"{Cevir.Metin(d)}\".";
                    break;
                case "coklusecim":
                    if (!a.SaltOkunur && a.Secenekler.Count > 0)
                    {
                        var yanlis = Cevir.Metin(d).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Where(x => a.SecenekBul(x) is null).ToList();
                        if (yanlis.Count > 0) h[a.Ad] = $"{a.Etiket}: geçersiz seçim \"{string.Join(", ", yanlis)}\".";
                    }
                    break;
            }
        }
        return h;
    }

    /// <summary>"Etiket: eski → yeni; …" over the changed visible fields.</summary>
    private string DegisiklikOzeti(VarlikTanimi v, Kayit eski, Kayit yeni)
    {
        var parcalar = new List<string>();
        foreach (var a in v.Kolonlar)
        {
            if (OrtakKolonlar.Contains(a.Ad) || a.Gizli || a.SaltOkunur || !yeni.ContainsKey(a.Ad)) continue;
            if (Ayni(a, eski[a.Ad], yeni[a.Ad])) continue;
            if (a.Tip == "uzunmetin") { parcalar.Add($"{a.Etiket} değişti"); continue; }
            parcalar.Add($"{a.Etiket}: {OzetDegeri(a, eski[a.Ad])} → {OzetDegeri(a, yeni[a.Ad])}");
        }
        return string.Join("; ", parcalar);
    }

    private static bool Ayni(Alan a, object? x, object? y)
    {
        switch (a.KolonTipi)
        {
            case "INTEGER": return Cevir.TamVeyaNull(x) == Cevir.TamVeyaNull(y) && (Cevir.TamVeyaNull(x) is not null || Cevir.Metin(x) == Cevir.Metin(y));
            case "REAL":
                var m = Cevir.OndalikVeyaNull(x);
                var n = Cevir.OndalikVeyaNull(y);
                return m is null || n is null ? m is null && n is null : Math.Round(m.Value, 6) == Math.Round(n.Value, 6);
            default: return Cevir.Metin(x) == Cevir.Metin(y);
        }
    }

    private string OzetDegeri(Alan a, object? d)
    {
        if (d is null || (d is string s && s.Trim().Length == 0)) return "—";
        string m = a.Tip switch
        {
            "para" => Tr.ParaBicim(d),
            "ondalik" => Cevir.Ondalik(d).ToString("#,0.####", TrKultur),
            "tarih" => Tr.TarihBicim(d),
            "tarihsaat" => Tr.TarihSaatBicim(d),
            "evethayir" => Cevir.Bool(d) ? "Evet" : "Hayır",
            "secim" or "coklusecim" or "ref" => SecimGoster(a, d),
            _ => Cevir.Metin(d),
        };
        m = m.Replace(';', ',').Replace("→", "->").Replace('\n', ' ').Replace("\r", "").Trim();
        if (m.Length > 80) m = m[..77] + "...";
        return m.Length == 0 ? "—" : m;
    }

    // ------------------------------------------------------------------ delete

    /// <summary>SilOnce hooks (may throw Hata) → delete the row and its line items → SilSonra hooks.</summary>
    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        var k = HamBul(v, id) ?? throw new Hata($"{v.Etiket} kaydı bulunamadı (#{id}).");
        if (Davranis.SilOnceler.TryGetValue(v.Ad, out var onceler))
            foreach (var a in onceler) a(k, this);
        var ad = GorunumAdi(v.Ad, id);
        Db.Islem(() =>
        {
            if (v.KalemVarlik is { } kalem && v.KalemBag is { } bag && Sema.Bul(kalem) is not null)
                Db.Sorgu($"DELETE FROM `{kalem}` WHERE `{bag}` = ?", id);
            Db.Sorgu($"DELETE FROM `{v.Ad}` WHERE `id` = ?", id);
        });
        KayitEkle("sil", v.Ad, id, $"{v.Etiket} silindi: {ad}");
        if (Davranis.SilSonralar.TryGetValue(v.Ad, out var sonralar))
            foreach (var a in sonralar) a(k, this);
    }

    // ------------------------------------------------------------------ read

    private Kayit? HamBul(VarlikTanimi v, long id) => Db.Satir($"SELECT * FROM `{v.Ad}` WHERE `id` = ?", id);

    /// <summary>The record with its virtual fields; null when absent.</summary>
    public Kayit? Bul(string varlik, long id)
    {
        var v = Varlik(varlik);
        var k = HamBul(v, id);
        if (k is not null) SanalEkle(v.Ad, k);
        return k;
    }

    /// <summary>Adds the entity's d.Sanal fields to a row read otherwise.</summary>
    public void SanalEkle(string varlik, Kayit k)
    {
        if (Davranis.Sanallar.TryGetValue(varlik, out var s))
            foreach (var (alan, f) in s) k[alan] = f(k, this);
    }

    private bool SanalMi(VarlikTanimi v, string alan) =>
        !v.KolonMu(alan) && !OrtakKolonlar.Contains(alan) && Davranis.Sanallar.TryGetValue(v.Ad, out var s) && s.ContainsKey(alan);

    /// <summary>Rows matching the filter, with virtual fields. siralama: "alan [ASC|DESC], ..." (may name virtual fields).</summary>
    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? siralama = null, int? limit = null)
    {
        var v = Varlik(varlik);
        // filters on virtual fields are applied in memory
        Kosul? sqlKosul = kosul;
        var bellekKosul = new List<(string Alan, string Op, object? Deger)>();
        if (kosul is not null && kosul.Keys.Any(a => SanalMi(v, Kosul.Ayir(a).Alan)))
        {
            sqlKosul = new Kosul();
            foreach (var (anahtar, deger) in kosul)
            {
                var (alan, op) = Kosul.Ayir(anahtar);
                if (SanalMi(v, alan)) bellekKosul.Add((alan, op, deger));
                else sqlKosul[anahtar] = deger;
            }
        }
        var sirala = SiralamaCoz(siralama ?? v.Siralama ?? "id DESC");
        bool sqlSira = sirala.All(s => !SanalMi(v, s.Alan));
        bool sqlLimit = sqlSira && bellekKosul.Count == 0;
        var (where, degerler) = Kosul.Sql(sqlKosul);
        var sql = new StringBuilder($"SELECT * FROM `{v.Ad}`").Append(where);
        if (sqlSira && sirala.Count > 0)
            sql.Append(" ORDER BY ").Append(string.Join(", ", sirala.Select(s => Kosul.Ad(s.Alan) + (s.Azalan ? " DESC" : " ASC"))));
        if (sqlLimit && limit is > 0) sql.Append(" LIMIT ").Append(limit.Value.ToString(Inv));
        var satirlar = Db.Satirlar(sql.ToString(), degerler);
        foreach (var k in satirlar) SanalEkle(v.Ad, k);
        IEnumerable<Kayit> sonuc = satirlar;
        if (bellekKosul.Count > 0) sonuc = sonuc.Where(k => bellekKosul.All(c => Uyar(k[c.Alan], c.Op, c.Deger)));
        if (!sqlSira)
        {
            IOrderedEnumerable<Kayit>? sirali = null;
            foreach (var (alan, azalan) in sirala)
            {
                Func<Kayit, object?> anahtar = k => SiraAnahtari(k[alan]);
                sirali = sirali is null
                    ? (azalan ? sonuc.OrderByDescending(anahtar, SiraKarsilastirici.Ornek) : sonuc.OrderBy(anahtar, SiraKarsilastirici.Ornek))
                    : (azalan ? sirali.ThenByDescending(anahtar, SiraKarsilastirici.Ornek) : sirali.ThenBy(anahtar, SiraKarsilastirici.Ornek));
            }
            if (sirali is not null) sonuc = sirali;
        }
        if (!sqlLimit && limit is > 0) sonuc = sonuc.Take(limit.Value);
        return sonuc as List<Kayit> ?? sonuc.ToList();
    }

    private static List<(string Alan, bool Azalan)> SiralamaCoz(string siralama)
    {
        var l = new List<(string, bool)>();
        foreach (var parca in siralama.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = parca.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var alan = p[0].Trim('`');
            bool azalan = p.Length > 1 && p[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
            l.Add((alan, azalan));
        }
        return l;
    }

    private static object? SiraAnahtari(object? d) => d switch
    {
        null => null,
        string s => s,
        bool b => b ? 1m : 0m,
        _ => Cevir.OndalikVeyaNull(d) is decimal m ? m : Cevir.Metin(d),
    };

    private sealed class SiraKarsilastirici : IComparer<object?>
    {
        public static readonly SiraKarsilastirici Ornek = new();
        public int Compare(object? x, object? y)
        {
            if (x is null) return y is null ? 0 : -1;
            if (y is null) return 1;
            if (x is decimal a && y is decimal b) return a.CompareTo(b);
            return string.CompareOrdinal(Cevir.Metin(x), Cevir.Metin(y));
        }
    }

    private static bool Uyar(object? deger, string op, object? hedef)
    {
        if (hedef is System.Collections.IEnumerable liste && hedef is not string)
        {
            bool icinde = liste.Cast<object?>().Any(h => SiraKarsilastirici.Ornek.Compare(SiraAnahtari(deger), SiraAnahtari(h)) == 0);
            return op == "!=" ? !icinde : icinde;
        }
        if (hedef is null) return op == "!=" ? deger is not null : deger is null;
        if (deger is null) return false;
        int c = SiraKarsilastirici.Ornek.Compare(SiraAnahtari(deger), SiraAnahtari(hedef));
        return op switch
        {
            "!=" => c != 0,
            ">" => c > 0,
            ">=" => c >= 0,
            "<" => c < 0,
            "<=" => c <= 0,
            _ => c == 0,
        };
    }

    public long Say(string varlik, Kosul? kosul = null)
    {
        var v = Varlik(varlik);
        if (kosul is not null && kosul.Keys.Any(a => SanalMi(v, Kosul.Ayir(a).Alan)))
            return Listele(varlik, kosul).Count;
        var (where, degerler) = Kosul.Sql(kosul);
        return Db.DegerTam($"SELECT COUNT(*) FROM `{v.Ad}`{where}", degerler);
    }

    /// <summary>Sum of a field over the matching rows.</summary>
    public decimal Topla(string varlik, string alan, Kosul? kosul = null)
    {
        var v = Varlik(varlik);
        if (SanalMi(v, alan) || (kosul is not null && kosul.Keys.Any(a => SanalMi(v, Kosul.Ayir(a).Alan))))
            return Listele(varlik, kosul).Sum(k => k.Ondalik(alan));
        var (where, degerler) = Kosul.Sql(kosul);
        return Db.DegerOndalik($"SELECT COALESCE(SUM({Kosul.Ad(alan)}), 0) FROM `{v.Ad}`{where}", degerler);
    }

    /// <summary>Line items (child rows) of a record, in id order, with their virtual fields.</summary>
    public List<Kayit> Kalemler(string varlik, long id)
    {
        var v = Varlik(varlik);
        if (v.KalemVarlik is not { } kalem || v.KalemBag is not { } bag) return new List<Kayit>();
        var l = Db.Satirlar($"SELECT * FROM `{kalem}` WHERE `{bag}` = ? ORDER BY `id`", id);
        foreach (var k in l) SanalEkle(kalem, k);
        return l;
    }

    /// <summary>Display name from the entity's template; "" when the record does not exist.</summary>
    public string GorunumAdi(string varlik, long id)
    {
        var v = Sema.Bul(varlik);
        if (v is null || id <= 0) return "";
        var k = HamBul(v, id);
        if (k is null) return "";
        return GorunumAdi(v, k);
    }

    /// <summary>Display name of a row already read.</summary>
    public string GorunumAdi(VarlikTanimi v, Kayit k)
    {
        string sonuc;
        if (string.IsNullOrEmpty(v.Gorunum)) sonuc = "";
        else
        {
            var sb = new StringBuilder();
            var t = v.Gorunum;
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] == '{')
                {
                    int j = t.IndexOf('}', i);
                    if (j > i)
                    {
                        var alan = t[(i + 1)..j];
                        var d = k[alan];
                        if (v.Alanlar.TryGetValue(alan, out var a) && a.Tip is "secim" or "coklusecim" or "ref")
                        {
                            // a reference inside a template shows the referenced record's name (one level only)
                            if (a.Tip == "ref" && _gorunumDerinlik > 0) sb.Append(Cevir.Metin(d));
                            else
                            {
                                _gorunumDerinlik++;
                                try { sb.Append(SecimGoster(a, d)); }
                                finally { _gorunumDerinlik--; }
                            }
                        }
                        else sb.Append(Cevir.Metin(d));
                        i = j;
                        continue;
                    }
                }
                sb.Append(t[i]);
            }
            sonuc = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '-', '·', '—', ',');
        }
        return sonuc.Length > 0 ? sonuc : $"{v.Etiket} #{k.Id.ToString(Inv)}";
    }

    /// <summary>Display text of a value: choice label(s), a reference's display name, otherwise the text.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (deger is null || deger is DBNull) return "";
        var v = Sema.Bul(varlik);
        if (v is null || !v.Alanlar.TryGetValue(alan, out var a)) return Cevir.Metin(deger);
        return SecimGoster(a, deger);
    }

    private string SecimGoster(Alan a, object? deger)
    {
        if (deger is null) return "";
        switch (a.Tip)
        {
            case "secim":
            {
                var kod = Cevir.Metin(deger);
                return a.SecenekBul(kod)?.Etiket ?? kod;
            }
            case "coklusecim":
                return string.Join(", ", Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(kod => a.SecenekBul(kod)?.Etiket ?? kod));
            case "ref":
            {
                var rid = Cevir.Tam(deger);
                if (rid <= 0 || a.Referans is null) return "";
                var ad = GorunumAdi(a.Referans, rid);
                return ad.Length > 0 ? ad : "#" + rid.ToString(Inv);
            }
            case "evethayir":
                return Cevir.Bool(deger) ? "Evet" : "Hayır";
            default:
                return Cevir.Metin(deger);
        }
    }

    // ------------------------------------------------------------------ settings

    public string? Ayar(string anahtar) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar);

    public string? Ayar(string anahtar, string varsayilan) => Ayar(anahtar) ?? varsayilan;

    /// <summary>Writes a setting; null removes it.</summary>
    public void AyarYaz(string anahtar, string? deger)
    {
        if (deger is null) Db.Sorgu("DELETE FROM `ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);
    }

    private string? SektorHam(string anahtar)
    {
        var m = Ayar("sektor_" + anahtar);
        return string.IsNullOrWhiteSpace(m) ? null : m;
    }

    /// <summary>Setting "sektor_"+anahtar: numbers come back as long/decimal when the default (or the schema type) is numeric.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan = null)
    {
        var tanim = Sema.Ayar(anahtar);
        var ham = SektorHam(anahtar);
        if (ham is null)
        {
            if (varsayilan is not null) return varsayilan;
            if (tanim is null) return null;
            ham = tanim.Varsayilan;
        }
        bool sayisal = varsayilan is int or long or decimal or double or float || tanim?.Tip is "tam" or "ondalik" or "para";
        if (!sayisal) return ham;
        var s = Alan.SayiAl(ham);
        if (s is null) return varsayilan ?? ham;
        if (varsayilan is int or long || (varsayilan is null && tanim?.Tip == "tam")) return s.Value == Math.Truncate(s.Value) ? (long)s.Value : s.Value;
        return s.Value;
    }

    public long SektorAyarTam(string anahtar, long? varsayilan = null)
    {
        var s = Alan.SayiAl(SektorHam(anahtar));
        if (s is not null) return (long)Math.Round(s.Value, MidpointRounding.AwayFromZero);
        if (varsayilan is not null) return varsayilan.Value;
        var t = Alan.SayiAl(Sema.Ayar(anahtar)?.Varsayilan);
        return t is null ? 0 : (long)Math.Round(t.Value, MidpointRounding.AwayFromZero);
    }

    public decimal SektorAyarOndalik(string anahtar, decimal? varsayilan = null)
    {
        var s = Alan.SayiAl(SektorHam(anahtar));
        if (s is not null) return s.Value;
        if (varsayilan is not null) return varsayilan.Value;
        return Alan.SayiAl(Sema.Ayar(anahtar)?.Varsayilan) ?? 0m;
    }

    public string SektorAyarMetin(string anahtar, string? varsayilan = null) =>
        Ayar("sektor_" + anahtar) ?? varsayilan ?? Sema.Ayar(anahtar)?.Varsayilan ?? "";

    // ------------------------------------------------------------------ users

    private static (string Ozet, string Tuz) SifreOzeti(string sifre, byte[]? tuz = null)
    {
        tuz ??= RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sifre), tuz, SifreTur, HashAlgorithmName.SHA256, 32);
        return (Convert.ToBase64String(ozet), Convert.ToBase64String(tuz));
    }

    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol)
    {
        ad = (ad ?? "").Trim();
        eposta = (eposta ?? "").Trim();
        if (ad.Length == 0) throw new Hata("Ad soyad zorunludur.");
        if (eposta.Length == 0 || !eposta.Contains('@')) throw new Hata("Geçerli bir e-posta adresi girin.");
        if (string.IsNullOrEmpty(sifre) || sifre.Length < 4) throw new Hata("Şifre en az 4 karakter olmalıdır.");
        if (string.IsNullOrWhiteSpace(rol)) throw new Hata("Rol seçilmelidir.");
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE LOWER(`eposta`) = LOWER(?)", eposta) > 0)
            throw new Hata($"{eposta} adresiyle bir kullanıcı zaten var.");
        var (ozet, tuz) = SifreOzeti(sifre);
        Db.Sorgu("INSERT INTO `kullanici` (`olusturma`, `olusturan_id`, `ad`, `eposta`, `sifre_ozet`, `tuz`, `rol`, `aktif`) VALUES (?, ?, ?, ?, ?, ?, ?, 1)",
            Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv), Kimlik.KullaniciId, ad, eposta, ozet, tuz, rol.Trim());
        return Db.SonEklenenId();
    }

    /// <summary>User's name; "" when unknown.</summary>
    public string KullaniciAdi(long? kullaniciId)
    {
        if (kullaniciId is not > 0) return "";
        return Db.DegerMetin("SELECT `ad` FROM `kullanici` WHERE `id` = ?", kullaniciId.Value) ?? "";
    }

    /// <summary>Signs in an active user; false when the e-mail or password is wrong.</summary>
    public bool Giris(string eposta, string sifre)
    {
        var u = Db.Satir("SELECT * FROM `kullanici` WHERE LOWER(`eposta`) = LOWER(?) AND `aktif` = 1", (eposta ?? "").Trim());
        if (u is null) return false;
        byte[] tuz;
        byte[] kayitli;
        try
        {
            tuz = Convert.FromBase64String(u.Metin("tuz"));
            kayitli = Convert.FromBase64String(u.Metin("sifre_ozet"));
        }
        catch (FormatException) { return false; }
        var ozet = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sifre ?? ""), tuz, SifreTur, HashAlgorithmName.SHA256, 32);
        if (!CryptographicOperations.FixedTimeEquals(ozet, kayitli)) return false;
        Kimlik.Ata(u.Id, u.Metin("ad"), u.Metin("eposta"), u.Metin("rol"));
        return true;
    }

    public void Cikis() => Kimlik.Temizle();

    public long KullaniciSayisi() => Db.DegerTam("SELECT COUNT(*) FROM `kullanici`");

    /// <summary>id, ad, eposta, rol, aktif of every user.</summary>
    public List<Kayit> Kullanicilar() =>
        Db.Satirlar("SELECT `id`, `ad`, `eposta`, `rol`, `aktif` FROM `kullanici` ORDER BY `ad`").ToList();

    /// <summary>Changes a user's role and/or password (null leaves it unchanged).</summary>
    public void KullaniciGuncelle(long id, string? rol, string? yeniSifre)
    {
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `id` = ?", id) == 0) throw new Hata("Kullanıcı bulunamadı.");
        if (!string.IsNullOrWhiteSpace(rol))
        {
            if (rol != "yonetici" && Db.DegerMetin("SELECT `rol` FROM `kullanici` WHERE `id` = ?", id) == "yonetici"
                && Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `rol` = 'yonetici' AND `aktif` = 1") <= 1)
                throw new Hata("En az bir yönetici kalmalıdır.");
            Db.Sorgu("UPDATE `kullanici` SET `rol` = ? WHERE `id` = ?", rol.Trim(), id);
            if (Kimlik.KullaniciId == id) Kimlik.Ata(id, Kimlik.Ad, Kimlik.Eposta, rol.Trim());
        }
        if (!string.IsNullOrEmpty(yeniSifre))
        {
            if (yeniSifre.Length < 4) throw new Hata("Şifre en az 4 karakter olmalıdır.");
            var (ozet, tuz) = SifreOzeti(yeniSifre);
            Db.Sorgu("UPDATE `kullanici` SET `sifre_ozet` = ?, `tuz` = ? WHERE `id` = ?", ozet, tuz, id);
        }
    }

    // ------------------------------------------------------------------ misc

    /// <summary>Throws Hata with the message when the condition is false.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Hata(mesaj);
    }

    /// <summary>Writes an entry to the change log sistem_kayit.</summary>
    public void KayitEkle(string islem, string varlik, long? kayitId, string ozet)
    {
        var simdi = Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
        Db.Sorgu("INSERT INTO `sistem_kayit` (`olusturma`, `olusturan_id`, `tarih`, `kullanici_ad`, `varlik`, `kayit_id`, `islem`, `ozet`) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
            simdi, Kimlik.KullaniciId, simdi, string.IsNullOrEmpty(Kimlik.Ad) ? "Sistem" : Kimlik.Ad, varlik, kayitId, islem, ozet);
    }

    /// <summary>User notification; muted inside a quiet save, queued while nobody listens.</summary>
    public void Bildir(string tur, string metin)
    {
        if (_sessiz > 0) return;
        var h = Bildirildi;
        if (h is null) BekleyenBildirimler.Add((tur, metin));
        else h(tur, metin);
    }

    /// <summary>Full path of a stored attachment (relative to VeriKlasoru; absolute paths as they are).</summary>
    public string DosyaYolu(string kayitliYol)
    {
        if (string.IsNullOrWhiteSpace(kayitliYol)) return VeriKlasoru;
        return Path.IsPathRooted(kayitliYol) ? kayitliYol : Path.GetFullPath(Path.Combine(VeriKlasoru, kayitliYol));
    }

    public const string DemoEposta = "yonetici@demo.local";
    public const string DemoSifre = "Demo1234";

    /// <summary>Loads the demo into this (fresh) database and stays signed in as the manager.</summary>
    public void DemoYukle()
    {
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE LOWER(`eposta`) = ?", DemoEposta) == 0)
            KullaniciOlustur("Demo Yönetici", DemoEposta, DemoSifre, "yonetici");
        if (!Giris(DemoEposta, DemoSifre)) throw new Hata("Demo yöneticisiyle giriş yapılamadı.");
        AyarYaz("firma_adi", Sektor.DemoFirmaAdi);
        Davranis.DemoYukleyici?.Invoke(this);
        if (Kimlik.KullaniciId is null) Giris(DemoEposta, DemoSifre);
    }
}
