/*
 * Hosts the rescue shell view model and guards closing. While any operation is busy, the close is
 * cancelled and a notice is shown. Otherwise the user must confirm the close. A shutdown already
 * in progress closes without asking.
 */
using System.ComponentModel;
using System.Windows;
using Torvizo.App.Services;
using Torvizo.App.ViewModels.Rescue;

namespace Torvizo.App.Views.Rescue;

public partial class RescueWindow : Window
{
    public RescueWindow()
    {
        InitializeComponent();
        DataContext = new RescueShellViewModel();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Both checks are skipped when the DataContext is not the shell view model or it is
        // already shutting down.
        if (DataContext is not RescueShellViewModel vm || vm.IsShuttingDown) return;

        if (vm.IsAnyBusy)
        {
            e.Cancel = true;
            Dialogs.Info("Operazione in corso", vm.BusyNotice);
            return;
        }

        // Chiudere l'interfaccia libera il prompt: l'operatore torna a cmd.exe.
        if (!Dialogs.Confirm("Chiudere Torvizo Rescue?",
            "Torvizo verrà chiuso e resterà solo il prompt dei comandi. Per riaprirlo digita torvizo-launch, per riavviare usa wpeutil reboot.",
            "Chiudi Torvizo", false, "Annulla"))
            e.Cancel = true;
    }
}
