/*
 * Puts a notification-area icon on screen and routes its menu items, double-click and balloon
 * click to the three callbacks supplied by the caller. The icon holds no application logic of its
 * own. The image is loaded from a WPF pack resource but shown through the Windows Forms
 * NotifyIcon.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Torvizo.App.Services;

public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIcon(Action open, Action runAll, Action exit)
    {
        var info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/torvizo.ico"));
        _icon = new NotifyIcon
        {
            Icon = new Icon(info!.Stream),
            Text = "Torvizo Backup Suite",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        _icon.ContextMenuStrip.Items.Add("Apri Torvizo", null, (_, _) => open());
        _icon.ContextMenuStrip.Items.Add("Esegui tutti i backup ora", null, (_, _) => runAll());
        _icon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        _icon.ContextMenuStrip.Items.Add("Esci", null, (_, _) => exit());
        _icon.DoubleClick += (_, _) => open();
        _icon.BalloonTipClicked += (_, _) => open();
    }

    /// <summary>
    /// Balloons are requested for 8000 ms. The warning flag picks the warning icon instead of the
    /// information icon.
    /// </summary>
    public void ShowBalloon(string title, string text, bool warning) => _icon.ShowBalloonTip(8000, title, text, warning ? ToolTipIcon.Warning : ToolTipIcon.Info);

    public void Dispose()
    {
        // Hiding the icon before disposing it removes it from the tray at once, instead of leaving
        // it there until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
