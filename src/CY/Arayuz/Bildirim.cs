using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CY.Arayuz;

/// <summary>Toast notifications in the corner of the main window; they fade out after a few seconds.</summary>
public static class Bildirim
{
    private static Panel? _alan;
    private static readonly List<(string Tur, string? Baslik, string Mesaj)> Bekleyenler = new();

    public static void Basari(string baslik, string mesaj) => Goster("basari", baslik, mesaj);

    public static void Hata(string baslik, string mesaj) => Goster("hata", baslik, mesaj);

    public static void Uyari(string baslik, string mesaj) => Goster("uyari", baslik, mesaj);

    public static void Bilgi(string baslik, string mesaj) => Goster("bilgi", baslik, mesaj);

    /// <summary>Shows a toast; tur is basari, hata, uyari or bilgi. Kept until a toast area exists.</summary>
    public static void Goster(string tur, string? baslik, string mesaj)
    {
        var alan = _alan;
        if (alan is null || Application.Current is null)
        {
            Bekleyenler.Add((tur, baslik, mesaj));
            if (Bekleyenler.Count > 20) Bekleyenler.RemoveAt(0);
            return;
        }
        if (!alan.Dispatcher.CheckAccess())
        {
            alan.Dispatcher.BeginInvoke(new Action(() => Goster(tur, baslik, mesaj)));
            return;
        }
        Ekle(alan, tur, baslik, mesaj);
    }

    /// <summary>Sets the panel that holds the toasts (the main window's corner), or null to detach.</summary>
    internal static void AlanAta(Panel? alan)
    {
        _alan = alan;
        if (alan is null) return;
        var bekleyen = Bekleyenler.ToList();
        Bekleyenler.Clear();
        foreach (var (tur, baslik, mesaj) in bekleyen) Ekle(alan, tur, baslik, mesaj);
    }

    private static void Ekle(Panel alan, string tur, string? baslik, string mesaj)
    {
        // Too many toasts at once: drop the oldest.
        while (alan.Children.Count >= 4) alan.Children.RemoveAt(0);

        var renk = Kabuk.TurRengi(tur);
        var govde = new DockPanel();
        var ikon = Kabuk.Ikon(tur switch { "basari" => "onay", "hata" => "uyari", "uyari" => "uyari", _ => "zil" }, 18, renk);
        ikon.VerticalAlignment = VerticalAlignment.Top;
        ikon.Margin = new Thickness(0, 1, 10, 0);
        DockPanel.SetDock(ikon, Dock.Left);
        govde.Children.Add(ikon);
        var metin = new StackPanel();
        var basligi = string.IsNullOrWhiteSpace(baslik) ? tur switch
        {
            "basari" => "Tamamlandı",
            "hata" => "Hata",
            "uyari" => "Uyarı",
            _ => "Bilgi",
        } : baslik!;
        metin.Children.Add(Kabuk.Yazi(basligi, 13, true));
        if (!string.IsNullOrWhiteSpace(mesaj))
        {
            var m = Kabuk.Yazi(mesaj, 12.5, false, Kabuk.Soluk);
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
            Cursor = Cursors.Hand,
            ToolTip = "Kapatmak için tıklayın",
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.18 },
        };

        var sure = tur == "hata" ? TimeSpan.FromSeconds(8) : TimeSpan.FromSeconds(4.5);
        var zamanlayici = new DispatcherTimer { Interval = sure };
        bool kapaniyor = false;
        void Kapat()
        {
            if (kapaniyor) return;
            kapaniyor = true;
            zamanlayici.Stop();
            var solma = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350));
            solma.Completed += (_, _) => alan.Children.Remove(kutu);
            kutu.BeginAnimation(UIElement.OpacityProperty, solma);
        }
        zamanlayici.Tick += (_, _) => Kapat();
        kutu.MouseLeftButtonUp += (_, _) => Kapat();
        // Hovering keeps the toast open.
        kutu.MouseEnter += (_, _) => { if (!kapaniyor) zamanlayici.Stop(); };
        kutu.MouseLeave += (_, _) => { if (!kapaniyor) zamanlayici.Start(); };

        kutu.Opacity = 0;
        alan.Children.Add(kutu);
        kutu.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        zamanlayici.Start();
    }
}
