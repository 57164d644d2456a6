using System.Globalization;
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
            "$bugun" => Tr.Bugun(),
            "$simdi" => Tr.Simdi(),
            _ => _varsayilan,
        };
        init => _varsayilan = value;
    }
    /// <summary>Virtual field (d.Sanal): listed for display, never stored.</summary>
    public bool Sanal { get; init; }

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

    /// <summary>Date as yyyy-MM-dd; null when empty or unparseable.</summary>
    public static string? TarihCoz(object? metin) => Tr.TarihAl(metin)?.ToString("yyyy-MM-dd", Inv);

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

    /// <summary>
    /// Converts a raw form/parameter value to the field's stored value: numbers (long/decimal),
    /// 0/1 for yes/no, yyyy-MM-dd / yyyy-MM-dd HH:mm:ss text for dates, comma lists for multiple
    /// choice, trimmed text otherwise. Empty input gives null; unparseable input is returned as
    /// text so that validation can report it.
    /// </summary>
    public static object? GirdidenAl(Alan alan, object? girdi)
    {
        if (Cevir.NullVeyaBos(girdi)) return alan.Tip == "evethayir" ? 0L : null;
        var metin = Cevir.Metin(girdi).Trim();
        switch (alan.Tip)
        {
            case "tam":
            case "ref":
                return Cevir.OndalikVeyaNull(girdi) is decimal t ? (long)Math.Round(t, MidpointRounding.AwayFromZero) : metin;
            case "para":
                return Cevir.OndalikVeyaNull(girdi) is decimal p ? Math.Round(p, 2, MidpointRounding.AwayFromZero) : metin;
            case "ondalik":
                return Cevir.OndalikVeyaNull(girdi) ?? (object)metin;
            case "evethayir":
                return Cevir.Bool(girdi) ? 1L : 0L;
            case "tarih":
                return TarihCoz(girdi) ?? metin;
            case "tarihsaat":
                return Tr.TarihAl(girdi)?.ToString("yyyy-MM-dd HH:mm:ss", Inv) ?? metin;
            case "coklusecim":
                var parcalar = girdi is System.Collections.IEnumerable liste and not string
                    ? liste.Cast<object?>().Select(Cevir.Metin) : metin.Split(',');
                var birlesik = string.Join(",", parcalar.Select(x => x.Trim()).Where(x => x.Length > 0));
                return birlesik.Length == 0 ? null : birlesik;
            default:
                return metin;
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

    private static readonly Sema Gomulu = Oku();

    /// <summary>The embedded sema.json (parsed once per process).</summary>
    public static Sema Yukle() => Gomulu;

    private static Sema Oku()
    {
        using var akis = typeof(Sema).Assembly.GetManifestResourceStream("sema.json")!;
        using var belge = JsonDocument.Parse(akis);
        var kok = belge.RootElement;
        return new Sema
        {
            Varliklar = Dizi(kok, "varliklar").Select(VarlikOku).ToList(),
            Ayarlar = Dizi(kok, "ayarlar").Select(a => new AyarTanimi(Str(a, "anahtar")!, Str(a, "etiket")!, Str(a, "varsayilan")!, Str(a, "tip")!)).ToList(),
            Roller = kok.GetProperty("roller").EnumerateObject().ToDictionary(r => r.Name, r => Sozluk(r.Value)),
            RolAdlari = Sozluk(kok.GetProperty("rol_adlari")),
            RaporAdlari = Sozluk(kok.GetProperty("raporlar")),
            SayfaAdlari = Sozluk(kok.GetProperty("sayfalar")),
        };
    }

    private static Dictionary<string, string> Sozluk(JsonElement o) => o.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);

    private static IEnumerable<JsonElement> Dizi(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out var x) ? x.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static string? Str(JsonElement e, string ad) => e.TryGetProperty(ad, out var x) ? x.GetString() : null;

    private static bool Bool(JsonElement e, string ad) => e.TryGetProperty(ad, out var x) && x.GetBoolean();

    private static List<string> Liste(JsonElement e, string ad) => Dizi(e, ad).Select(s => s.GetString()!).ToList();

    /// <summary>JSON value → CLR value: string, long, decimal, array → string[] (IN).</summary>
    private static object? Deger(JsonElement x) => x.ValueKind switch
    {
        JsonValueKind.String => x.GetString(),
        JsonValueKind.Number => x.TryGetInt64(out var l) ? l : x.GetDecimal(),
        _ => x.EnumerateArray().Select(s => s.GetString()!).ToArray(),
    };

    private static VarlikTanimi VarlikOku(JsonElement v) => new()
    {
        Ad = Str(v, "ad")!,
        Etiket = Str(v, "etiket")!,
        CogulEtiket = Str(v, "cogul")!,
        Grup = Str(v, "grup")!,
        Ikon = Str(v, "ikon")!,
        AlanListesi = Dizi(v, "alanlar").Select(AlanOku).ToList(),
        ListeSutunlari = Liste(v, "liste"),
        Modlar = Dizi(v, "modlar").Select(m =>
        {
            var k = new Kosul();
            foreach (var p in m.GetProperty("kosul").EnumerateObject()) k[p.Name] = Deger(p.Value);
            return new ListeModu(Str(m, "ad")!, Str(m, "etiket")!, k);
        }).ToList(),
        Islemler = Dizi(v, "islemler").Select(i => new KayitIslemi(Str(i, "etiket")!, Str(i, "ikon")!, Str(i, "sayfa")!,
            Sozluk(i.GetProperty("parametreler")))).ToList(),
        Belgeler = Dizi(v, "belgeler").Select(b => new BelgeTanimi(Str(b, "kod")!, Str(b, "etiket")!)).ToList(),
        MaskeliGizli = Liste(v, "maskeli"),
        KalemVarlik = Str(v, "kalem_varlik"),
        KalemBag = Str(v, "kalem_bag"),
        Kalem = Bool(v, "kalem"),
        Gorunum = Str(v, "gorunum"),
        NumaraAlani = Str(v, "numara"),
        NumaraOnEki = Str(v, "onek"),
        Siralama = Str(v, "siralama"),
    };

    private static Alan AlanOku(JsonElement a)
    {
        // a choice is "kod|etiket" or "kod|etiket|renk"
        var secenekler = Liste(a, "secenekler").Select(s => s.Split('|')).Select(p => new Secenek(p[0], p[1], p.Length > 2 ? p[2] : null)).ToList();
        return new Alan
        {
            Ad = Str(a, "ad")!,
            Etiket = Str(a, "etiket")!,
            Tip = Str(a, "tip")!,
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
