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
    /// <paramref name="belgeNo"/> is an optional reference printed beside the date.
    /// </summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, string? belgeNo, DateTime tarih)
    {
        var y = new BelgeYazici(baslik, string.IsNullOrWhiteSpace(altBaslik) ? null : altBaslik.Trim(), tarih)
        {
            BelgeNo = string.IsNullOrWhiteSpace(belgeNo) ? null : belgeNo.Trim()
        };
        string firma = (app.Ayar("firma_adi") ?? "").Trim();
        string adres = (app.Ayar("firma_adres") ?? "").Trim();
        string telefon = (app.Ayar("firma_telefon") ?? "").Trim();
        string yetkiNo = (app.SektorAyarMetin("yetki_belge_no") ?? "").Trim();

        if (firma.Length > 0) y.UstBilgi.Add(firma);
        if (adres.Length > 0) y.UstBilgi.Add(string.Join(" ", adres.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
        var iletisim = new List<string>();
        if (telefon.Length > 0) iletisim.Add("Tel: " + Tr.TelefonBicim(telefon));
        if (yetkiNo.Length > 0) iletisim.Add("Yetki belge no: " + yetkiNo);
        if (iletisim.Count > 0) y.UstBilgi.Add(string.Join(" · ", iletisim));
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
        if (!d.BelgeYazicilari.TryGetValue(kod, out var yazici)) return null;
        var kayit = app.Bul(varlik, id);
        if (kayit == null) return null;
        if (d.BelgeKosullari.TryGetValue(kod, out var kosul) && !kosul(kayit, app)) return null;

        string baslik = BelgeEtiketi(app, varlik, kod);
        string altBaslik = app.GorunumAdi(varlik, id);
        var belge = Yazici(app, baslik, altBaslik, null, Saat.Bugun);
        yazici(belge, kayit, app);
        return belge;
    }

    /// <summary>The document label of the entity's schema, or a readable form of the code.</summary>
    public static string BelgeEtiketi(Uygulama app, string varlik, string kod)
    {
        string? etiket = null;
        try
        {
            etiket = app.Varlik(varlik).Belgeler.FirstOrDefault(b => b.Kod == kod)?.Etiket;
        }
        catch (Hata)
        {
            // Unknown entity: fall back to the code.
        }
        if (!string.IsNullOrWhiteSpace(etiket)) return etiket;
        var metin = kod.Replace('-', ' ').Replace('_', ' ').Trim();
        return metin.Length == 0 ? "Belge" : char.ToUpper(metin[0], new System.Globalization.CultureInfo("tr-TR")) + metin[1..];
    }
}
