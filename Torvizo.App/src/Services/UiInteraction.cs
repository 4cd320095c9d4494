/*
 * Implements the backup engine's interaction callbacks by posting each piece of window work to the
 * UI dispatcher. The engine can therefore call them from any thread. One waiting window per job id
 * is kept in _waiting, which is touched only inside dispatcher callbacks. Because of that, a
 * repeated ShowWaiting for the same job replaces its window, and HideWaiting closes it. Phone
 * pairing keeps at most one dialog and one DevicePaired handler: each new request closes the
 * previous dialog and detaches the earlier handler before attaching its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Phone;

namespace Torvizo.App.Services;

/// <summary>Finestre sul thread dell'interfaccia per le richieste del motore.</summary>
public sealed class UiInteraction : IBackupInteraction
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Read and written only on the dispatcher thread, so it needs no lock.
    /// </summary>
    private readonly Dictionary<Guid, Window> _waiting = new();
    private Window? _pairingWindow;
    private Action<PairedDevice>? _onPaired;

    public UiInteraction(System.Windows.Threading.Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>
    /// Blocks only the dispatcher, not the caller. The returned task completes with the user's
    /// answer from the dialog.
    /// </summary>
    public Task<bool> AskInsertDestinationAsync(BackupJob job, CancellationToken ct)
        => _dispatcher.InvokeAsync(() => Dialogs.AskInsertDisk(job.Name, job.Destination.ToString())).Task;

    /// <summary>
    /// Returns at once; the window is built later on the UI thread.
    /// </summary>
    public void ShowWaiting(BackupJob job, string message, CancellationTokenSource cancel)
        => _dispatcher.BeginInvoke(() =>
        {
            // A second message for the same job closes the earlier window rather than stacking
            // windows.
            if (_waiting.Remove(job.Id, out var old)) old.Close();
            var win = new Window { Title = "Torvizo - in attesa", Width = 460, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true };
            ChromeHelper.MakeDialog(win, false);
            var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
            panel.Children.Add(new TextBlock { Text = job.Name, FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14), LineHeight = 20, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextSecondary"] });
            panel.Children.Add(new ProgressBar { IsIndeterminate = true });
            var cancelButton = new Button { Content = "Annulla backup", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            // Cancel is signalled before the window closes. The _waiting entry stays until
            // HideWaiting or the next ShowWaiting for the job.
            cancelButton.Click += (_, _) => { cancel.Cancel(); win.Close(); };
            panel.Children.Add(cancelButton);
            win.Content = panel;
            _waiting[job.Id] = win;
            win.Show();
        });

    public void HideWaiting(BackupJob job) => _dispatcher.BeginInvoke(() => { if (_waiting.Remove(job.Id, out var w)) w.Close(); });

    /// <summary>
    /// Unlike the other members this one is not marshalled. It creates a window directly, so it
    /// must be called on the UI thread.
    /// </summary>
    public void ShowPairing(PairingRequest req, PhoneServer server)
    {
        _pairingWindow?.Close();
        // A rejected or superseded request's handler goes, so only this request's pairing notifies.
        server.DevicePaired -= _onPaired;
        _pairingWindow = Dialogs.ShowPairing(req, () => server.RejectPairing(req.PairingId));
        // The handler is declared null first so its own body can refer to it and unsubscribe.
        Action<PairedDevice>? onPaired = null;
        onPaired = d =>
        {
            // One-shot: the handler detaches itself after the first pairing.
            server.DevicePaired -= onPaired;
            // DevicePaired may arrive on a server thread, so closing the window and notifying are
            // posted to the dispatcher.
            _dispatcher.BeginInvoke(() =>
            {
                _pairingWindow?.Close();
                _pairingWindow = null;
                AppServices.Current.Notify("Telefono associato", $"\"{d.Name}\" ora può fare il backup su questo PC.", false);
            });
        };
        // The handler is stored in _onPaired so the next request can detach it.
        server.DevicePaired += _onPaired = onPaired;
    }
}
