/*
 * Drives the rescue media page: it lists candidate USB disks and already-connected rescue media,
 * and turns the page's settings into RescueOptions for writing a USB stick, saving an ISO,
 * updating existing media or adding a boot menu entry. The USB, ISO and boot menu commands go
 * through RequireRescueLicense, then a confirmation or save dialog, then PrepareAsync followed by
 * the matching write call inside RunBusyAsync, with status and progress callbacks routed through
 * OnUi. The outcome is judged afterwards from Status or, for the boot menu, by re-reading
 * IsInstalled. The refresh methods rebuild the observable lists and status fields.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Licensing;
using Torvizo.Core.Rescue;

namespace Torvizo.App.ViewModels.Rescue;

/// <summary>Pagina "Supporto di emergenza": creare la chiavetta di ripristino, l'immagine ISO o
/// la voce del menu di avvio, e aggiornare il supporto già presente. Creare tutto questo è nel
/// modulo a pagamento; il ripristino dei dati dal supporto resta gratis.</summary>
public sealed partial class RescueMediaViewModel : PageViewModel
{
    public override string Title => "Supporto di emergenza";

    /// <summary>
    /// Rebuilt from scratch by RefreshUsb; the selected row's Number is the disk that CreateUsb
    /// erases.
    /// </summary>
    public ObservableCollection<RescueDiskRow> UsbDisks { get; } = [];

    /// <summary>
    /// Filled by RefreshMedia from FindConnectedMedia; the selected entry is the one UpdateMedia
    /// rewrites.
    /// </summary>
    public ObservableCollection<RescueMediaInfo> ConnectedMedia { get; } = [];

    public IReadOnlyList<string> SourceModes { get; } =
        ["Ambiente ripristino di questo PC (consigliato, senza download)", "Windows PE da Microsoft (scarica ~1 GB)"];

    [ObservableProperty] public partial string SourceMode { get; set; }

    [ObservableProperty] public partial bool IncludeDrivers { get; set; } = true;

    [ObservableProperty] public partial RescueDiskRow? SelectedUsb { get; set; }

    [ObservableProperty] public partial RescueMediaInfo? SelectedMedia { get; set; }

    [ObservableProperty] public partial bool BootMenuInstalled { get; set; }

    [ObservableProperty] public partial string BootMenuStatus { get; set; } = "";

    [ObservableProperty] public partial bool CanUseBootMenu { get; set; }

    public RescueMediaViewModel()
    {
        // Defaulting to the first label makes MakeOptions choose the local recovery environment
        // until the user picks the other entry.
        SourceMode = SourceModes[0];
        // ShowsDisks is given a callback that rebuilds the USB list whenever it is invoked.
        ShowsDisks(_ => RefreshUsb());
    }

    public override void OnShown()
    {
        // All three are re-read on every showing, so disks, media and boot entry changes made
        // while the page was hidden appear.
        RefreshUsb();
        RefreshMedia();
        RefreshBootMenu();
    }

    /// <summary>
    /// The source kind is chosen by comparing the label text with the first entry, so reordering or
    /// editing SourceModes changes which source is used. The licence key is sent only for Licensed and
    /// the trial end only for Trial; any other kind sends neither.
    /// </summary>
    private RescueOptions MakeOptions() => new()
    {
        Source = SourceMode == SourceModes[0] ? WinPeSourceKind.Local : WinPeSourceKind.Microsoft,
        IncludeDrivers = IncludeDrivers,
        LicenseKey = App.License.Status.Kind == LicenseKind.Licensed ? ReadLicenseKey() : null,
        TrialEndsUtc = App.License.Status.Kind == LicenseKind.Trial ? App.License.Status.ExpiresUtc : null
    };

    private string? ReadLicenseKey()
    {
        // A missing key file gives null, and so does an IOException while reading; other exception
        // types are not caught here. Surrounding whitespace is trimmed off the key.
        var file = Path.Combine(App.Paths.Root, "license.lic");
        try { return File.Exists(file) ? File.ReadAllText(file).Trim() : null; }
        catch (IOException) { return null; }
    }

    [RelayCommand]
    private void RefreshUsb()
    {
        // The previous disk number is remembered so the same disk stays selected. Example: with
        // disk 3 selected and disks 1 and 3 found again, 3 stays selected; if disk 3 is gone, disk
        // 1 is chosen; if none are found, SelectedUsb becomes null and CreateUsb reports that no
        // disk is connected.
        var keep = SelectedUsb?.Number;
        UsbDisks.Clear();
        foreach (var d in App.RescueMedia.CandidateDisks()) UsbDisks.Add(new RescueDiskRow(d));
        SelectedUsb = UsbDisks.FirstOrDefault(d => d.Number == keep) ?? UsbDisks.FirstOrDefault();
    }

    [RelayCommand]
    private void RefreshMedia()
    {
        ConnectedMedia.Clear();
        foreach (var m in RescueMediaService.FindConnectedMedia()) ConnectedMedia.Add(m);
        // Selection is not preserved here: after each refresh the first connected medium is
        // selected, or null when none is found.
        SelectedMedia = ConnectedMedia.FirstOrDefault();
    }

    private void RefreshBootMenu()
    {
        BootMenuInstalled = App.BootMenu.IsInstalled;
        // CanUseBootMenu is true only when CannotInstallReason returns null. When the entry is
        // installed the status names SystemDrive and any reason is not shown; otherwise the
        // reason, if any, replaces the default hint.
        var reason = BootMenuEntry.CannotInstallReason();
        CanUseBootMenu = reason == null;
        BootMenuStatus = BootMenuInstalled
            ? $"Voce \"Torvizo Rescue\" attiva nel menu di avvio (disco {BootMenuEntry.SystemDrive})."
            : reason ?? "Puoi aggiungere Torvizo al menu di avvio di Windows, per usarlo senza chiavetta.";
    }

    [RelayCommand]
    private async Task CreateUsb()
    {
        // The licence and admin check comes first, so a user without the module never reaches the
        // erase confirmation.
        if (!RequireRescueLicense()) return;
        // Copying SelectedUsb into a local fixes the target disk for the whole operation, even if
        // a RefreshUsb replaces the selection while writing.
        var disk = SelectedUsb;
        if (disk == null)
        {
            Dialogs.Error("Nessun disco", "Collega una chiavetta USB (almeno 8 GB) e premi Aggiorna.");
            return;
        }
        // Returning false here stops before any options are built or anything is written.
        if (!Dialogs.ConfirmTyped("Creare il supporto di emergenza",
                $"TUTTI i dati sul disco {disk.Number} ({disk.Disk.FriendlyName}, {Fmt.Bytes(disk.Disk.Size)}) verranno cancellati.", "CREA"))
            return;

        // Options, including the licence key read from disk, are captured once before the busy run
        // and shared by PrepareAsync and WriteUsb.
        var o = MakeOptions();
        await RunBusyAsync("Preparazione del supporto di emergenza…", async ct =>
        {
            // PrepareAsync produces the build that WriteUsb then writes; WriteUsb runs through
            // Task.Run, and its progress goes straight to ReportProgress rather than through
            // SetProgress.
            var build = await App.RescueMedia.PrepareAsync(o, s => OnUi(() => Status = s),
                p => SetProgress(p), ct);
            await Task.Run(() => App.RescueMedia.WriteUsb(disk.Number, o, build, App.Paths.JobsFile,
                s => OnUi(() => Status = s), p => OnUi(() => ReportProgress(p)), ct), ct);
        });
        // Success is read from the status text: anything starting with "Errore" or "Operazione annullata"
        // counts as a failure, so the message below is skipped and the media list is not refreshed.
        if (!Status.StartsWith("Errore") && !Status.StartsWith("Operazione annullata"))
        {
            Dialogs.Info("Supporto pronto", "La chiavetta di emergenza Torvizo è pronta. Per avviare il " +
                "PC da questa chiavetta, al riavvio apri il menu di avvio (di solito F12, F11, F9 o Esc) e scegli la chiavetta.");
            RefreshMedia();
        }
    }

    [RelayCommand]
    private async Task CreateIso()
    {
        if (!RequireRescueLicense()) return;
        var path = Pickers.Save("Salva l'immagine di emergenza", "Immagine ISO (*.iso)|*.iso", "Torvizo-Rescue.iso");
        // A null path means the save dialog was dismissed, so nothing is prepared.
        if (path == null) return;

        var o = MakeOptions();
        await RunBusyAsync("Creazione del file ISO…", async ct =>
        {
            var build = await App.RescueMedia.PrepareAsync(o, s => OnUi(() => Status = s),
                p => SetProgress(p), ct);
            // WriteIsoAsync is awaited directly and its progress passes through SetProgress, so
            // negative values switch to the indeterminate state.
            await App.RescueMedia.WriteIsoAsync(path, o, build, App.Paths.JobsFile,
                s => OnUi(() => Status = s), p => OnUi(() => SetProgress(p)), ct);
        });
        if (!Status.StartsWith("Errore") && !Status.StartsWith("Operazione annullata"))
            Dialogs.Info("ISO pronta", $"Il file ISO è stato creato in:\n{path}\n" +
                "Puoi masterizzarlo su DVD o scriverlo su una chiavetta con uno strumento come Rufus.");
    }

    [RelayCommand]
    private async Task UpdateMedia()
    {
        // Nothing happens when no medium is selected; updating has no licence check, unlike the
        // three create commands.
        if (SelectedMedia is not { } media) return;
        // Media flagged NeedsRebuild are refused before any confirmation is shown.
        if (media.NeedsRebuild)
        {
            Dialogs.Error("Supporto da ricreare", "Questo supporto è stato creato con una versione troppo diversa: ricrealo da zero.");
            return;
        }
        if (!Dialogs.Confirm("Aggiornare il supporto?",
                $"L'app Torvizo sulla chiavetta {media.Drive} verrà sostituita con la versione {RescueMediaService.AppVersion} di questo PC. " +
                "I backup e i file salvati sulla chiavetta restano dove sono. Non scollegarla finché l'operazione non è terminata.",
                "Aggiorna", destructive: false))
            return;

        var o = MakeOptions();
        await RunBusyAsync("Aggiornamento del supporto…", ct =>
        {
            // UpdateMedia is called synchronously inside the delegate, which then returns an
            // already completed task; no PrepareAsync build is made for an update.
            App.RescueMedia.UpdateMedia(media, o, App.Paths.JobsFile,
                p => OnUi(() => ReportProgress(p)), ct);
            return Task.CompletedTask;
        });
        if (!Status.StartsWith("Errore") && !Status.StartsWith("Operazione annullata"))
            Status = $"Supporto in {media.Drive} aggiornato alla versione {RescueMediaService.AppVersion}.";
    }

    [RelayCommand]
    private async Task InstallBootMenu()
    {
        if (!RequireRescueLicense()) return;
        if (!Dialogs.Confirm("Aggiungere Torvizo al menu di avvio?",
                "Verrà aggiunta la voce \"Torvizo Rescue\" al menu di avvio di Windows (i suoi file " +
                "vengono copiati sul disco di sistema). Windows continuerà ad avviarsi normalmente; la " +
                "voce compare per qualche secondo all'accensione. Puoi rimuoverla in qualsiasi momento.",
                "Aggiungi", destructive: false))
            return;

        var o = MakeOptions();
        await RunBusyAsync("Aggiunta di Torvizo al menu di avvio…", async ct =>
        {
            var build = await App.RescueMedia.PrepareAsync(o, s => OnUi(() => Status = s),
                p => SetProgress(p), ct);
            await Task.Run(() => App.BootMenu.Install(App.RescueMedia, o, build, App.Paths.JobsFile,
                s => OnUi(() => Status = s), p => OnUi(() => ReportProgress(p)), ct), ct);
        });
        // Success is judged by re-reading IsInstalled through RefreshBootMenu, not from the status
        // text as in the USB and ISO commands.
        RefreshBootMenu();
        if (BootMenuInstalled)
            Dialogs.Info("Fatto", "Al prossimo riavvio comparirà la voce \"Torvizo Rescue\" nel menu di avvio.");
    }

    [RelayCommand]
    private void RemoveBootMenu()
    {
        if (!Dialogs.Confirm("Rimuovere la voce?",
                "La voce \"Torvizo Rescue\" verrà tolta dal menu di avvio e i suoi file eliminati.",
                "Rimuovi", destructive: true)) return;
        // Removal has no licence check. Any exception is shown as an error dialog, and
        // RefreshBootMenu runs afterwards in either case.
        try { App.BootMenu.Remove(); Status = "Voce rimossa dal menu di avvio."; }
        catch (Exception ex) { Dialogs.Error("Errore", ex.Message); }
        RefreshBootMenu();
    }

    [RelayCommand]
    private void RebootIntoRescue()
    {
        // Returns silently, without a message, when no entry is installed.
        if (!App.BootMenu.IsInstalled) return;
        if (!Dialogs.Confirm("Riavviare ora?", "Il computer verrà riavviato nell'ambiente di ripristino Torvizo.",
                "Riavvia ora", destructive: true)) return;
        try { App.BootMenu.RebootIntoRescue(true); }
        catch (Exception ex) { Dialogs.Error("Errore", ex.Message); }
    }

    private void SetProgress(double p)
    {
        OnUi(() =>
        {
            // A negative value turns on the indeterminate state and is not passed on. Example: -1
            // sets ProgressIndeterminate; 0.4 goes to ReportProgress.
            if (p < 0) { ProgressIndeterminate = true; return; }
            ReportProgress(p);
        });
    }

    private bool RequireRescueLicense()
    {
        // The admin check runs first; if it fails, the module check and its message are skipped.
        if (!RequireAdmin()) return false;
        if (!App.IsEnabled(Module.Rescue))
        {
            Dialogs.Error("Funzione non attiva", "Il supporto di emergenza richiede il modulo " +
                "\"Supporto di emergenza\" nella licenza. Il ripristino dei dati dal supporto resta comunque sempre gratuito.");
            return false;
        }
        return true;
    }
}
