using System.Windows;
using System.Windows.Media;

namespace Torvizo.App.Services;

/// <summary>Aspetto comune delle finestre di dialogo di Torvizo.</summary>
public static class ChromeHelper
{
    /// <summary>owned: centrata sulla finestra principale se visibile, altrimenti sullo schermo.</summary>
    public static void MakeDialog(Window window, bool resizable, bool owned = false)
    {
        window.ResizeMode = resizable ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
        var main = Application.Current?.MainWindow;
        window.ShowInTaskbar = main is not { IsVisible: true };
        window.Background = SystemColors.WindowBrush;
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
        window.UseLayoutRounding = true;
        if (!owned) return;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (main is { IsVisible: true } && main != window)
        {
            window.Owner = main;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}

/// <summary>In XAML <c>{s:ShowIf Path}</c>: Visibility from a bool property (Collapsed when false).</summary>
public sealed class ShowIf : System.Windows.Data.Binding
{
    private static readonly System.Windows.Controls.BooleanToVisibilityConverter Vis = new();

    public ShowIf(string path) : base(path) => Converter = Vis;
}

/// <summary>In XAML <c>{s:Live Path}</c>: the source is updated on every keystroke.</summary>
public sealed class Live : System.Windows.Data.Binding
{
    public Live(string path) : base(path) => UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged;
}
