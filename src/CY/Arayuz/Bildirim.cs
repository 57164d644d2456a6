using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CY.Arayuz;

/// <summary>Toast notifications in the corner of the main window; they close after a few seconds.</summary>
public static class Bildirim
{
    private static Panel? _alan;

    public static void Basari(string baslik, string mesaj) => Goster("basari", baslik, mesaj);

    /// <summary>Sets the panel that holds the toasts (the main window's corner).</summary>
    internal static void AlanAta(Panel alan) => _alan = alan;

    /// <summary>Shows a toast; tur is basari, hata, uyari or bilgi. Without a title the message is the
    /// toast's only line.</summary>
    public static void Goster(string tur, string? baslik, string mesaj)
    {
        var alan = _alan;
        if (alan is null) return;
        // Too many toasts at once: drop the oldest.
        while (alan.Children.Count >= 4) alan.Children.RemoveAt(0);

        var renk = Kabuk.TurRengi(tur);
        var govde = new DockPanel();
        var ikon = Ikonlar.Olustur(Kabuk.TurIkonu(tur), 18, renk);
        ikon.VerticalAlignment = VerticalAlignment.Top;
        ikon.Margin = new Thickness(0, 1, 10, 0);
        DockPanel.SetDock(ikon, Dock.Left);
        govde.Children.Add(ikon);
        var metin = new StackPanel();
        metin.Children.Add(Kabuk.Yazi(baslik ?? mesaj, 13, true));
        if (baslik is not null)
        {
            var m = Kabuk.Yazi(mesaj, 12.5, false, Tema.Soluk);
            m.Margin = new Thickness(0, 2, 0, 0);
            metin.Children.Add(m);
        }
        govde.Children.Add(metin);

        var kutu = new Border
        {
            Width = 340,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
            Background = Brushes.White,
            BorderBrush = renk,
            BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(6),
            Child = govde,
        };
        alan.Children.Add(kutu);

        var zamanlayici = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tur == "hata" ? 8 : 4.5) };
        zamanlayici.Tick += (_, _) =>
        {
            zamanlayici.Stop();
            alan.Children.Remove(kutu);
        };
        zamanlayici.Start();
    }
}
