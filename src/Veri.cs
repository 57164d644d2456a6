/*
 * Defines two immutable string-based records, one holding a list of the other, and a mutable class
 * with nullable properties.
 */
namespace PortfoyPusula;

public sealed record DelilOlayi(string Tarih, string Tur, string Baslik, string Ayrinti, string Belge);

public sealed record DelilSonucu(List<DelilOlayi> Olaylar, string Karar, string Ozet, string IlkTemas);

public sealed class TemasBilgisi
{
    public string? Gosterme { get; set; }
    public string? Belge { get; set; }
    public string? Gonderim { get; set; }
    public decimal? Teklif { get; set; }
    /// <summary>
    /// The parameterless constructor leaves every property null.
    /// </summary>
    public TemasBilgisi()
    {
    }
}
