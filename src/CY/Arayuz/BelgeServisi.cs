using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Starts documents with the firm header and builds the documents registered with
/// <c>Davranis.BelgeYaz</c>. No WPF inside: tests build documents through it on Linux.
/// </summary>
public static class BelgeServisi
{
    /// <summary>
    /// A new document with the title, subtitle and date under a header of the firm's name, address,
    /// phone and authorisation (yetki belge) number, read from the settings <c>firma_adi</c>,
    /// <c>firma_adres</c>, <c>firma_telefon</c> and the sector setting <c>yetki_belge_no</c>.
    /// The callers' fourth argument (<paramref name="ek"/>) is always null and not used.
    /// </summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, object? ek, DateTime tarih)
    {
        var y = new BelgeYazici(baslik, altBaslik, tarih);
        string telefon = Tr.TelefonBicim(app.Ayar("firma_telefon"));
        string yetkiNo = app.SektorAyarMetin("yetki_belge_no").Trim();
        var iletisim = string.Join(" · ", new[]
        {
            telefon.Length > 0 ? "Tel: " + telefon : "",
            yetkiNo.Length > 0 ? "Yetki belge no: " + yetkiNo : ""
        }.Where(s => s.Length > 0));
        foreach (var satir in new[] { app.Ayar("firma_adi"), app.Ayar("firma_adres"), iletisim })
        {
            if (!string.IsNullOrWhiteSpace(satir)) y.UstBilgi.Add(satir.Trim());
        }
        return y;
    }

    /// <summary>
    /// Builds the document registered under <paramref name="kod"/> for the record. Null when the record
    /// does not exist, no writer is registered for the code, or the document condition
    /// (<c>Davranis.BelgeKosulu</c>) refuses the record. The title is the entity's document label
    /// (schema <c>belgeler</c>), the subtitle the record's display name.
    /// </summary>
    public static BelgeYazici? Olustur(Uygulama app, string varlik, long id, string kod)
    {
        var d = app.Davranis;
        var kayit = app.Bul(varlik, id);
        if (kayit == null || !d.BelgeYazicilari.TryGetValue(kod, out var yazici) || !d.BelgeAcik(kod, kayit, app)) return null;
        var belge = Yazici(app, BelgeEtiketi(app, varlik, kod), app.GorunumAdi(varlik, id), null, Saat.Bugun);
        yazici(belge, kayit, app);
        return belge;
    }

    /// <summary>The document label of the entity's schema, or the code.</summary>
    public static string BelgeEtiketi(Uygulama app, string varlik, string kod) =>
        app.Sema.Bul(varlik)?.Belgeler.FirstOrDefault(b => b.Kod == kod)?.Etiket ?? kod;
}
