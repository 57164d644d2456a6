using CY.Veri;

namespace CY.Arayuz;

/// <summary>Runs user actions with error reporting and tells open screens that records changed.</summary>
public static class KayitIslemleri
{
    /// <summary>Raised with the entity name after its records changed (open screens of it refresh).</summary>
    public static event Action<string>? Degisti;

    /// <summary>
    /// Runs the action; a business error (Hata, DogrulamaHatasi) is shown as a message and false is
    /// returned. Other failures reach the application's unhandled-error handler, which shows them.
    /// </summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Hata e)
        {
            Ileti.Hata(e.Message);
            return false;
        }
    }

    /// <summary>Announces that records of the entity changed (the callers' id, 0 for several, is not used).</summary>
    public static void Duyur(string varlik, long id = 0) => Degisti?.Invoke(varlik);
}
