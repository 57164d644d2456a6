/*
 * Ties schema, database, hooks and current user into one application object. The constructor loads
 * the embedded schema, opens the database, creates or extends the tables, and then lets the sector
 * register its hooks in Davranis. Kaydet runs the save pipeline: it merges input into the stored
 * row, applies defaults, runs before-save hooks, normalises values and computes formulas through
 * Motor, validates, numbers, writes the row and its line items in one Db.Islem, logs the change
 * and runs after-save hooks. Reads (Bul, Listele, Kalemler) add virtual fields from
 * Davranis.Sanallar, and Goster and GorunumAdi turn stored values into display text. Kimlik holds
 * the signed-in user, whose id stamps new rows and log entries.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CY.Arayuz;

namespace CY.Veri;

/// <summary>The application object: data access, current user, settings, hooks.</summary>
public sealed class Uygulama : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Giris re-derives the hash with this count and no per-user count is stored, so changing it
    /// makes every existing password stop matching.
    /// </summary>
    private const int SifreTurSayisi = 100_000;

    /// <summary>
    /// A counter rather than a flag: a quiet save nested inside another quiet save does not unmute
    /// notifications when the inner one returns.
    /// </summary>
    private int _sessiz;

    public Uygulama(ArayuzSektoru sektor, string dosyaYolu)
    {
        Sektor = sektor;
        var dosya = Path.GetFullPath(dosyaYolu);
        VeriKlasoru = Path.GetDirectoryName(dosya)!;
        // The folder must exist before Db opens the file inside it.
        Directory.CreateDirectory(VeriKlasoru);
        Sema = Sema.Yukle();
        Kimlik = new Kimlik(Sema);
        Motor = new Motor();
        Davranis = new Davranis();
        Db = new Db(dosya);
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
            // The settings table uses its own key column and lacks the id, olusturma and
            // olusturan_id columns that TabloKur adds.
            Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
            TabloKur("sistem_kayit", new (string, string)[]
            {
                ("tarih", "TEXT"), ("kullanici_ad", "TEXT"), ("varlik", "TEXT"), ("kayit_id", "INTEGER"), ("islem", "TEXT"), ("ozet", "TEXT"),
            });
            Db.Sorgu("CREATE INDEX IF NOT EXISTS `ix_sistem_kayit_varlik` ON `sistem_kayit` (`varlik`, `kayit_id`)");
            foreach (var v in Sema.Varliklar)
            {
                // Only stored fields become columns. Each ref field also gets an index named
                // ix_<entity>_<field>.
                TabloKur(v.Ad, v.Kolonlar.Select(a => (a.Ad, a.KolonTipi)));
                foreach (var a in v.Kolonlar.Where(a => a.Tip == "ref"))
                    Db.Sorgu($"CREATE INDEX IF NOT EXISTS `ix_{v.Ad}_{a.Ad}` ON `{v.Ad}` (`{a.Ad}`)");
            }
        });
    }

    private void TabloKur(string tablo, IEnumerable<(string Ad, string Tip)> kolonlar)
    {
        var liste = kolonlar.ToList();
        // Every table made here starts with id, olusturma and olusturan_id; SatirEkle,
        // KullaniciOlustur and KayitEkle fill the last two.
        var sb = new StringBuilder($"CREATE TABLE IF NOT EXISTS `{tablo}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `olusturma` TEXT, `olusturan_id` INTEGER");
        foreach (var (ad, tip) in liste) sb.Append($", `{ad}` {tip}");
        Db.Sorgu(sb.Append(')').ToString());
        // columns added to the schema since the file was made
        var mevcutKolonlar = Db.Kolonlar(tablo);
        // Only missing names are added, with the schema's type. Removed fields and changed types
        // leave the existing table as it is.
        foreach (var (ad, tip) in liste.Where(k => !mevcutKolonlar.Contains(k.Ad)))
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
        // No options means a normal save: notifications shown and a change-log entry written.
        secenek ??= new KaydetSecenek();
        var v = Varlik(varlik);
        // The counter goes up before the save and comes back down in finally, so a Hata from
        // validation or a hook still restores it.
        if (secenek.Sessiz) _sessiz++;
        try
        {
            // An id of 0 or below is treated as an insert.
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
        // Input values override the stored ones, and fields missing from the input keep their
        // stored values, so a partial Kayit updates only those fields. An input "id" is ignored;
        // the id argument decides. Names unknown to the entity are kept raw for the hooks but
        // never reach the table, because the write uses Kolonlar.
        foreach (var (alan, deger) in kayit)
        {
            if (alan == "id") continue;
            k[alan] = v.Alanlar.TryGetValue(alan, out var a) ? Normal(a, deger) : deger;
        }
        // defaults
        if (yeni)
        {
            // On insert, hook defaults fill only fields that are still empty. They run before the
            // schema defaults, so a hook default wins over a schema one.
            if (Davranis.Varsayilanlar.TryGetValue(v.Ad, out var vs))
                foreach (var (alan, f) in vs)
                    if (Cevir.NullVeyaBos(k[alan]))
                    {
                        var d = f(this);
                        if (d is not null) k[alan] = v.Alanlar.TryGetValue(alan, out var a) ? Normal(a, d) : d;
                    }
            // Schema defaults apply only to fields still empty after the hook defaults.
            foreach (var a in v.Kolonlar)
                if (a.Varsayilan is not null && Cevir.NullVeyaBos(k[a.Ad])) k[a.Ad] = Normal(a, a.Varsayilan);
        }

        // before-save hooks
        if (Davranis.KaydetOnceler.TryGetValue(v.Ad, out var onceler))
            foreach (var f in onceler) k = f(k, eski, this, kalemler);
        // The id is set after the before-save hooks, so an id a hook puts into the record is
        // overwritten.
        if (!yeni) k["id"] = id!.Value;

        // normalise, formulas, validation
        Hazirla(v, k, yeni);

        VarlikTanimi? kv = v.KalemVarlik is null ? null : Sema.Bul(v.KalemVarlik);
        var hatalar = Dogrulama(v, k);
        if (kalemler is not null && kv is not null)
        {
            // Each line item is prepared as new, with an empty yes/no becoming 0, and validated
            // without its link field, which is set only at write time. An error in item 0 is keyed
            // "<item entity>[0].<field>" and reads "1. satır: …".
            for (int i = 0; i < kalemler.Count; i++)
            {
                Hazirla(kv, kalemler[i], true);
                foreach (var (alan, mesaj) in Dogrulama(kv, kalemler[i], v.KalemBag))
                    hatalar.TryAdd($"{kv.Ad}[{i}].{alan}", $"{i + 1}. satır: {mesaj}");
            }
        }
        // Validation fails before numbering and before any write, so nothing is stored and no
        // number is used up.
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

        // numbering
        if (yeni && v.NumaraAlani is { } no && Cevir.NullVeyaBos(k[no]))
            k[no] = YeniNumara(v);

        // write
        string simdi = Tr.Simdi();
        long kayitId = Db.Islem(() =>
        {
            long yazilanId;
            // On update, k is a copy of the full stored row, so every stored column is written
            // back. On insert, only the fields the record holds are written.
            var kolonlar = v.Kolonlar.Where(a => k.ContainsKey(a.Ad)).ToList();
            if (yeni)
            {
                k["olusturma"] = simdi;
                k["olusturan_id"] = Kimlik.KullaniciId;
                // The two Prepend calls put olusturma first and olusturan_id second, then the
                // fields. Updates never touch these two columns.
                yazilanId = SatirEkle(v.Ad, kolonlar.Select(a => a.Ad).Prepend("olusturan_id").Prepend("olusturma").ToList(), k);
            }
            else
            {
                yazilanId = id!.Value;
                if (kolonlar.Count > 0)
                {
                    var degerler = kolonlar.Select(a => k[a.Ad]).ToList();
                    // The id goes last to match the final placeholder in WHERE `id` = ?.
                    degerler.Add(yazilanId);
                    Db.Sorgu($"UPDATE `{v.Ad}` SET {string.Join(", ", kolonlar.Select(a => "`" + a.Ad + "` = ?"))} WHERE `id` = ?", degerler.ToArray());
                }
            }
            if (kalemler is not null && kv is not null)
                KalemleriYaz(kv, v.KalemBag!, yazilanId, kalemler, simdi);
            return yazilanId;
        });
        // The record carries its id from here on, for the display name in the log and for the
        // after-save hooks.
        k["id"] = kayitId;

        // change log
        if (secenek.Denetim)
        {
            if (yeni) KayitEkle("ekle", v.Ad, kayitId, $"{v.Etiket} oluşturuldu: {GorunumAdi(v, k)}");
            else
            {
                var ozet = DegisiklikOzeti(v, eski!, k);
                if (kalemler is not null && kv is not null)
                    ozet = (ozet.Length > 0 ? ozet + "; " : "") + $"{kv.CogulEtiket}: {kalemler.Count} satır";
                // An update that changed nothing visible and passed no line items writes no log
                // entry.
                if (ozet.Length > 0) KayitEkle("guncelle", v.Ad, kayitId, ozet);
            }
        }

        // after-save hooks
        if (Davranis.KaydetSonralar.TryGetValue(v.Ad, out var sonralar))
            foreach (var a in sonralar) a(k, eski, this, kalemler);
        return kayitId;
    }

    /// <summary>Stored forms of the given fields, 0 for an empty yes/no when bosEvetHayir, then the formulas.</summary>
    private void Hazirla(VarlikTanimi v, Kayit k, bool bosEvetHayir)
    {
        foreach (var a in v.Kolonlar)
        {
            if (k.ContainsKey(a.Ad)) k[a.Ad] = Normal(a, k[a.Ad]);
            // Yes/no fields are set to 0 only when the caller asks for it; only inserts and line
            // items ask.
            if (bosEvetHayir && a.Tip == "evethayir" && k[a.Ad] is null) k[a.Ad] = 0L;
        }
        // Formulas run after normalisation, so their operands are already numbers.
        Motor.FormulHesapla(v, k);
    }

    private void KalemleriYaz(VarlikTanimi kv, string bag, long ustId, List<Kayit> kalemler, string simdi)
    {
        // The line items are rewritten as a whole. The old ids are collected, all stored items are
        // deleted, and each given item is inserted again. A stored item that is left out of the
        // list is gone after the save.
        var eskiIdler = new HashSet<long>(Db.KolonTam($"SELECT `id` FROM `{kv.Ad}` WHERE `{bag}` = ?", ustId));
        Db.Sorgu($"DELETE FROM `{kv.Ad}` WHERE `{bag}` = ?", ustId);
        var kolonlar = kv.Kolonlar.Where(a => a.Ad != bag).ToList();
        foreach (var s in kalemler)
        {
            // a line that was stored before keeps its id
            var adlar = new List<string> { bag, "olusturma", "olusturan_id" };
            if (eskiIdler.Contains(s.Id)) adlar.Add("id");
            s[bag] = ustId;
            // A re-inserted item keeps its original creation stamp and creator when it carries
            // them.
            s["olusturma"] = s.MetinVeyaNull("olusturma") ?? simdi;
            s["olusturan_id"] = s.TamVeyaNull("olusturan_id") ?? Kimlik.KullaniciId;
            adlar.AddRange(kolonlar.Where(a => s.ContainsKey(a.Ad)).Select(a => a.Ad));
            // The caller's item gets its stored id back.
            s["id"] = SatirEkle(kv.Ad, adlar, s);
        }
    }

    private long SatirEkle(string tablo, List<string> adlar, Kayit k)
    {
        // Values are bound as ? parameters in the order of adlar.
        Db.Sorgu($"INSERT INTO `{tablo}` ({string.Join(", ", adlar.Select(x => "`" + x + "`"))}) VALUES ({string.Join(", ", adlar.Select(_ => "?"))})",
            adlar.Select(x => k[x]).ToArray());
        return Db.SonEklenenId();
    }

    /// <summary>Next record number: prefix-year-sequence, e.g. PF-2026-0001.</summary>
    private string YeniNumara(VarlikTanimi v)
    {
        // With prefix PF in 2026 the prefix is "PF-2026-" (8 characters), so SUBSTR from position
        // 9 reads the sequence part. The highest value among rows LIKE "PF-2026-%" plus one gives
        // PF-2026-0001 for the first row. The year is part of the prefix, so the sequence restarts
        // each year.
        var onek = $"{v.NumaraOnEki}-{Saat.Bugun.Year.ToString(Inv)}-";
        long son = Db.DegerTam(
            $"SELECT COALESCE(MAX(CAST(SUBSTR(`{v.NumaraAlani}`, ?) AS INTEGER)), 0) FROM `{v.Ad}` WHERE `{v.NumaraAlani}` LIKE ?",
            onek.Length + 1, onek + "%");
        return onek + (son + 1).ToString("0000", Inv);
    }

    /// <summary>Brings a value to the field's stored form; unparseable input stays as it is for validation.</summary>
    private static object? Normal(Alan a, object? d) => d switch
    {
        null or DBNull => null,
        _ when a.Tip is not ("tam" or "ref" or "evethayir" or "para" or "ondalik" or "tarih" or "tarihsaat" or "coklusecim") => Cevir.Metin(d),
        string s when s.Trim().Length == 0 => null,
        _ => Alan.GirdidenAl(a, d),
    };

    /// <summary>Per-field validation messages (required, numbers, dates, choice codes).</summary>
    private Dictionary<string, string> Dogrulama(VarlikTanimi v, Kayit k, string? haricAlan = null)
    {
        var hatalar = new Dictionary<string, string>();
        foreach (var a in v.Kolonlar)
        {
            // For line items this skips the link field, which is set only when they are written.
            if (a.Ad == haricAlan) continue;
            var d = k[a.Ad];
            // An empty value raises an error only when the field is required; an empty optional
            // field skips the type checks.
            if (Cevir.NullVeyaBos(d))
            {
                if (a.Zorunlu) hatalar[a.Ad] = $"{a.Etiket} zorunludur.";
                continue;
            }
            switch (a.Tip)
            {
                case "tam":
                case "ref":
                case "evethayir":
                    // Normal leaves unreadable input as text, so a value that is not a long here
                    // is still the typed text.
                    if (d is not long) hatalar[a.Ad] = $"{a.Etiket} bir tam sayı olmalıdır.";
                    break;
                case "para":
                case "ondalik":
                    if (d is not decimal) hatalar[a.Ad] = $"{a.Etiket} bir sayı olmalıdır.";
                    break;
                case "tarih":
                case "tarihsaat":
                    // a date the input step could not read is still the typed text
                    if (Tr.TarihAl(d) is null) hatalar[a.Ad] = $"{a.Etiket} geçerli bir tarih{(a.Tip == "tarihsaat" ? " ve saat" : "")} olmalıdır.";
                    break;
                case "secim":
                    // Read-only choice fields skip the code check.
                    if (!a.SaltOkunur && a.SecenekBul(Cevir.Metin(d)) is null)
                        hatalar[a.Ad] = $"{a.Etiket}: geçersiz seçim \"{Cevir.Metin(d)}\".";
                    break;
                case "coklusecim":
                    if (!a.SaltOkunur)
                    {
                        // Every listed code is checked, and all unknown ones are named in one
                        // message.
                        var yanlis = Cevir.Metin(d).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Where(x => a.SecenekBul(x) is null).ToList();
                        if (yanlis.Count > 0) hatalar[a.Ad] = $"{a.Etiket}: geçersiz seçim \"{string.Join(", ", yanlis)}\".";
                    }
                    break;
            }
        }
        return hatalar;
    }

    /// <summary>"Etiket: eski → yeni; …" over the changed visible fields.</summary>
    private string DegisiklikOzeti(VarlikTanimi v, Kayit eski, Kayit yeni)
    {
        var parcalar = new List<string>();
        foreach (var a in v.Kolonlar)
        {
            // Hidden fields, read-only fields (which include virtual ones) and fields absent from
            // the new record are left out of the summary.
            if (a.Gizli || a.SaltOkunur || !yeni.ContainsKey(a.Ad)) continue;
            if (Ayni(eski[a.Ad], yeni[a.Ad])) continue;
            // Long text only says that it changed, without showing its values.
            if (a.Tip == "uzunmetin") { parcalar.Add($"{a.Etiket} değişti"); continue; }
            parcalar.Add($"{a.Etiket}: {OzetDegeri(v, a, eski[a.Ad])} → {OzetDegeri(v, a, yeni[a.Ad])}");
        }
        return string.Join("; ", parcalar);
    }

    /// <summary>Both values are in stored form; numbers within 6 decimals count as the same.</summary>
    private static bool Ayni(object? x, object? y) =>
        x is decimal m && y is decimal n ? Math.Round(m, 6) == Math.Round(n, 6) : Cevir.Metin(x) == Cevir.Metin(y);

    private string OzetDegeri(VarlikTanimi v, Alan a, object? d)
    {
        if (Cevir.NullVeyaBos(d)) return "—";
        string m = a.Tip switch
        {
            "para" => Tr.ParaBicim(d),
            "ondalik" => Tr.SayiKisa(d, 4),
            "tarih" => Tr.TarihBicim(d),
            "tarihsaat" => Tr.TarihSaatBicim(d),
            _ => Goster(v.Ad, a.Ad, d),
        };
        // ';' and the arrow separate parts of the summary, so they are swapped out of the values.
        // Anything over 80 characters is cut to 77 plus "...".
        m = m.Replace(';', ',').Replace("→", "->").Replace('\n', ' ').Replace("\r", "").Trim();
        if (m.Length > 80) m = m[..77] + "...";
        return m.Length == 0 ? "—" : m;
    }

    // ------------------------------------------------------------------ delete

    /// <summary>SilOnce hooks (may throw Hata) → delete the row and its line items → SilSonra hooks.</summary>
    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        // The before-delete hooks get this raw row and can stop the delete by throwing.
        var k = HamBul(v, id) ?? throw new Hata($"{v.Etiket} kaydı bulunamadı (#{id}).");
        if (Davranis.SilOnceler.TryGetValue(v.Ad, out var onceler))
            foreach (var a in onceler) a(k, this);
        // The display name is taken before the delete, because the row is gone afterwards.
        var ad = GorunumAdi(v, k);
        Db.Islem(() =>
        {
            if (v.KalemVarlik is { } kalem)
                Db.Sorgu($"DELETE FROM `{kalem}` WHERE `{v.KalemBag}` = ?", id);
            Db.Sorgu($"DELETE FROM `{v.Ad}` WHERE `id` = ?", id);
        });
        // Deletes are always logged; there is no option to turn this off.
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
    private void SanalEkle(string varlik, Kayit k)
    {
        if (Davranis.Sanallar.TryGetValue(varlik, out var s))
            foreach (var (alan, f) in s) k[alan] = f(k, this);
    }

    /// <summary>Rows matching the filter, with virtual fields. siralama: "alan [ASC|DESC], ..." over stored fields (default: the entity's order).</summary>
    public List<Kayit> Listele(string varlik, Kosul? kosul, string? siralama = null, int? limit = null)
    {
        var v = Varlik(varlik);
        var (where, degerler) = Kosul.Sql(kosul);
        // The sort text goes into the SQL exactly as given. A limit is added only when it is above
        // 0.
        var sql = $"SELECT * FROM `{v.Ad}`{where} ORDER BY {siralama ?? v.Siralama}" + (limit is > 0 ? " LIMIT " + limit.Value.ToString(Inv) : "");
        var satirlar = Db.Satirlar(sql, degerler);
        foreach (var k in satirlar) SanalEkle(v.Ad, k);
        return satirlar;
    }

    public long Say(string varlik, Kosul? kosul)
    {
        var (where, degerler) = Kosul.Sql(kosul);
        // Counts rows only, without computing virtual fields.
        return Db.DegerTam($"SELECT COUNT(*) FROM `{Varlik(varlik).Ad}`{where}", degerler);
    }

    /// <summary>Sum of a stored field over the matching rows.</summary>
    public decimal Topla(string varlik, string alan, Kosul kosul)
    {
        var (where, degerler) = Kosul.Sql(kosul);
        // COALESCE turns "no matching rows" into 0 rather than null.
        return Db.DegerOndalik($"SELECT COALESCE(SUM(`{alan}`), 0) FROM `{Varlik(varlik).Ad}`{where}", degerler);
    }

    /// <summary>Line items (child rows) of a record, in id order, with their virtual fields.</summary>
    public List<Kayit> Kalemler(string varlik, long id)
    {
        var v = Varlik(varlik);
        // An entity without a line-item entity and link field gives an empty list.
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
        // "{alan}" shows the field's display text (a reference shows the referenced record's name)
        var sonuc = v.Gorunum is null ? "" : Regex.Replace(v.Gorunum, @"\{(\w+)\}", m => Goster(v.Ad, m.Groups[1].Value, k[m.Groups[1].Value]));
        // Extra spaces left by empty placeholders are collapsed and outer separators are trimmed.
        // With "{portfoy_no} - {baslik}" and an empty title, the name becomes just the number. An
        // all-empty result falls back to "<label> #<id>".
        sonuc = string.Join(' ', sonuc.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '-', '·', '—', ',');
        return sonuc.Length > 0 ? sonuc : $"{v.Etiket} #{k.Id.ToString(Inv)}";
    }

    /// <summary>Display text of a value: choice label(s), a reference's display name, otherwise the text.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (deger is null || deger is DBNull) return "";
        var a = Sema.Bul(varlik)?.Alan(alan);
        // A field the schema does not know gives a null type and falls to plain text.
        switch (a?.Tip)
        {
            case "secim":
            {
                var kod = Cevir.Metin(deger);
                return a!.SecenekBul(kod)?.Etiket ?? kod;
            }
            case "coklusecim":
                return string.Join(", ", Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(kod => a!.SecenekBul(kod)?.Etiket ?? kod));
            case "ref":
            {
                var rid = Cevir.Tam(deger);
                if (rid <= 0) return "";
                // A reference shows the referenced record's display name; if that record is
                // missing, it shows "#<id>".
                var ad = GorunumAdi(a!.Referans!, rid);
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
        // An upsert: a new key is inserted and an existing key has its value replaced.
        if (deger is null) Db.Sorgu("DELETE FROM `ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);
    }

    private string? SektorHam(string anahtar)
    {
        var m = Ayar("sektor_" + anahtar);
        // A blank stored value counts as unset, so the defaults apply.
        return string.IsNullOrWhiteSpace(m) ? null : m;
    }

    /// <summary>Setting "sektor_"+anahtar, or varsayilan when unset; a numeric default gives a number back (long for int/long when whole).</summary>
    public object? SektorAyar(string anahtar, object varsayilan)
    {
        var ham = SektorHam(anahtar);
        if (ham is null) return varsayilan;
        if (varsayilan is string) return ham;
        if (Cevir.OndalikVeyaNull(ham) is not decimal s) return varsayilan;
        // With default 5 (an int), stored "12" gives 12L and "12.5" gives 12.5m. An unreadable
        // value gives the default back.
        return varsayilan is int or long && s == decimal.Truncate(s) ? (long)s : s;
    }

    /// <summary>
    /// A stored "2.5" gives 3, because midpoints round away from zero.
    /// </summary>
    public long SektorAyarTam(string anahtar, long varsayilan) =>
        Cevir.OndalikVeyaNull(SektorHam(anahtar)) is decimal s ? (long)Math.Round(s, MidpointRounding.AwayFromZero) : varsayilan;

    /// <summary>
    /// The fallback order is the stored value, then the argument, then the schema's default text.
    /// </summary>
    public decimal SektorAyarOndalik(string anahtar, decimal? varsayilan = null) =>
        Cevir.OndalikVeyaNull(SektorHam(anahtar)) ?? varsayilan ?? Cevir.Ondalik(Sema.Ayar(anahtar)?.Varsayilan);

    public string SektorAyarMetin(string anahtar) => SektorHam(anahtar) ?? Sema.Ayar(anahtar)?.Varsayilan ?? "";

    // ------------------------------------------------------------------ users

    private static (string Ozet, string Tuz) SifreOzeti(string sifre, byte[]? tuz = null)
    {
        // New passwords get a fresh random 16-byte salt; Giris passes the stored salt to reproduce
        // the hash.
        tuz ??= RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sifre), tuz, SifreTurSayisi, HashAlgorithmName.SHA256, 32);
        return (Convert.ToBase64String(ozet), Convert.ToBase64String(tuz));
    }

    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol)
    {
        ad = ad.Trim();
        eposta = eposta.Trim();
        if (ad.Length == 0) throw new Hata("Ad soyad zorunludur.");
        if (!eposta.Contains('@')) throw new Hata("Geçerli bir e-posta adresi girin.");
        if (sifre.Length < 4) throw new Hata("Şifre en az 4 karakter olmalıdır.");
        // E-mail uniqueness is checked with both sides lower-cased.
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE LOWER(`eposta`) = LOWER(?)", eposta) > 0)
            throw new Hata($"{eposta} adresiyle bir kullanıcı zaten var.");
        var (ozet, tuz) = SifreOzeti(sifre);
        // A new user starts active and records the signed-in user as its creator.
        Db.Sorgu("INSERT INTO `kullanici` (`olusturma`, `olusturan_id`, `ad`, `eposta`, `sifre_ozet`, `tuz`, `rol`, `aktif`) VALUES (?, ?, ?, ?, ?, ?, ?, 1)",
            Tr.Simdi(), Kimlik.KullaniciId, ad, eposta, ozet, tuz, rol);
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
        // Only active users can sign in. The e-mail is trimmed and matched with both sides
        // lower-cased.
        var u = Db.Satir("SELECT * FROM `kullanici` WHERE LOWER(`eposta`) = LOWER(?) AND `aktif` = 1", eposta.Trim());
        if (u is null) return false;
        var (ozet, _) = SifreOzeti(sifre, Convert.FromBase64String(u.Metin("tuz")));
        if (ozet != u.Metin("sifre_ozet")) return false;
        // From here on, saves and log entries are stamped with this user.
        Kimlik.Ata(u.Id, u.Metin("ad"), u.Metin("rol"));
        return true;
    }

    public long KullaniciSayisi() => Db.DegerTam("SELECT COUNT(*) FROM `kullanici`");

    /// <summary>id, ad, eposta, rol, aktif of every user.</summary>
    public List<Kayit> Kullanicilar() =>
        Db.Satirlar("SELECT `id`, `ad`, `eposta`, `rol`, `aktif` FROM `kullanici` ORDER BY `ad`");

    // ------------------------------------------------------------------ misc

    /// <summary>Throws Hata with the message when the condition is false.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Hata(mesaj);
    }

    /// <summary>Writes an entry to the change log sistem_kayit.</summary>
    public void KayitEkle(string islem, string varlik, long? kayitId, string ozet)
    {
        var simdi = Tr.Simdi();
        // olusturma and tarih get the same timestamp. Entries made with no signed-in name are
        // attributed to "Sistem".
        Db.Sorgu("INSERT INTO `sistem_kayit` (`olusturma`, `olusturan_id`, `tarih`, `kullanici_ad`, `varlik`, `kayit_id`, `islem`, `ozet`) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
            simdi, Kimlik.KullaniciId, simdi, string.IsNullOrEmpty(Kimlik.Ad) ? "Sistem" : Kimlik.Ad, varlik, kayitId, islem, ozet);
    }

    /// <summary>User notification; muted inside a quiet save, queued while nobody listens.</summary>
    public void Bildir(string tur, string metin)
    {
        // Notifications during a quiet save are dropped, not queued.
        if (_sessiz > 0) return;
        var h = Bildirildi;
        // The handler is read once into a local, and the message is queued only when no handler is
        // attached.
        if (h is null) BekleyenBildirimler.Add((tur, metin));
        else h(tur, metin);
    }

    /// <summary>Full path of a stored attachment (relative to VeriKlasoru; absolute paths as they are).</summary>
    public string DosyaYolu(string kayitliYol) =>
        Path.IsPathRooted(kayitliYol) ? kayitliYol : Path.GetFullPath(Path.Combine(VeriKlasoru, kayitliYol));

    public const string DemoEposta = "yonetici@demo.local";
    public const string DemoSifre = "Demo1234";

    /// <summary>Loads the demo into this (fresh) database and stays signed in as the manager.</summary>
    public void DemoYukle()
    {
        // KullaniciOlustur throws when the e-mail exists, so running this on a database that
        // already holds the demo user fails here.
        KullaniciOlustur("Demo Yönetici", DemoEposta, DemoSifre, "yonetici");
        // Signing in first means the demo records are stamped with the manager's id.
        if (!Giris(DemoEposta, DemoSifre)) throw new Hata("Demo yöneticisiyle giriş yapılamadı.");
        AyarYaz("firma_adi", Sektor.DemoFirmaAdi);
        Davranis.DemoYukleyici?.Invoke(this);
    }
}
