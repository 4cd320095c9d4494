using System.Windows;
using System.Windows.Media;

namespace Torvizo.App.Services;

/// <summary>Aspetto comune delle finestre di dialogo di Torvizo.</summary>
public static class ChromeHelper
{
    public static void MakeDialog(Window window, bool resizable)
    {
        window.ResizeMode = resizable ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
        window.ShowInTaskbar = Application.Current?.MainWindow is not { IsVisible: true };
        window.Background = SystemColors.WindowBrush;
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
        window.UseLayoutRounding = true;
    }
}
