/*
 * View model for a page that diagnoses, unlocks, wipes, re-partitions and checks external or
 * secondary disks, delegating the actual work to App.Repair and FileSystemRepair. Disk lists
 * arrive through the Show callback, and selecting a disk rebuilds the list of its drive letters
 * for chkdsk. Each command first calls RequireAdmin and returns if it fails or no disk or letter
 * is chosen. It then asks for confirmation, copies the values it needs into locals and runs the
 * work inside RunBusyAsync. Afterwards it shows findings or a status and often reloads the disk
 * list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.App.ViewModels;

/// <summary>
/// Diagnosi e riparazione dei dispositivi di archiviazione: la protezione dalla scrittura (la
/// prima causa di «chiave di sola lettura») si elimina qui dentro, senza uscire da Torvizo.
/// </summary>
public sealed partial class RepairViewModel : PageViewModel
{
    public override string Title => "Riparazione dispositivi";

    public ObservableCollection<DiskRow> Disks { get; } = new();
    public ObservableCollection<FindingRow> Findings { get; } = new();

    public RepairViewModel()
    {
        // Registers Show as the handler that receives disk lists.
        ShowsDisks(Show);
    }

    [ObservableProperty]
    private DiskRow? _selectedDisk;

    /// <summary>
    /// Runs on every change of SelectedDisk. A reload creates new DiskRow objects, so this fires
    /// even when the same disk is picked again.
    /// </summary>
    partial void OnSelectedDiskChanged(DiskRow? oldValue, DiskRow? newValue)
    {
        // Findings survive a reload of the same disk number and are cleared only when a different
        // disk is chosen. A change from null to null leaves them as they are.
        if (oldValue?.Disk.Number != newValue?.Disk.Number)
        {
            Findings.Clear();
        }
        VolumeLetters.Clear();
        if (newValue is null)
        {
            return;
        }
        // Only partitions with a drive letter are listed, each as text such as "E:". RunChkdsk
        // later reads back just the first character.
        foreach (var partition in newValue.Disk.Partitions.Where(p => p.DriveLetter != null))
        {
            VolumeLetters.Add(partition.DriveLetter + ":");
        }
        // SelectedLetter becomes null when the disk has no lettered partition, which disables
        // chkdsk.
        SelectedLetter = VolumeLetters.FirstOrDefault();
    }

    public override void OnShown()
    {
        // Loads only on first display, and only when nothing is already running.
        if (Disks.Count == 0 && !IsBusy)
        {
            LoadAsync();
        }
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    private async Task LoadAsync()
    {
        await LoadDisksAsync();
        // The hint is written only when IsBusy is false after loading.
        if (!IsBusy)
        {
            Status = Disks.Count == 0 ? "Nessun disco esterno o secondario collegato." : "Seleziona il dispositivo da controllare.";
        }
    }

    private void Show(List<DiskInfo> list)
    {
        // Il disco deve rimanere quello che l'utente stava guardando.
        var keep = SelectedDisk?.Disk.Number;
        // The letter is saved before the list is rebuilt. Setting SelectedDisk below resets
        // SelectedLetter to the first letter of the disk.
        var letter = SelectedLetter;
        Disks.Clear();
        // Disks flagged IsProtected, and any disk for which DiskManager.HostsWindows is true, are
        // never offered.
        foreach (var disk in list.Where(d => !d.IsProtected && !DiskManager.HostsWindows(d)))
        {
            Disks.Add(new DiskRow(disk));
        }
        // If the previous disk number is gone, the first disk is chosen instead. If the list is
        // empty, the selection becomes null.
        SelectedDisk = Disks.FirstOrDefault(d => d.Disk.Number == keep) ?? Disks.FirstOrDefault();
        // The earlier letter is restored only if the re-selected disk still has it.
        if (letter != null && VolumeLetters.Contains(letter))
        {
            SelectedLetter = letter;
        }
    }

    // ---- diagnosi e rimozione della protezione -----------------------------------------------

    [RelayCommand]
    private async Task Diagnose()
    {
        if (!RequireAdmin() || SelectedDisk is null)
        {
            return;
        }
        // The disk number is copied so the background work uses the disk chosen at the time of the
        // click.
        var number = SelectedDisk.Disk.Number;
        WriteProtectionDiagnosis? diag = null;
        await RunBusyAsync("Diagnosi della protezione dalla scrittura…", _ =>
        {
            diag = App.Repair.Diagnose(number);
            return Task.CompletedTask;
        }, keepStatus: true);
        // diag stays null if the work did not finish, and ShowDiagnosis then changes nothing.
        ShowDiagnosis(diag);
    }

    private void ShowDiagnosis(WriteProtectionDiagnosis? diag)
    {
        if (diag is null)
        {
            return;
        }
        Findings.Clear();
        foreach (var f in diag.Findings)
        {
            Findings.Add(new FindingRow(f));
        }
        Status = diag.MediaWritable
            ? "Il dispositivo accetta la scrittura."
            : "Il dispositivo NON accetta la scrittura.";
    }

    [RelayCommand]
    private async Task RemoveProtection()
    {
        if (!RequireAdmin() || SelectedDisk is null)
        {
            return;
        }
        var number = SelectedDisk.Disk.Number;
        if (!Dialogs.Confirm("Rimuovere i blocchi di scrittura?",
            $"Disco {number}: {SelectedDisk.Disk.FriendlyName}.\n" +
            "Verranno tolti gli attributi di sola lettura del disco e dei volumi e i criteri " +
            "di Windows che impediscono la scrittura sui dispositivi rimovibili. Nessun dato viene cancellato.\n" +
            "Il blocco fisico (la levetta delle schede SD) va spostato a mano.",
            "Rimuovi i blocchi"))
        {
            return;
        }
        WriteProtectionDiagnosis? diag = null;
        await RunBusyAsync("Rimozione dei blocchi di scrittura…", _ =>
        {
            diag = App.Repair.RemoveSoftwareProtection(number);
            return Task.CompletedTask;
        }, keepStatus: true);
        ShowDiagnosis(diag);
        // Reload to pick up the changed attributes. The same disk stays selected, so the findings
        // remain, and so does the status of the removal.
        var status = Status;
        await LoadAsync();
        Status = status;
    }

    [RelayCommand]
    private Task WipeQuick() => Wipe(WipeMode.Quick);

    [RelayCommand]
    private Task WipeFull() => Wipe(WipeMode.Full);

    private async Task Wipe(WipeMode mode)
    {
        if (!RequireAdmin() || SelectedDisk is null)
        {
            return;
        }
        var d = SelectedDisk.Disk;
        // Quick and Full differ only in the warning text here; the mode itself is passed on to
        // App.Repair.Wipe.
        var text = mode == WipeMode.Quick
            ? "Verranno azzerate le tabelle delle partizioni e l'inizio/fine del dispositivo: tutte le partizioni spariranno."
            : "Verranno scritti zeri su TUTTO il dispositivo (formattazione a basso livello): richiede tempo e i dati non saranno più recuperabili.";
        if (!Dialogs.ConfirmTyped("Azzera il dispositivo",
            $"Disco {d.Number}: {d.FriendlyName} ({Fmt.Bytes(d.Size)}).\n{text}", "AZZERA"))
        {
            return;
        }
        var ok = false;
        await RunBusyAsync("Azzeramento…", ct =>
        {
            try
            {
                // Math.Max keeps a zero total from dividing by zero. For example, 512 MiB done of
                // 2 GiB gives 100.0 × 536870912 / 2147483648 = 25%.
                App.Repair.Wipe(d.Number, mode, new Progress<(long Done, long Total)>(p =>
                    ReportProgress(100.0 * p.Done / Math.Max(1, p.Total), $"Azzeramento {Fmt.Bytes(p.Done)} di {Fmt.Bytes(p.Total)}")), ct);
                ok = true;
            }
            catch (DeviceWriteProtectedException ex)
            {
                // The blocking finding is added through OnUi, which also clears earlier results.
                OnUi(() =>
                {
                    Findings.Clear();
                    Findings.Add(new FindingRow(new RepairFinding(FindingSeverity.Blocking,
                        ex.Message + " Prova prima \"Rimuovi blocchi\"; se il problema resta il controller del dispositivo è bloccato in hardware.")));
                });
                // Rethrowing lets RunBusyAsync handle the failure, and it leaves ok false, so no
                // reload follows.
                throw;
            }
            return Task.CompletedTask;
        }, keepStatus: false);
        if (ok)
        {
            await LoadAsync();
            // This is set after LoadAsync so it replaces the hint that the reload may write.
            Status = "Dispositivo azzerato. Ora puoi prepararlo per l'uso.";
        }
    }

    // ---- preparazione ------------------------------------------------------------------------

    [ObservableProperty]
    private string _fileSystem = "exFAT";

    [ObservableProperty]
    private string _newLabel = "USB";

    public IReadOnlyList<string> FileSystems { get; } = ["exFAT", "FAT32", "NTFS"];

    [RelayCommand]
    private async Task Prepare()
    {
        if (!RequireAdmin() || SelectedDisk is null)
        {
            return;
        }
        var d = SelectedDisk.Disk;
        if (!Dialogs.ConfirmTyped("Prepara per l'uso",
            $"Il disco {d.Number} ({d.FriendlyName}) verrà cancellato, partizionato e formattato in {FileSystem}.",
            "PREPARA"))
        {
            return;
        }
        char? letter = null;
        // The file system and the trimmed label are read before the run, so edits made during the
        // work have no effect.
        var fs = FileSystem;
        var label = NewLabel.Trim();
        await RunBusyAsync("Preparazione del dispositivo…", _ =>
        {
            letter = App.Repair.PrepareForUse(d.Number, fs, label);
            return Task.CompletedTask;
        }, keepStatus: false);
        // The status left by the run is saved before the reload.
        var status = Status;
        // A null letter means no drive letter was returned, and then no dialog is shown.
        if (letter is not null)
        {
            Dialogs.Info("Dispositivo pronto", $"Il dispositivo è stato formattato in {fs} ed è disponibile come {letter}:.");
        }
        await LoadAsync();
        // A failed run keeps its error shown after the reload.
        if (status != "") Status = status;
    }

    // ---- chkdsk --------------------------------------------------------------------------------

    [ObservableProperty]
    private string? _selectedLetter;

    [ObservableProperty]
    private bool _chkdskFix = true;

    [ObservableProperty]
    private bool _chkdskSectors;

    [ObservableProperty]
    private string _chkdskOutput = "";

    public ObservableCollection<string> VolumeLetters { get; } = new();

    [RelayCommand]
    private async Task RunChkdsk()
    {
        if (!RequireAdmin() || SelectedLetter is null)
        {
            return;
        }
        // Confirmation is asked only in repair mode, since only that mode unmounts the volume.
        if (ChkdskFix && !Dialogs.Confirm("Controllo e riparazione",
            "Il volume " + SelectedLetter + " verrà smontato durante la riparazione: chiudi i file aperti su questo disco.", "Avvia"))
        {
            return;
        }
        var letter = SelectedLetter[0];
        var fix = ChkdskFix;
        var sectors = ChkdskSectors;
        // Output from an earlier run is cleared before streaming starts.
        ChkdskOutput = "";
        ChkdskResult? r = null;
        await RunBusyAsync($"chkdsk {letter}: in corso…", async ct =>
        {
            // Each output line is appended on the UI thread, so the text grows while chkdsk runs.
            r = await FileSystemRepair.RunChkdskAsync(letter, fix, sectors, line => OnUi(() =>
                ChkdskOutput += line + Environment.NewLine), ct);
        }, keepStatus: true);
        // r stays null if the run failed or was cancelled, and the status set by RunBusyAsync is
        // kept.
        if (r is not null)
        {
            Status = r.Summary;
        }
    }
}
