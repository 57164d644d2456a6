using CY.Veri;

namespace CY.Arayuz;

/// <summary>Runs user actions with error reporting and tells open screens that records changed.</summary>
public static class KayitIslemleri
{
    /// <summary>Raised with the entity name after its records changed (open screens of it refresh).</summary>
    public static event Action<string>? Degisti;

    /// <summary>
    /// Runs the action; a business error (Hata, DogrulamaHatasi) or any other failure is shown as a
    /// message and false is returned.
    /// </summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi e)
        {
            var satirlar = e.Hatalar.Values.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().ToList();
            Ileti.Hata(satirlar.Count > 0 ? string.Join(Environment.NewLine, satirlar.Select(m => "• " + m)) : e.Message,
                "Kayıt doğrulanamadı");
            return false;
        }
        catch (Hata e)
        {
            Ileti.Hata(e.Message);
            return false;
        }
        catch (Exception e) when (e is not OutOfMemoryException and not StackOverflowException)
        {
            Baslat.HataGunlugu(app, e);
            Ileti.Hata("Beklenmeyen bir hata oluştu: " + e.Message);
            return false;
        }
    }

    /// <summary>Announces that records of the entity changed (id 0: several / unknown).</summary>
    public static void Duyur(string varlik, long id = 0)
    {
        var isleyiciler = Degisti?.GetInvocationList();
        if (isleyiciler is null) return;
        // One failing screen must not stop the others from refreshing.
        foreach (var isleyici in isleyiciler)
        {
            try
            {
                ((Action<string>)isleyici)(varlik);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Baslat.HataGunlugu(Gezgin.App, e);
            }
        }
    }
}
