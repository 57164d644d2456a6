using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace CY.Veri;

public sealed record Secenek(string Kod, string Etiket, string? Renk);
public sealed record ListeModu(string Ad, string Etiket, Kosul Kosul);
/// <summary>Record action: opens page Sayfa with Parametreler plus v=&lt;entity&gt; and id=&lt;record id&gt;.</summary>
public sealed record KayitIslemi(string Etiket, string Ikon, string Sayfa, Dictionary<string, string> Parametreler);
public sealed record BelgeTanimi(string Kod, string Etiket);
/// <summary>Sector setting; Anahtar is stored as "sektor_" + Anahtar.</summary>
public sealed record AyarTanimi(string Anahtar, string Etiket, string Varsayilan, string Tip);

/// <summary>Field definition (instance) and field-value helpers (static).</summary>
public sealed class Alan
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string Ad { get; init; } = "";
    public string Etiket { get; init; } = "";
    /// <summary>metin, uzunmetin, tam, para, ondalik, tarih, tarihsaat, evethayir, secim, coklusecim, ref, dosya, gorsel, telefon, eposta.</summary>
    public string Tip { get; init; } = "metin";
    public string? Formul { get; init; }
    public bool Zorunlu { get; init; }
    public string? Referans { get; init; }
    public List<Secenek> Secenekler { get; init; } = new();
    /// <summary>Written by the system; not shown in forms.</summary>
    public bool SaltOkunur { get; init; }
    /// <summary>Hidden in forms and lists.</summary>
    public bool Gizli { get; init; }
    private readonly object? _varsayilan;
    /// <summary>Default value of a new record's field; "$bugun" / "$simdi" in the schema give today's date / the current time.</summary>
    public object? Varsayilan
    {
        get => _varsayilan switch
        {
            "$bugun" => Saat.Bugun.ToString("yyyy-MM-dd", Inv),
            "$simdi" => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            _ => _varsayilan,
        };
        init => _varsayilan = value;
    }
    /// <summary>Virtual field (d.Sanal): listed for display, never stored.</summary>
    public bool Sanal { get; init; }

    public bool SayiMi => Tip is "tam" or "para" or "ondalik" or "evethayir" or "ref";
    public bool OndalikMi => Tip is "para" or "ondalik";
    public bool SecimMi => Tip is "secim" or "coklusecim";

    /// <summary>SQLite column type of the field.</summary>
    public string KolonTipi => Tip switch
    {
        "tam" or "evethayir" or "ref" => "INTEGER",
        "para" or "ondalik" => "REAL",
        _ => "TEXT",
    };

    public Secenek? SecenekBul(string? kod) => kod is null ? null : Secenekler.FirstOrDefault(s => s.Kod == kod);

    public override string ToString() => Ad;

    // --- static helpers ---

    private static readonly string[] TarihBicimleri =
    {
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm",
        "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yyyy HH:mm", "d.M.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss",
        "dd/MM/yyyy", "d/M/yyyy", "yyyy/MM/dd", "yyyy.MM.dd", "yyyyMMdd",
    };

    /// <summary>Parses a date/time value; null when unparseable.</summary>
    public static DateTime? TarihSaatAl(object? deger)
    {
        switch (deger)
        {
            case null: return null;
            case DateTime t: return t;
            case DateTimeOffset o: return o.DateTime;
            case DateOnly d: return d.ToDateTime(TimeOnly.MinValue);
        }
        var m = Convert.ToString(deger, Inv)?.Trim();
        if (string.IsNullOrEmpty(m)) return null;
        if (DateTime.TryParseExact(m, TarihBicimleri, Inv, DateTimeStyles.AllowWhiteSpaces, out var x)) return x;
        if (DateTime.TryParse(m, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.AllowWhiteSpaces, out x)) return x;
        return null;
    }

    /// <summary>Date as yyyy-MM-dd; null when empty or unparseable.</summary>
    public static string? TarihCoz(object? metin) => TarihSaatAl(metin)?.ToString("yyyy-MM-dd", Inv);

    /// <summary>Date-time as yyyy-MM-dd HH:mm:ss; null when empty or unparseable.</summary>
    public static string? TarihSaatCoz(object? metin) => TarihSaatAl(metin)?.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Normalises a typed phone number: Turkish numbers to 0XXXXXXXXXX, others to their digits (with +).</summary>
    public static string? TelefonCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var t = metin.Trim();
        var rakam = new string(t.Where(char.IsDigit).ToArray());
        if (rakam.Length == 0) return null;
        if (rakam.StartsWith("0090") && rakam.Length == 14) rakam = rakam[4..];
        else if (rakam.StartsWith("90") && rakam.Length == 12) rakam = rakam[2..];
        else if (rakam.StartsWith("0") && rakam.Length == 11) rakam = rakam[1..];
        if (rakam.Length == 10) return "0" + rakam;
        return t.StartsWith('+') ? "+" + rakam : rakam;
    }

    /// <summary>Parses a number in invariant ("1250000.50") or Turkish ("1.250.000,50") form.</summary>
    public static decimal? SayiAl(object? deger)
    {
        switch (deger)
        {
            case null: return null;
            case decimal d: return d;
            case double d: return double.IsFinite(d) ? (decimal)d : null;
            case float f: return float.IsFinite(f) ? (decimal)f : null;
            case long or int or short or byte or ulong or uint or ushort or sbyte: return Convert.ToDecimal(deger, Inv);
            case bool b: return b ? 1 : 0;
        }
        var m = Convert.ToString(deger, Inv)?.Trim();
        if (string.IsNullOrEmpty(m)) return null;
        m = m.Replace("₺", "").Replace("TL", "").Replace("%", "").Replace(" ", "").Replace("\u00a0", "").Trim();
        if (m.Length == 0) return null;
        int virgul = m.LastIndexOf(','), nokta = m.LastIndexOf('.');
        string norm;
        if (virgul >= 0 && nokta >= 0)
            norm = virgul > nokta ? m.Replace(".", "").Replace(',', '.') : m.Replace(",", "");
        else if (virgul >= 0)
            norm = m.Count(c => c == ',') == 1 ? m.Replace(',', '.') : m.Replace(",", "");
        else if (nokta >= 0 && m.Count(c => c == '.') > 1)
            norm = m.Replace(".", "");
        else if (nokta >= 0 && m.Length - nokta - 1 == 3 && nokta > 0 && nokta <= 3 && !m.StartsWith("0") && !m.StartsWith("-0"))
            norm = m.Replace(".", ""); // "1.250" read as a Turkish thousands group
        else norm = m;
        return decimal.TryParse(norm, NumberStyles.Number, Inv, out var s) ? s : null;
    }

    /// <summary>
    /// Converts a raw form/parameter value to the field's stored value: numbers (long/decimal),
    /// 0/1 for yes/no, yyyy-MM-dd / yyyy-MM-dd HH:mm:ss text for dates, comma lists for multiple
    /// choice, trimmed text otherwise. Empty input gives null; unparseable input is returned as
    /// text so that validation can report it.
    /// </summary>
    public static object? GirdidenAl(Alan alan, object? girdi)
    {
        if (girdi is null || girdi is DBNull) return alan.Tip == "evethayir" ? 0L : null;
        if (girdi is string s0 && string.IsNullOrWhiteSpace(s0)) return alan.Tip == "evethayir" ? 0L : null;
        switch (alan.Tip)
        {
            case "tam":
            case "ref":
            {
                var d = SayiAl(girdi);
                if (d is null) return Convert.ToString(girdi, Inv)?.Trim();
                return (long)Math.Round(d.Value, MidpointRounding.AwayFromZero);
            }
            case "para":
            case "ondalik":
            {
                var d = SayiAl(girdi);
                if (d is null) return Convert.ToString(girdi, Inv)?.Trim();
                return alan.Tip == "para" ? Math.Round(d.Value, 2, MidpointRounding.AwayFromZero) : d.Value;
            }
            case "evethayir":
                return girdi switch
                {
                    bool b => b ? 1L : 0L,
                    string t => t.Trim().ToLowerInvariant() is "1" or "true" or "evet" or "e" or "on" or "yes" ? 1L : 0L,
                    _ => (SayiAl(girdi) ?? 0) != 0 ? 1L : 0L,
                };
            case "tarih":
                return TarihCoz(girdi) ?? (object?)Convert.ToString(girdi, Inv)?.Trim();
            case "tarihsaat":
                return TarihSaatCoz(girdi) ?? (object?)Convert.ToString(girdi, Inv)?.Trim();
            case "coklusecim":
                if (girdi is not string && girdi is System.Collections.IEnumerable liste)
                {
                    var parcalar = liste.Cast<object?>().Select(x => Convert.ToString(x, Inv)?.Trim()).Where(x => !string.IsNullOrEmpty(x));
                    var birlesik = string.Join(",", parcalar);
                    return birlesik.Length == 0 ? null : birlesik;
                }
                {
                    var t = string.Join(",", (Convert.ToString(girdi, Inv) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    return t.Length == 0 ? null : t;
                }
            case "telefon":
                return Convert.ToString(girdi, Inv)?.Trim();
            default:
                if (girdi is DateTime dt) return dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv);
                if (girdi is IFormattable f && girdi is not string) return f.ToString(null, Inv);
                return Convert.ToString(girdi, Inv)?.Trim();
        }
    }
}

/// <summary>Entity definition from the schema.</summary>
public sealed class VarlikTanimi
{
    public string Ad { get; init; } = "";
    public string Etiket { get; init; } = "";
    public string CogulEtiket { get; init; } = "";
    public string Grup { get; init; } = "";
    public string Ikon { get; init; } = "";
    public List<Alan> AlanListesi { get; init; } = new();
    private Dictionary<string, Alan>? _alanlar;
    /// <summary>Stored fields (and listed virtual fields) by name, in schema order.</summary>
    public IReadOnlyDictionary<string, Alan> Alanlar => _alanlar ??= AlanListesi.ToDictionary(a => a.Ad);
    public List<string> ListeSutunlari { get; init; } = new();
    public List<ListeModu> Modlar { get; init; } = new();
    public List<KayitIslemi> Islemler { get; init; } = new();
    public List<BelgeTanimi> Belgeler { get; init; } = new();
    public List<string> MaskeliGizli { get; init; } = new();
    public string? KalemVarlik { get; init; }
    public string? KalemBag { get; init; }
    public bool Kalem { get; init; }
    /// <summary>Display-name template, e.g. "{portfoy_no} {baslik}".</summary>
    public string? Gorunum { get; init; }
    public string? NumaraAlani { get; init; }
    public string? NumaraOnEki { get; init; }
    public string? Siralama { get; init; }

    /// <summary>Stored (non-virtual) fields, in schema order.</summary>
    public IEnumerable<Alan> Kolonlar => AlanListesi.Where(a => !a.Sanal);

    public bool KolonMu(string ad) => Alanlar.TryGetValue(ad, out var a) && !a.Sanal;

    public Alan? Alan(string ad) => Alanlar.TryGetValue(ad, out var a) ? a : null;

    public override string ToString() => Ad;
}

/// <summary>The whole schema (entities, sector settings, roles, navigation titles).</summary>
public sealed class Sema
{
    public List<VarlikTanimi> Varliklar { get; init; } = new();
    public List<AyarTanimi> Ayarlar { get; init; } = new();
    /// <summary>rol → (entity | "*") → "oku" | "yaz".</summary>
    public Dictionary<string, Dictionary<string, string>> Roller { get; init; } = new();
    public Dictionary<string, string> RaporAdlari { get; init; } = new();
    public Dictionary<string, string> SayfaAdlari { get; init; } = new();
    /// <summary>Role code → label.</summary>
    public Dictionary<string, string> RolAdlari { get; init; } = new();

    private Dictionary<string, VarlikTanimi>? _dizin;

    public VarlikTanimi? Bul(string ad) =>
        (_dizin ??= Varliklar.ToDictionary(v => v.Ad)).TryGetValue(ad, out var v) ? v : null;

    public AyarTanimi? Ayar(string anahtar) => Ayarlar.FirstOrDefault(a => a.Anahtar == anahtar);

    private static Sema? _onbellek;
    private static readonly object Kilit = new();

    /// <summary>Reads the embedded sema.json (parsed once per process).</summary>
    public static Sema Yukle()
    {
        lock (Kilit)
        {
            if (_onbellek is not null) return _onbellek;
            var asm = typeof(Sema).Assembly;
            using var akis = asm.GetManifestResourceStream("sema.json")
                ?? throw new InvalidOperationException("Gömülü sema.json bulunamadı.");
            using var okuyucu = new StreamReader(akis);
            return _onbellek = Coz(okuyucu.ReadToEnd());
        }
    }

    /// <summary>Parses schema JSON text.</summary>
    public static Sema Coz(string json)
    {
        using var belge = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var kok = belge.RootElement;
        var sema = new Sema();
        if (kok.TryGetProperty("varliklar", out var vs))
            foreach (var v in vs.EnumerateArray()) sema.Varliklar.Add(VarlikOku(v));
        if (kok.TryGetProperty("ayarlar", out var ay))
            foreach (var a in ay.EnumerateArray())
                sema.Ayarlar.Add(new AyarTanimi(Str(a, "anahtar")!, Str(a, "etiket") ?? Str(a, "anahtar")!,
                    DegerMetni(a, "varsayilan") ?? "", Str(a, "tip") ?? "metin"));
        if (kok.TryGetProperty("roller", out var roller))
            foreach (var r in roller.EnumerateObject())
            {
                var izin = new Dictionary<string, string>();
                foreach (var p in r.Value.EnumerateObject()) izin[p.Name] = p.Value.GetString() ?? "";
                sema.Roller[r.Name] = izin;
            }
        SozlukOku(kok, "rol_adlari", sema.RolAdlari);
        SozlukOku(kok, "raporlar", sema.RaporAdlari);
        SozlukOku(kok, "sayfalar", sema.SayfaAdlari);
        return sema;
    }

    private static void SozlukOku(JsonElement kok, string ad, Dictionary<string, string> hedef)
    {
        if (kok.TryGetProperty(ad, out var o))
            foreach (var p in o.EnumerateObject()) hedef[p.Name] = p.Value.GetString() ?? p.Name;
    }

    private static string? Str(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;

    private static bool Bool(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out var x) && (x.ValueKind == JsonValueKind.True || (x.ValueKind == JsonValueKind.Number && x.GetInt32() != 0));

    private static string? DegerMetni(JsonElement e, string ad)
    {
        if (!e.TryGetProperty(ad, out var x)) return null;
        return x.ValueKind switch
        {
            JsonValueKind.String => x.GetString(),
            JsonValueKind.Number => x.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => null,
        };
    }

    private static List<string> Liste(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out var x) && x.ValueKind == JsonValueKind.Array
            ? x.EnumerateArray().Select(s => s.GetString() ?? "").ToList()
            : new List<string>();

    /// <summary>JSON value → CLR value: string, long, decimal, bool→1/0, array → string[] (IN), null.</summary>
    private static object? Deger(JsonElement x) => x.ValueKind switch
    {
        JsonValueKind.String => x.GetString(),
        JsonValueKind.Number => x.TryGetInt64(out var l) ? l : x.GetDecimal(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        JsonValueKind.Array => x.EnumerateArray().Select(s => s.ValueKind == JsonValueKind.String ? s.GetString()! : s.GetRawText()).ToArray(),
        _ => null,
    };

    private static VarlikTanimi VarlikOku(JsonElement v)
    {
        var ad = Str(v, "ad")!;
        var alanlar = new List<Alan>();
        if (v.TryGetProperty("alanlar", out var als))
            foreach (var a in als.EnumerateArray()) alanlar.Add(AlanOku(a));
        var modlar = new List<ListeModu>();
        if (v.TryGetProperty("modlar", out var ms))
            foreach (var m in ms.EnumerateArray())
            {
                var k = new Kosul();
                if (m.TryGetProperty("kosul", out var ko))
                    foreach (var p in ko.EnumerateObject()) k[p.Name] = Deger(p.Value);
                modlar.Add(new ListeModu(Str(m, "ad")!, Str(m, "etiket") ?? Str(m, "ad")!, k));
            }
        var islemler = new List<KayitIslemi>();
        if (v.TryGetProperty("islemler", out var isl))
            foreach (var i in isl.EnumerateArray())
            {
                var prm = new Dictionary<string, string>();
                if (i.TryGetProperty("parametreler", out var po))
                    foreach (var p in po.EnumerateObject()) prm[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
                islemler.Add(new KayitIslemi(Str(i, "etiket")!, Str(i, "ikon") ?? "", Str(i, "sayfa")!, prm));
            }
        var belgeler = new List<BelgeTanimi>();
        if (v.TryGetProperty("belgeler", out var bs))
            foreach (var b in bs.EnumerateArray()) belgeler.Add(new BelgeTanimi(Str(b, "kod")!, Str(b, "etiket") ?? Str(b, "kod")!));
        var etiket = Str(v, "etiket") ?? ad;
        return new VarlikTanimi
        {
            Ad = ad,
            Etiket = etiket,
            CogulEtiket = Str(v, "cogul") ?? etiket,
            Grup = Str(v, "grup") ?? "",
            Ikon = Str(v, "ikon") ?? "",
            AlanListesi = alanlar,
            ListeSutunlari = Liste(v, "liste"),
            Modlar = modlar,
            Islemler = islemler,
            Belgeler = belgeler,
            MaskeliGizli = Liste(v, "maskeli"),
            KalemVarlik = Str(v, "kalem_varlik"),
            KalemBag = Str(v, "kalem_bag"),
            Kalem = Bool(v, "kalem"),
            Gorunum = Str(v, "gorunum"),
            NumaraAlani = Str(v, "numara"),
            NumaraOnEki = Str(v, "onek"),
            Siralama = Str(v, "siralama"),
        };
    }

    private static Alan AlanOku(JsonElement a)
    {
        var secenekler = new List<Secenek>();
        if (a.TryGetProperty("secenekler", out var ss))
            foreach (var s in ss.EnumerateArray())
            {
                if (s.ValueKind == JsonValueKind.Array)
                {
                    var p = s.EnumerateArray().Select(x => x.GetString()).ToArray();
                    secenekler.Add(new Secenek(p[0]!, p.Length > 1 ? p[1]! : p[0]!, p.Length > 2 ? p[2] : null));
                }
                else if (s.ValueKind == JsonValueKind.String)
                {
                    var p = s.GetString()!.Split('|');
                    secenekler.Add(new Secenek(p[0], p.Length > 1 ? p[1] : p[0], p.Length > 2 && p[2].Length > 0 ? p[2] : null));
                }
                else secenekler.Add(new Secenek(Str(s, "kod")!, Str(s, "etiket") ?? Str(s, "kod")!, Str(s, "renk")));
            }
        var ad = Str(a, "ad")!;
        return new Alan
        {
            Ad = ad,
            Etiket = Str(a, "etiket") ?? ad,
            Tip = Str(a, "tip") ?? "metin",
            Formul = Str(a, "formul"),
            Zorunlu = Bool(a, "zorunlu"),
            Referans = Str(a, "ref"),
            Secenekler = secenekler,
            SaltOkunur = Bool(a, "salt") || Bool(a, "sanal"),
            Gizli = Bool(a, "gizli"),
            Varsayilan = a.TryGetProperty("varsayilan", out var vd) ? Deger(vd) : null,
            Sanal = Bool(a, "sanal"),
        };
    }
}
