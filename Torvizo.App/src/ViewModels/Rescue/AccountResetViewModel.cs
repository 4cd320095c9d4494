using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Rescue;

namespace Torvizo.App.ViewModels.Rescue;

/// <summary>Una chiavetta candidata per il supporto di emergenza.</summary>
public sealed record RescueDiskRow(DiskInfo Disk)
{
    public int Number => Disk.Number;
    public override string ToString() => $"Disco {Number}: {Disk.FriendlyName} — {Fmt.Bytes(Disk.Size)}";
}

/// <summary>Reimpostazione della password di un account locale di un'installazione di Windows.</summary>
public sealed partial class AccountResetViewModel : PageViewModel
{
    public override string Title => "Reimposta password";

    public ObservableCollection<WindowsInstallation> Installations { get; } = [];
    public ObservableCollection<LocalAccount> Accounts { get; } = [];

    [ObservableProperty] private WindowsInstallation? _selectedInstallation;
    [ObservableProperty] private LocalAccount? _selectedAccount;

    public override void OnShown() => _ = Load();

    [RelayCommand]
    private async Task Load()
    {
        var list = new List<WindowsInstallation>();
        await RunBusyAsync("Ricerca delle installazioni di Windows…", _ => { list = BootRepair.FindWindows(); return Task.CompletedTask; }, indeterminate: true);
        Installations.Clear();
        foreach (var w in list) Installations.Add(w);
        SelectedInstallation = Installations.FirstOrDefault();
        if (Installations.Count == 0) Status = "Nessuna installazione di Windows trovata. Se il disco è cifrato, sbloccalo prima con BitLocker.";
    }

    partial void OnSelectedInstallationChanged(WindowsInstallation? value)
    {
        Accounts.Clear();
        if (value is null) return;
        try { foreach (var a in AccountReset.List(value.Drive)) Accounts.Add(a); }
        catch (InvalidOperationException ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private void Reset()
    {
        if (SelectedInstallation is not { } w || SelectedAccount is not { } a) return;
        if (!Dialogs.Confirm("Togliere la password?",
                $"L'account \"{a.Name}\" di {w.Display} potrà accedere senza password. Potrai impostarne una nuova da Windows.",
                "Togli la password", destructive: true)) return;
        try
        {
            AccountReset.ClearPassword(w.Drive, a.Name);
            Status = $"Password dell'account \"{a.Name}\" rimossa.";
            OnSelectedInstallationChanged(w);
        }
        catch (InvalidOperationException ex) { Dialogs.Error("Errore", ex.Message); }
    }
}
