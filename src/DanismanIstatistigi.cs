namespace PortfoyPusula;

/// <summary>Danışman bazlı kayıt, finans ve prim istatistiği.</summary>
public sealed record DanismanIstatistigi(
    long Id,
    string Ad,
    string Durum,
    int Portfoy,
    int Talep,
    int Gonderim,
    int Gosterim,
    int Teklif,
    int Kapanis,
    decimal Ciro,
    decimal Prim,
    decimal Odenmemis,
    decimal Hedef,
    decimal? Gerceklesme);
