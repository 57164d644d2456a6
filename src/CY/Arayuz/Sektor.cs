using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sector plug-in: branding, texts and the hook registrations. No WPF here.</summary>
public abstract class ArayuzSektoru
{
    public abstract string GirisBasligi { get; }
    public abstract string FirmaEtiketi { get; }
    public abstract string FirmaOrnegi { get; }
    public abstract string DemoFirmaAdi { get; }
    public abstract Marka Marka { get; }

    /// <summary>Registers the sector's hooks; called once per Uygulama.</summary>
    public abstract void Davranislar(Davranis d);

    /// <summary>Screen scenarios rendered by the screenshot option.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Array.Empty<EkranSenaryosu>();
}

public sealed class Marka
{
    public string Ad { get; set; } = "";
    public string AsciiAd { get; set; } = "";
    public string UrunKodu { get; set; } = "";
    public string Sektor { get; set; } = "";
    public string Slogan { get; set; } = "";
    public string Renk { get; set; } = "#1d4e89";
    public string Ikon { get; set; } = "";
    public string Surum { get; set; } = "1.0.0";
    /// <summary>Login-screen bullet points, each "ikon|metin".</summary>
    public string[] GirisMaddeleri { get; set; } = Array.Empty<string>();
}

/// <summary>Hedef is "s:&lt;page&gt;" or "r:&lt;report&gt;"; Parametreler an anonymous object.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object Parametreler);
