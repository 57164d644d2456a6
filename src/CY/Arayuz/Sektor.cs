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
    public abstract IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app);
}

public sealed class Marka
{
    public required string Ad { get; init; }
    public required string AsciiAd { get; init; }
    public required string UrunKodu { get; init; }
    public required string Sektor { get; init; }
    public required string Slogan { get; init; }
    public required string Renk { get; init; }
    public required string Ikon { get; init; }
    public required string Surum { get; init; }
    /// <summary>Login-screen bullet points, each "ikon|metin".</summary>
    public required string[] GirisMaddeleri { get; init; }
}

/// <summary>Hedef is "s:&lt;page&gt;" or "r:&lt;report&gt;"; Parametreler an anonymous object.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object Parametreler);
