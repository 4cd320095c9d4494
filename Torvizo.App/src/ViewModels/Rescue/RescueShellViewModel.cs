using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;

namespace Torvizo.App.ViewModels.Rescue;

/// <summary>La finestra del supporto di emergenza: le sue pagine, l'attività in corso e lo spegnimento.</summary>
public sealed partial class RescueShellViewModel : ObservableObject
{
    public RescueShellViewModel()
    {
        Pages = [new RestoreViewModel(), new FileRescueViewModel(), new BitLockerViewModel(), new BootRepairViewModel(), new AccountResetViewModel()];
        foreach (var p in Pages)
            p.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PageViewModel.IsBusy)) { OnPropertyChanged(nameof(IsAnyBusy)); OnPropertyChanged(nameof(BusyNotice)); }
            };
        Current = Pages[0];
    }

    public IReadOnlyList<PageViewModel> Pages { get; }

    [ObservableProperty] private PageViewModel _current;

    partial void OnCurrentChanged(PageViewModel? oldValue, PageViewModel newValue)
    {
        if (oldValue is not null) oldValue.IsActive = false;
        newValue.IsActive = true;
        newValue.OnShown();
    }

    public bool IsAnyBusy => Pages.Any(p => p.IsBusy);

    public string BusyNotice => Pages.FirstOrDefault(p => p.IsBusy) is { } p
        ? $"\"{p.Title}\" è ancora in corso ({p.Status}). Attendi la fine o annullala prima di chiudere."
        : "";

    /// <summary>Spegnimento partito: la finestra si chiude senza domande.</summary>
    public bool IsShuttingDown { get; private set; }

    [RelayCommand]
    private void ShutDown() => End(restart: false);

    [RelayCommand]
    private void Restart() => End(restart: true);

    private void End(bool restart)
    {
        if (IsAnyBusy) { Dialogs.Info("Operazione in corso", BusyNotice); return; }
        if (!Dialogs.Confirm(restart ? "Riavviare il computer?" : "Spegnere il computer?",
                "Torvizo Rescue verrà chiuso. Ricordati di scollegare la chiavetta se vuoi avviare Windows.",
                restart ? "Riavvia" : "Spegni")) return;
        IsShuttingDown = true;
        try { Process.Start(new ProcessStartInfo("wpeutil", restart ? "reboot" : "shutdown") { UseShellExecute = false, CreateNoWindow = true }); }
        catch (Win32Exception ex) { Dialogs.Error("Errore", ex.Message); IsShuttingDown = false; return; }
        System.Windows.Application.Current.Shutdown();
    }
}
