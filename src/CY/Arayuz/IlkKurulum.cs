/*
 * Builds the first-run dialog from the sector's labels and texts, and closes it with DialogResult
 * true on either of two exits. One exit creates the manager account and stores the office name.
 * The other sets Demo. Kur runs its checks and writes inside KayitIslemleri.Dene, so a Hata
 * appears as a message and the window stays open.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// First run (no user yet): the office name and the manager account, or "Demo ile başla".
/// </summary>
internal sealed class IlkKurulum : Window
{
    private readonly Uygulama _app;
    private readonly MetinAlani _firma;
    private readonly MetinAlani _ad = Ui.Metin("Adınız soyadınız", null, null, true);
    private readonly MetinAlani _eposta = Ui.Metin("E-posta (giriş adı)", null, "ad@ofis.com", true);
    private readonly PasswordBox _sifre = Kabuk.Sifre();
    private readonly PasswordBox _tekrar = Kabuk.Sifre();

    /// <summary>True when "Demo ile başla" was chosen.</summary>
    public bool Demo { get; private set; }

    public IlkKurulum(Uygulama app)
    {
        _app = app;
        var sektor = app.Sektor;
        // Built here rather than in a field initializer because its label and example text come
        // from app.Sektor.
        _firma = Ui.Metin(sektor.FirmaEtiketi + " adı", null, sektor.FirmaOrnegi, true);
        GirisPenceresi.Kur(this, sektor, "İlk kurulum", Ui.Dikey(12,
            Kabuk.Yazi("Hoş geldiniz", 22, true),
            Kabuk.Yazi(sektor.FirmaEtiketi + " bilgilerini ve yönetici hesabınızı oluşturun.", 12.5, false, Tema.Soluk),
            _firma, _ad, _eposta,
            Kabuk.Etiketli("Şifre", _sifre),
            Kabuk.Etiketli("Şifre (tekrar)", _tekrar),
            GirisPenceresi.Dugme("Kurulumu tamamla", true, Kur),
            GirisPenceresi.Dugme("Demo ile başla", false, () =>
            {
                // Demo is set before DialogResult because setting DialogResult closes the modal
                // window; the caller reads Demo after a true result to tell the two exits apart.
                Demo = true;
                DialogResult = true;
            }),
            Kabuk.Yazi("Demo, örnek " + sektor.DemoFirmaAdi + " verileriyle ayrı bir dosyada açılır; ofisinizin veritabanı boş kalır.", 11.5, false, Tema.Soluk)));
        // The office name box takes the keyboard focus once the window is shown.
        Loaded += (_, _) => _firma.Kutu.Focus();
    }

    private void Kur()
    {
        // Trimmed first, so a name of only spaces counts as empty and is rejected below.
        var firma = _firma.Deger.Trim();
        if (KayitIslemleri.Dene(_app, () =>
        {
            if (firma.Length == 0) throw new Hata(_app.Sektor.FirmaEtiketi + " adını yazın.");
            // Both checks run before any write, so a failed check stores nothing.
            if (_sifre.Password != _tekrar.Password) throw new Hata("Şifreler aynı değil.");
            // The account is created before the office name is written; if creation throws,
            // firma_adi is not set and the dialog stays open.
            _app.KullaniciOlustur(_ad.Deger, _eposta.Deger, _sifre.Password, "yonetici");
            _app.AyarYaz("firma_adi", firma);
        }))
            DialogResult = true;
    }
}
