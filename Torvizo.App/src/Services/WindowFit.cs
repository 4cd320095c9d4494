using System.Windows;

namespace Torvizo.App.Services;

/// <summary>Ogni finestra aperta viene ristretta e spostata dentro l'area utile dello schermo.</summary>
public static class WindowFit
{
    public static void Register() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window w || w.WindowState != WindowState.Normal) return;
        var area = SystemParameters.WorkArea;
        var width = Math.Min(w.ActualWidth, area.Width);
        var height = Math.Min(w.ActualHeight, area.Height);
        if (width < w.ActualWidth || height < w.ActualHeight)
        {
            // Content-sized windows would grow back, so they switch to a fixed size first.
            w.SizeToContent = SizeToContent.Manual;
            w.Width = width;
            w.Height = height;
        }
        if (double.IsNaN(w.Left) || double.IsNaN(w.Top)) return;
        w.Left = Math.Max(area.Left, Math.Min(w.Left, area.Right - width));
        w.Top = Math.Max(area.Top, Math.Min(w.Top, area.Bottom - height));
    }
}
