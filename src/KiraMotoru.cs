/*
 * Declares two immutable positional records; DevirSonucu stores label–count pairs as a value-tuple
 * list.
 */
namespace PortfoyPusula;

public sealed record KiraArtisi(decimal Eski, decimal Oran, decimal Uygulanan, decimal Yeni, string? Uyari, string? Tarih, decimal Tufe, string? TufeDonem);

public sealed record DevirSonucu(List<(string Etiket, int Adet)> Sayilar, bool Pasif, string Ozet);
