namespace CY.Veri;

/// <summary>The signed-in user and the role permissions of the schema.</summary>
public sealed class Kimlik
{
    private readonly Sema _sema;

    public Kimlik(Sema sema) => _sema = sema;

    public long? KullaniciId { get; private set; }
    public string? Ad { get; private set; }
    /// <summary>Role code; "" when signed out.</summary>
    public string Rol { get; private set; } = "";

    internal void Ata(long id, string ad, string rol)
    {
        KullaniciId = id;
        Ad = ad;
        Rol = rol;
    }

    /// <summary>Permission of the current role on an entity; islem is "oku" or "yaz" ("yaz" implies "oku").</summary>
    public bool Izin(string varlik, string islem)
    {
        if (!_sema.Roller.TryGetValue(Rol, out var izinler)) return false;
        if (!izinler.TryGetValue(varlik, out var izin) && !izinler.TryGetValue("*", out izin)) return false;
        return izin == "yaz" || (islem == "oku" && izin == "oku");
    }

    /// <summary>True when the current role is yonetici or one of the given roles.</summary>
    public bool RolIzinli(params string[] roller) => Rol == "yonetici" || roller.Contains(Rol);
}
