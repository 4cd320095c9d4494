/*
 * Checks whether a newer version has been published and, on request, downloads and starts its
 * installer. OnShown runs Check by itself the first time the page appears, if the update channel
 * is configured. Check stores what it finds in _pending, and DownloadInstall works only from that
 * stored result. Both commands run their work through RunBusyAsync, then read the Status text to
 * tell whether it failed or was cancelled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Torvizo.App.Services;

namespace Torvizo.App.ViewModels;

// The "Aggiornamenti" page: a manual check of the published version and, when there is a newer
// one, its download and installation.
public sealed partial class UpdatesViewModel : PageViewModel
{
    /// <summary>
    /// Set as soon as a check starts, even if it then fails, so OnShown does not start another
    /// automatic check.
    /// </summary>
    [ObservableProperty] private bool _checked;

    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private string _latestVersion = "";
    [ObservableProperty] private string _latestDate = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _checkStatus = Updater.IsConfigured
        ? "Premi \"Cerca aggiornamenti\" per controllare se c'è una versione più recente."
        : "Il canale degli aggiornamenti non è ancora configurato in questa build.";

    /// <summary>
    /// Result of the last successful check. It is null when the installed version is already the
    /// latest, and then DownloadInstall does nothing.
    /// </summary>
    private UpdateInfo? _pending;

    public override string Title => "Aggiornamenti";

    public string CurrentVersion => Updater.CurrentText;

    public override void OnShown()
    {
        if (!Checked && Updater.IsConfigured)
        {
            Check();
        }
    }

    [RelayCommand]
    private async Task Check()
    {
        if (!Updater.IsConfigured)
        {
            CheckStatus = "Il canale degli aggiornamenti non è ancora configurato in questa build.";
            return;
        }
        Checked = true;
        UpdateInfo? found = null;
        await RunBusyAsync("Controllo aggiornamenti…", async ct =>
        {
            found = await Updater.CheckAsync(ct);
        }, true);
        // An error or a cancellation is detected only from the Status prefix. In that case
        // _pending and the displayed fields keep their earlier values.
        if (Status.StartsWith("Errore") || Status.StartsWith("Operazione annullata"))
        {
            return;
        }

        _pending = found;
        if (found is null)
        {
            UpdateAvailable = false;
            CheckStatus = "Hai già l'ultima versione (installata: " + CurrentVersion + ").";
            Status = CheckStatus;
            return;
        }

        UpdateAvailable = true;
        LatestVersion = found.VersionText;
        LatestDate = found.Date;
        Notes = string.IsNullOrWhiteSpace(found.Notes) ? "(nessuna nota di rilascio)" : found.Notes;
        CheckStatus = $"È disponibile la versione {found.VersionText} del {found.Date} (hai la {CurrentVersion}).";
        Status = CheckStatus;
    }

    [RelayCommand]
    private async Task DownloadInstall()
    {
        UpdateInfo? info = _pending;
        if (info is null)
        {
            return;
        }
        if (!Dialogs.Confirm(
                "Scaricare e installare l'aggiornamento?",
                $"Verrà scaricata e installata la versione {info.VersionText}.\n\nL'app verrà chiusa durante l'installazione e riaperta al termine. Windows chiederà i permessi di amministratore.",
                "Scarica e installa", false, "Annulla"))
        {
            return;
        }
        string? installer = null;
        await RunBusyAsync($"Scaricamento della versione {info.VersionText}…", async ct =>
        {
            // The progress value p is a percentage shown without decimals, so 42.7 becomes "43%".
            installer = await Updater.DownloadAsync(
                info, new Progress<double>(p => ReportProgress(p, $"Scaricamento della versione {info.VersionText}… {p:N0}%")), ct);
        }, false);
        // A null path, or a Status showing an error or cancellation, stops here, so the installer
        // starts only after a completed download.
        if (installer is null || Status.StartsWith("Errore") || Status.StartsWith("Operazione annullata"))
        {
            return;
        }
        Status = "Avvio dell'installazione…";
        Updater.RunInstaller(installer);
    }
}
