namespace CY.Veri;

/// <summary>The signed-in user and the role permissions of the schema.</summary>
public sealed class Kimlik
{
    private readonly Sema _sema;

    public Kimlik(Sema sema) => _sema = sema;

    public long? KullaniciId { get; private set; }
    public string? Ad { get; private set; }
    public string? Eposta { get; private set; }
    /// <summary>Role code; "" when signed out.</summary>
    public string Rol { get; private set; } = "";
    public bool GirisYapildi => KullaniciId is not null;

    internal void Ata(long? id, string? ad, string? eposta, string? rol)
    {
        KullaniciId = id;
        Ad = ad;
        Eposta = eposta;
        Rol = rol ?? "";
    }

    internal void Temizle() => Ata(null, null, null, "");

    /// <summary>Permission of the current role on an entity; islem is "oku" or "yaz" ("yaz" implies "oku").</summary>
    public bool Izin(string varlik, string islem)
    {
        if (Rol == "yonetici") return true;
        if (Rol.Length == 0 || !_sema.Roller.TryGetValue(Rol, out var izinler)) return false;
        if (!izinler.TryGetValue(varlik, out var izin) && !izinler.TryGetValue("*", out izin)) return false;
        return islem switch
        {
            "oku" => izin is "oku" or "yaz",
            "yaz" or "sil" => izin == "yaz",
            _ => izin == islem,
        };
    }

    /// <summary>True when the current role is yonetici or one of the given roles.</summary>
    public bool RolIzinli(params string[] roller) => Rol == "yonetici" || (Rol.Length > 0 && roller.Contains(Rol));
}
