/*
 * Loads a BackupJob into editable properties in the constructor and exposes visibility flags,
 * derived from the selected mode and schedule, that the form binds to. TryBuild writes the edited
 * values back into that same job object and returns an error message, or null when the form is
 * valid. The disk list loads asynchronously at startup, on command and whenever the device service
 * raises Changed. Detach removes that subscription. Typed passwords stay plain strings until
 * TryBuild or BuildRemote protects them with Secrets.Protect.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Licensing;
using Torvizo.Core.Remote;

namespace Torvizo.App.ViewModels;

/// <summary>Editor di un backup (form unico, riquadri per modalità e destinazione).</summary>
public sealed partial class JobEditorViewModel : ObservableObject
{
    /// <summary>
    /// The job passed to the constructor. TryBuild writes into this same instance, and it also
    /// supplies values the form doesn't show: the stored disk targets, protected passwords and the
    /// host key fingerprint.
    /// </summary>
    private readonly BackupJob _job;

    public bool IsNew { get; }
    /// <summary>
    /// Uses the job's name as loaded, not the edited Name field.
    /// </summary>
    public string WindowTitle => IsNew ? "Nuovo backup" : $"Modifica \"{_job.Name}\"";

    [ObservableProperty]
    private string _name = "";
    [ObservableProperty]
    private bool _enabled;

    /// <summary>
    /// The constructor selects the entry whose Mode equals job.Mode using First, so every
    /// BackupMode a job can hold must appear here or construction throws.
    /// </summary>
    public static readonly IReadOnlyList<ModeOption> AllModes =
    [
        new(BackupMode.Current, "Copia aggiornata con storico (consigliato)",
            "La cartella \"Corrente\" è sempre identica all'originale; ogni file modificato o eliminato viene conservato nello storico.", Module.Backup),
        new(BackupMode.Incremental, "Incrementale", "Il primo backup è completo, i successivi salvano solo ciò che è cambiato dall'ultimo backup. Veloce e compatto.", Module.Backup),
        new(BackupMode.Differential, "Differenziale", "Salva ciò che è cambiato dall'ultimo backup completo: per ripristinare bastano il completo e l'ultimo differenziale.", Module.Backup),
        new(BackupMode.Full, "Completo", "Ogni esecuzione salva tutti i file: ogni backup è indipendente dagli altri.", Module.Backup),
        new(BackupMode.Snapshot, "Snapshot", "Una cartella completa per ogni esecuzione, navigabile; su NTFS i file invariati non occupano spazio in più.", Module.Backup),
        new(BackupMode.Mirror, "Specchio", "Copia esatta della sorgente: i file eliminati dall'originale vengono eliminati anche dal backup. Nessuna versione precedente.", Module.Backup),
        new(BackupMode.Sync, "Sincronizzazione bidirezionale", "Le modifiche fatte in una delle due cartelle vengono riportate nell'altra. I file eliminati o sostituiti finiscono in un cestino.", Module.Sync),
        new(BackupMode.DiskImage, "Immagine disco o partizione", "Copia a blocchi di un intero disco o di una partizione, anche quella di Windows in uso: ripristinabile su un nuovo disco.", Module.Image),
        new(BackupMode.Clone, "Clonazione disco", "Copia diretta di un disco o di una partizione su un altro disco, che verrà sovrascritto.", Module.Clone),
    ];
    public IReadOnlyList<ModeOption> Modes => AllModes;
    /// <summary>
    /// Shorthand for the selected entry's mode; all the Show* flags and the pickers' behaviour
    /// derive from it.
    /// </summary>
    private BackupMode Mode => SelectedMode.Mode;

    /// <summary>
    /// These names are raised whenever the mode changes, so a new property computed from Mode must
    /// be added here or the form won't refresh it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeDescription), nameof(ShowSources), nameof(ShowDiskSource), nameof(ShowCloneTarget),
        nameof(ShowDestination), nameof(ShowRemoteChoice), nameof(ShowChainOptions), nameof(ShowImageOptions), nameof(ShowHistoryDays),
        nameof(ShowKeepCount), nameof(ShowSyncOptions), nameof(ShowEncryption), nameof(ShowFileOptions), nameof(ShowContinuous), nameof(SourcesHint),
        nameof(DestinationTitle), nameof(ShadowText), nameof(ShowRemoteFields), nameof(ShowLocalDestination))]
    private ModeOption _selectedMode;
    /// <summary>
    /// Appends a notice when the option isn't licensed; TryBuild refuses to save in that case.
    /// </summary>
    public string ModeDescription => SelectedMode.Description + (SelectedMode.Licensed ? "" : "\nNon inclusa nella licenza attiva.");
    public bool ShowSources => BackupModes.IsFileLevel(Mode);
    public bool ShowDiskSource => Mode is BackupMode.DiskImage or BackupMode.Clone;
    public bool ShowCloneTarget => Mode == BackupMode.Clone;
    public bool ShowDestination => Mode != BackupMode.Clone;
    /// <summary>
    /// Remote destinations are offered only for chain modes and disk images.
    /// </summary>
    public bool ShowRemoteChoice => BackupModes.IsChain(Mode) || Mode == BackupMode.DiskImage;
    public bool ShowChainOptions => BackupModes.IsChain(Mode);
    public bool ShowImageOptions => Mode == BackupMode.DiskImage;
    public bool ShowHistoryDays => Mode == BackupMode.Current;
    public bool ShowKeepCount => Mode is BackupMode.Snapshot or BackupMode.DiskImage || BackupModes.IsChain(Mode);
    public bool ShowSyncOptions => Mode == BackupMode.Sync;
    public bool ShowEncryption => BackupModes.IsChain(Mode) || Mode == BackupMode.DiskImage;
    public bool ShowFileOptions => BackupModes.IsFileLevel(Mode);
    public bool ShowContinuous => BackupModes.IsFileLevel(Mode);
    /// <summary>
    /// Needs both the remote choice and a mode that allows it. For example, switching from
    /// DiskImage with remote chosen to Mirror shows the local fields again, and TryBuild then saves
    /// a folder destination.
    /// </summary>
    public bool ShowRemoteFields => DestRemote && ShowRemoteChoice;
    public bool ShowLocalDestination => !ShowRemoteFields;
    public string SourcesHint => Mode == BackupMode.Sync ? "Cartella da sincronizzare (una sola)" : "Cosa salvare";
    public string DestinationTitle => Mode == BackupMode.Sync ? "Cartella con cui sincronizzare" : "Dove salvare";
    public string ShadowText => BackupModes.IsFileLevel(Mode)
        ? "Copia anche i file aperti (Volume Shadow Copy, richiede amministratore)"
        : "Leggi i volumi in uso tramite copia shadow (consigliato, anche per il disco di Windows)";

    public ObservableCollection<string> Sources { get; } = [];
    [ObservableProperty]
    private string? _selectedSource;
    public ObservableCollection<DiskChoice> DiskChoices { get; } = [];
    [ObservableProperty]
    private DiskChoice? _selectedDiskSource;
    [ObservableProperty]
    private DiskChoice? _selectedCloneTarget;
    /// <summary>
    /// Counter of disk-list loads started; each load keeps its own number and drops its result if a
    /// newer load began in the meantime.
    /// </summary>
    private int _diskLoads;

    [ObservableProperty]
    private bool _destFolder;
    [ObservableProperty]
    private bool _destExternal;
    /// <summary>
    /// The constructor sets exactly one of the three flags from the destination kind; TryBuild
    /// checks remote first, then external, and treats anything else as a folder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRemoteFields), nameof(ShowLocalDestination))]
    private bool _destRemote;
    [ObservableProperty]
    private string _destinationFolder = "";
    public ObservableCollection<VolumeDescriptor> Volumes { get; } = [];
    [ObservableProperty]
    private VolumeDescriptor? _selectedVolume;
    [ObservableProperty]
    private string _externalPath = "";
    [ObservableProperty]
    private bool _autoUnlock;
    [ObservableProperty]
    private string _unlockerPath = "";
    /// <summary>
    /// Selected with First in the constructor, so every RemoteProtocol a saved job can hold must be
    /// listed.
    /// </summary>
    public IReadOnlyList<Choice<RemoteProtocol>> Protocols { get; } =
    [
        new(RemoteProtocol.Sftp, "SFTP (SSH)"),
        new(RemoteProtocol.Ftps, "FTPS (FTP con TLS)"),
        new(RemoteProtocol.Ftp, "FTP (non cifrato)"),
        new(RemoteProtocol.WebDav, "WebDAV (Nextcloud, NAS…)"),
        new(RemoteProtocol.S3, "S3 (Amazon, Backblaze, Wasabi, MinIO…)"),
    ];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsS3), nameof(HostLabel), nameof(UserLabel), nameof(PasswordLabel))]
    private Choice<RemoteProtocol> _selectedProtocol;
    [ObservableProperty]
    private string _remoteHost = "";
    [ObservableProperty]
    private string _remotePort = "";
    [ObservableProperty]
    private string _remoteUser = "";
    /// <summary>
    /// Not observable and never filled from the job. An empty value makes BuildRemote keep the
    /// already protected password.
    /// </summary>
    public string RemotePasswordInput { get; set; } = "";
    [ObservableProperty]
    private string _remotePath = "";
    [ObservableProperty]
    private string _remoteBucket = "";
    [ObservableProperty]
    private string _remoteRegion = "";
    public bool IsS3 => SelectedProtocol.Value == RemoteProtocol.S3;
    public string HostLabel => SelectedProtocol.Value switch
    {
        RemoteProtocol.WebDav => "Indirizzo (es. https://cloud.example.com/remote.php/dav/files/utente)",
        RemoteProtocol.S3 => "Endpoint (vuoto per Amazon S3, es. https://s3.eu-central-003.backblazeb2.com)",
        _ => "Server",
    };
    public string UserLabel => IsS3 ? "Access Key ID" : "Utente";
    public string PasswordLabel => IsS3 ? "Secret Access Key" : "Password";
    /// <summary>
    /// Fixed at construction from the loaded job; typing a new password doesn't change it.
    /// </summary>
    public bool HasStoredRemotePassword { get; }
    [ObservableProperty]
    private string _remoteTestResult = "";

    /// <summary>
    /// Like the next list, it is matched with First against the job's value, so every stored value
    /// needs an entry.
    /// </summary>
    public IReadOnlyList<Choice<StorageFormat>> Formats { get; } =
    [
        new(StorageFormat.Zip, "Archivio ZIP (compresso, cifrabile)"),
        new(StorageFormat.Folder, "Cartella con i file (consultabile senza Torvizo)"),
    ];
    public IReadOnlyList<Choice<ChainSetType>> ImageTypes { get; } =
    [
        new(ChainSetType.Incremental, "Incrementale (consigliato)"),
        new(ChainSetType.Differential, "Differenziale"),
        new(ChainSetType.Full, "Completa ogni volta"),
    ];
    [ObservableProperty]
    private Choice<StorageFormat> _selectedFormat;
    [ObservableProperty]
    private Choice<ChainSetType> _selectedImageType;
    [ObservableProperty]
    private int _keepHistoryDays;
    [ObservableProperty]
    private int _keepCount;
    [ObservableProperty]
    private int _fullEveryDays;
    [ObservableProperty]
    private int _fullEveryRuns;
    [ObservableProperty]
    private bool _compress;
    [ObservableProperty]
    private bool _encrypt;
    /// <summary>
    /// Read only by TryBuild; when left empty, the stored archive password is kept as long as
    /// encryption stays on.
    /// </summary>
    public string NewPassword { get; set; } = "";
    public string NewPasswordConfirm { get; set; } = "";
    public bool HasStoredPassword { get; }
    [ObservableProperty]
    private int _trashDays;
    [ObservableProperty]
    private int _maxDeletePercent;

    /// <summary>
    /// The job's schedule kind is looked up here with First, so each ScheduleKind in use must be
    /// present.
    /// </summary>
    public IReadOnlyList<ScheduleOption> ScheduleOptions { get; } =
    [
        new(ScheduleKind.AtLogon, "All'accesso a Windows"),
        new(ScheduleKind.Continuous, "Continuo: appena i file vengono modificati"),
        new(ScheduleKind.WhenDeviceConnected, "Quando colleghi il disco di destinazione"),
        new(ScheduleKind.Daily, "Ogni giorno a un orario"),
        new(ScheduleKind.Weekly, "In giorni della settimana"),
        new(ScheduleKind.Interval, "A intervalli regolari"),
        new(ScheduleKind.Manual, "Solo manuale"),
    ];
    /// <summary>
    /// Changing the schedule kind refreshes every flag that depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTime), nameof(ShowDays), nameof(ShowInterval), nameof(ShowDevice), nameof(ShowMissed),
        nameof(ShowContinuousOptions))]
    private ScheduleOption _selectedSchedule;
    public bool ShowTime => SelectedSchedule.Kind is ScheduleKind.Daily or ScheduleKind.Weekly;
    public bool ShowDays => SelectedSchedule.Kind == ScheduleKind.Weekly;
    public bool ShowInterval => SelectedSchedule.Kind == ScheduleKind.Interval;
    public bool ShowDevice => SelectedSchedule.Kind == ScheduleKind.WhenDeviceConnected;
    public bool ShowMissed => SelectedSchedule.Kind is ScheduleKind.Daily or ScheduleKind.Weekly or ScheduleKind.Interval;
    public bool ShowContinuousOptions => SelectedSchedule.Kind == ScheduleKind.Continuous;
    [ObservableProperty]
    private string _timeText = "";
    public ObservableCollection<DayOption> Days { get; } = [];
    [ObservableProperty]
    private int _intervalHours;
    [ObservableProperty]
    private int _minHoursBetweenRuns;
    [ObservableProperty]
    private bool _runIfMissed;
    [ObservableProperty]
    private int _quietSeconds;
    [ObservableProperty]
    private int _continuousMinMinutes;

    [ObservableProperty]
    private string _excludesText = "";
    [ObservableProperty]
    private bool _excludeSystemAndTemp;
    [ObservableProperty]
    private bool _compareByHash;
    [ObservableProperty]
    private bool _verifyAfterCopy;
    [ObservableProperty]
    private bool _useShadowCopy;
    [ObservableProperty]
    private string _maxFileSizeMb = "";
    [ObservableProperty]
    private bool _promptIfMissing;

    public JobEditorViewModel(BackupJob job, bool isNew)
    {
        _job = job;
        IsNew = isNew;
        Name = job.Name;
        Enabled = job.Enabled;
        foreach (var s in job.Sources)
            Sources.Add(s);
        // First throws InvalidOperationException if the job's mode has no entry in AllModes.
        SelectedMode = AllModes.First(m => m.Mode == job.Mode);

        var dest = job.Destination;
        DestFolder = dest.Kind == DestinationKind.Folder;
        DestExternal = dest.Kind == DestinationKind.External;
        DestRemote = dest.Kind == DestinationKind.Remote;
        DestinationFolder = dest.Kind == DestinationKind.Folder ? dest.Path : "";
        // Non-external destinations propose the "Backup" subfolder, so switching to an external
        // disk starts with that path.
        ExternalPath = dest.Kind == DestinationKind.External ? dest.Path : "Backup";
        AutoUnlock = dest.AutoLaunchUnlocker;
        UnlockerPath = dest.UnlockerPath ?? "";
        // The volume list must be filled before the serial lookup below. SelectedVolume is still
        // null here, so there is nothing for the refresh to keep.
        RefreshVolumes();
        if (dest.VolumeSerial is { } serial)
        {
            SelectedVolume = Volumes.FirstOrDefault(v => v.Serial == serial);
            if (SelectedVolume is null)
            {
                // If the saved disk isn't connected, a placeholder carrying the saved serial and
                // label is inserted at the top and selected, so saving without reconnecting keeps
                // the same serial.
                var missing = new VolumeDescriptor("(non collegato)", dest.VolumeLabel ?? "", serial, "", 0, 0, DriveType.Removable, false);
                Volumes.Insert(0, missing);
                SelectedVolume = missing;
            }
        }
        var r = dest.Remote;
        SelectedProtocol = Protocols.First(p => p.Value == r.Protocol);
        RemoteHost = r.Host;
        // A port of 0 or less shows an empty box; BuildRemote turns an empty or non-numeric box
        // back into 0.
        RemotePort = r.Port > 0 ? r.Port.ToString(CultureInfo.InvariantCulture) : "";
        RemoteUser = r.User;
        RemotePath = r.RemotePath;
        RemoteBucket = r.Bucket;
        RemoteRegion = r.Region;
        HasStoredRemotePassword = !string.IsNullOrEmpty(r.ProtectedPassword);

        KeepHistoryDays = job.Retention.KeepHistoryDays;
        KeepCount = job.Retention.KeepCount;
        SelectedFormat = Formats.First(f => f.Value == job.Archive.Format);
        SelectedImageType = ImageTypes.First(t => t.Value == job.Archive.ImageType);
        FullEveryDays = job.Archive.FullEveryDays;
        FullEveryRuns = job.Archive.FullEveryRuns;
        Compress = job.Archive.Compress;
        Encrypt = job.Archive.Encrypt;
        HasStoredPassword = !string.IsNullOrEmpty(job.Archive.ProtectedPassword);

        TrashDays = job.Sync.TrashDays;
        MaxDeletePercent = job.Sync.MaxDeletePercent;
        // Fire-and-forget: the disk list fills later and failures are only logged. The
        // subscription on the next line is removed by Detach.
        _ = LoadDisksAsync();
        AppServices.Current.Devices.Changed += OnDevicesChanged;

        SelectedSchedule = ScheduleOptions.First(o => o.Kind == job.Schedule.Kind);
        // Shown as two-digit hours; TryBuild also accepts a single-digit hour such as "9:05".
        TimeText = job.Schedule.Time.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Monday-first order; TryBuild rebuilds the day list from these items in the same order.
        foreach (var d in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
            Days.Add(new DayOption(d, job.Schedule.Days.Contains(d)));
        // Minutes truncate to whole hours with a minimum of 1: 90 becomes 1 and 30 becomes 0, then
        // 1. Saving writes hours × 60, so 90 minutes comes back as 60.
        IntervalHours = Math.Max(1, job.Schedule.IntervalMinutes / 60);
        MinHoursBetweenRuns = job.Schedule.MinHoursBetweenRuns;
        RunIfMissed = job.Schedule.RunIfMissed;
        QuietSeconds = job.Schedule.ContinuousQuietSeconds;
        ContinuousMinMinutes = job.Schedule.ContinuousMinMinutes;

        // One pattern per line; TryBuild splits on CR and LF, trims each entry and drops blank
        // lines.
        ExcludesText = string.Join(Environment.NewLine, job.ExcludePatterns);
        ExcludeSystemAndTemp = job.ExcludeSystemAndTemp;
        CompareByHash = job.CompareByHash;
        VerifyAfterCopy = job.VerifyAfterCopy;
        UseShadowCopy = job.UseShadowCopy;
        // Integer division truncates: 1,572,864 bytes shows as 1, and saving writes 1,048,576
        // back. A null limit shows an empty box.
        MaxFileSizeMb = job.MaxFileSizeBytes is { } bytes ? (bytes / 1024 / 1024).ToString(CultureInfo.InvariantCulture) : "";
        PromptIfMissing = job.PromptIfDestinationMissing;
    }

    /// <summary>
    /// Each device event starts a new load; the counter in LoadDisksAsync discards older loads that
    /// finish late.
    /// </summary>
    private void OnDevicesChanged() => _ = LoadDisksAsync();

    private static bool Same(DiskTarget? a, DiskTarget? b) => DiskChoice.Same(a, b);

    /// <summary>Si sgancia dal servizio dispositivi.</summary>
    public void Detach() => AppServices.Current.Devices.Changed -= OnDevicesChanged;

    [RelayCommand]
    private void AddFolder()
    {
        // Sync takes a single folder, so the picker is single-select and the list is replaced.
        // Other modes append, skipping paths already present regardless of case.
        var folders = Pickers.Folders("Cartelle", multiselect: Mode != BackupMode.Sync);
        if (folders is null) return;
        if (Mode == BackupMode.Sync) Sources.Clear();
        foreach (var f in folders)
            if (!Sources.Contains(f, StringComparer.OrdinalIgnoreCase)) Sources.Add(f);
    }

    [RelayCommand]
    private void AddFile()
    {
        // A cancelled picker returns null, which is treated as an empty list; duplicates are
        // skipped case-insensitively.
        var files = Pickers.Files("File da salvare", multiselect: true);
        foreach (var f in files ?? [])
            if (!Sources.Contains(f, StringComparer.OrdinalIgnoreCase)) Sources.Add(f);
    }

    [RelayCommand]
    private void RemoveSource()
    {
        if (SelectedSource is not null) Sources.Remove(SelectedSource);
    }

    [RelayCommand]
    private Task LoadDisks() => LoadDisksAsync();

    private async Task LoadDisksAsync()
    {
        // For example, if load 1 is still listing when a device event starts load 2, load 1 sees 1
        // ≠ 2 after the await and discards its result.
        var load = ++_diskLoads;
        List<DiskInfo> disks;
        try
        {
            // Disk enumeration runs on a worker thread. On failure the previous list and
            // selections stay as they were.
            disks = await Task.Run(AppServices.Current.Disks.ListDisks);
        }
        catch (Exception ex)
        {
            Log.Warn($"Elenco dischi: {ex.Message}");
            return;
        }
        if (load != _diskLoads) return;
        // Keeps the current selection; on the first load nothing is selected yet, so the job's
        // stored target is used.
        var keepSource = SelectedDiskSource?.Target ?? _job.DiskSource;
        var keepTarget = SelectedCloneTarget?.Target ?? _job.CloneTarget;
        DiskChoices.Clear();
        foreach (var disk in disks)
        {
            // Each disk is followed by its partitions that have a volume, indented under it; only
            // partitions with a volume are offered.
            DiskChoices.Add(new DiskChoice($"Disco intero {disk.Number}: {disk.FriendlyName} ({Fmt.Bytes(disk.Size)}, {disk.BusType})"
                + (disk.IsProtected ? " — Windows" : ""), DiskTargets.FromDisk(disk)));
            foreach (var p in disk.Partitions.Where(p => p.Volume is not null))
                DiskChoices.Add(new DiskChoice($"    Partizione {(p.DriveLetter is { } letter ? letter + ":" : "")} {p.Volume!.Label} ({p.Volume.FileSystem}, {Fmt.Bytes(p.Size)}) del disco {disk.Number}",
                    DiskTargets.FromPartition(disk, p)));
        }
        // Selections are re-matched by target using DiskChoice.Same. If the target is gone, the
        // selection becomes null and TryBuild asks for one.
        SelectedDiskSource = DiskChoices.FirstOrDefault(c => Same(c.Target, keepSource));
        SelectedCloneTarget = DiskChoices.FirstOrDefault(c => Same(c.Target, keepTarget));
    }

    [RelayCommand]
    private void BrowseDestination()
    {
        var folder = Pickers.Folder("Cartella di destinazione");
        if (folder is not null) DestinationFolder = folder;
    }

    [RelayCommand]
    private void BrowseUnlocker()
    {
        var file = Pickers.File("Programma di sblocco del disco", "Programmi (*.exe)|*.exe");
        if (file is not null) UnlockerPath = file;
    }

    [RelayCommand]
    private void RefreshVolumes()
    {
        // The serial is remembered so a refresh keeps the selection. If that serial is no longer
        // listed, the previously selected object is kept, such as the placeholder for a
        // disconnected disk.
        var keep = SelectedVolume?.Serial;
        Volumes.Clear();
        // System volumes are never offered as destinations.
        foreach (var v in VolumeList.Get().Where(v => !v.IsSystem))
            Volumes.Add(v);
        if (keep is not null) SelectedVolume = Volumes.FirstOrDefault(v => v.Serial == keep) ?? SelectedVolume;
    }

    /// <summary>
    /// Trims each field and strips slashes from the path, so "/backup/pc/" becomes "backup/pc". An
    /// empty region becomes "us-east-1". The host key fingerprint survives only if protocol and
    /// trimmed host equal the saved ones, so pointing at another server drops it.
    /// </summary>
    private RemoteSpec BuildRemote() => new()
    {
        Protocol = SelectedProtocol.Value,
        Host = RemoteHost.Trim(),
        Port = int.TryParse(RemotePort.Trim(), out var port) ? port : 0,
        User = RemoteUser.Trim(),
        RemotePath = RemotePath.Trim().Trim('/'),
        Bucket = RemoteBucket.Trim(),
        Region = string.IsNullOrWhiteSpace(RemoteRegion) ? "us-east-1" : RemoteRegion.Trim(),
        ProtectedPassword = RemotePasswordInput.Length > 0 ? Secrets.Protect(RemotePasswordInput) : _job.Destination.Remote.ProtectedPassword,
        HostKeyFingerprint = _job.Destination.Remote.Protocol == SelectedProtocol.Value && _job.Destination.Remote.Host == RemoteHost.Trim()
            ? _job.Destination.Remote.HostKeyFingerprint : null,
    };

    [RelayCommand]
    private async Task TestRemote()
    {
        // Uses the fields as currently typed, including a newly entered password. The listing runs
        // on a worker thread, the store is disposed after it, and any exception's message is
        // shown.
        RemoteTestResult = "Collegamento in corso…";
        var spec = BuildRemote();
        try
        {
            var count = await Task.Run(() =>
            {
                using var store = RemoteStores.Create(spec);
                return store.List("", CancellationToken.None).Count;
            });
            RemoteTestResult = $"Collegamento riuscito ({count} file nella cartella remota).";
        }
        catch (Exception ex)
        {
            RemoteTestResult = "Collegamento non riuscito: " + ex.Message;
        }
    }

    /// <summary>Ricava l'oggetto da salvare; restituisce un messaggio d'errore se la form non è valida.</summary>
    public string? TryBuild(out BackupJob job)
    {
        // job refers to _job, so fields assigned before a later error return remain changed on
        // that object.
        job = _job;
        if (!SelectedMode.Licensed)
            return "Il tipo \"" + SelectedMode.Title + "\" non è incluso nella licenza attiva.";
        var mode = SelectedMode.Mode;
        // Once an existing job has a successful run, changing its type is allowed only when both
        // the old and new modes are chain modes according to BackupModes.IsChain.
        if (!IsNew && mode != job.Mode)
        {
            var lastState = AppServices.Current.Jobs.GetState(job.Id);
            if (lastState.LastSuccessUtc is not null)
            {
                var sameChain = BackupModes.IsChain(mode) && BackupModes.IsChain(job.Mode);
                if (!sameChain)
                    return "Questo backup ha già dei dati salvati con un altro tipo: per cambiare tipo crea un nuovo backup (puoi usare \"Duplica\" e scegliere un'altra destinazione).";
            }
        }
        job.Name = Name.Trim();
        job.Enabled = Enabled;
        job.Mode = mode;
        // Non-file-level modes save an empty source list; disk modes use DiskSource instead.
        job.Sources = BackupModes.IsFileLevel(mode) ? Sources.ToList() : [];
        if (ShowDiskSource)
        {
            if (SelectedDiskSource is null) return "Seleziona il disco o la partizione sorgente.";
            job.DiskSource = SelectedDiskSource.Target;
        }
        if (ShowCloneTarget)
        {
            if (SelectedCloneTarget is null) return "Seleziona il disco o la partizione di destinazione.";
            job.CloneTarget = SelectedCloneTarget.Target;
        }
        // Clone shows no destination, so the job's previous Destination is left untouched.
        if (ShowDestination)
        {
            if (DestRemote && ShowRemoteChoice)
                job.Destination = new DestinationSpec { Kind = DestinationKind.Remote, Remote = BuildRemote() };
            else if (DestExternal)
            {
                if (SelectedVolume is null) return "Seleziona il disco esterno di destinazione.";
                job.Destination = new DestinationSpec
                {
                    Kind = DestinationKind.External,
                    VolumeSerial = SelectedVolume.Serial,
                    VolumeLabel = SelectedVolume.Label,
                    Path = ExternalPath.Trim().Trim('\\'),
                    AutoLaunchUnlocker = AutoUnlock,
                    UnlockerPath = string.IsNullOrWhiteSpace(UnlockerPath) ? null : UnlockerPath,
                };
            }
            else
                job.Destination = new DestinationSpec
                {
                    Kind = DestinationKind.Folder,
                    Path = DestinationFolder.Trim(),
                    AutoLaunchUnlocker = AutoUnlock,
                    UnlockerPath = string.IsNullOrWhiteSpace(UnlockerPath) ? null : UnlockerPath,
                };
        }
        job.Retention.KeepHistoryDays = Math.Max(0, KeepHistoryDays);
        job.Retention.KeepCount = Math.Max(0, KeepCount);
        job.Archive.Format = SelectedFormat.Value;
        job.Archive.ImageType = SelectedImageType.Value;
        job.Archive.FullEveryDays = Math.Max(0, FullEveryDays);
        job.Archive.FullEveryRuns = Math.Max(0, FullEveryRuns);
        job.Archive.Compress = Compress;
        // A ticked box counts only in modes that show encryption; in other modes it saves as
        // false.
        job.Archive.Encrypt = Encrypt && ShowEncryption;
        // An empty new password keeps the protected password already stored; a typed one must
        // match its confirmation and be at least 8 characters.
        if (job.Archive.Encrypt && NewPassword.Length > 0)
        {
            if (NewPassword != NewPasswordConfirm) return "Le due password non coincidono.";
            if (NewPassword.Length < 8) return "La password deve avere almeno 8 caratteri.";
            job.Archive.ProtectedPassword = Secrets.Protect(NewPassword);
        }
        // Turning encryption off discards the stored password.
        if (!job.Archive.Encrypt)
            job.Archive.ProtectedPassword = null;
        job.Sync.TrashDays = Math.Max(0, TrashDays);
        // Out-of-range values are pulled into 1–100: 0 saves as 1 and 150 as 100.
        job.Sync.MaxDeletePercent = Math.Clamp(MaxDeletePercent, 1, 100);

        job.Schedule.Kind = SelectedSchedule.Kind;
        // The time is parsed only when visible; otherwise the job keeps its previous Time. "25:00"
        // fails the parse.
        if (ShowTime)
        {
            if (!TimeOnly.TryParseExact(TimeText.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                return "Orario non valido: usa il formato HH:mm (es. 13:30).";
            job.Schedule.Time = time;
        }
        // Days and interval are written for every schedule kind, not only for the kinds that
        // display them.
        job.Schedule.Days = Days.Where(d => d.IsSelected).Select(d => d.Day).ToList();
        job.Schedule.IntervalMinutes = Math.Max(1, IntervalHours) * 60;
        job.Schedule.MinHoursBetweenRuns = Math.Max(0, MinHoursBetweenRuns);
        job.Schedule.RunIfMissed = RunIfMissed;
        // A quiet period below 5 seconds is raised to 5, so 2 saves as 5.
        job.Schedule.ContinuousQuietSeconds = Math.Max(5, QuietSeconds);
        job.Schedule.ContinuousMinMinutes = Math.Max(0, ContinuousMinMinutes);

        // For example, "*.tmp", a blank line and " node_modules " split into two patterns: "*.tmp"
        // and "node_modules".
        job.ExcludePatterns = ExcludesText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        job.ExcludeSystemAndTemp = ExcludeSystemAndTemp;
        job.CompareByHash = CompareByHash;
        job.VerifyAfterCopy = VerifyAfterCopy;
        job.UseShadowCopy = UseShadowCopy;
        // An empty box means no limit. "2" saves 2,097,152 bytes, while "0", "-3" and "abc" are
        // rejected.
        if (string.IsNullOrWhiteSpace(MaxFileSizeMb)) job.MaxFileSizeBytes = null;
        else if (long.TryParse(MaxFileSizeMb.Trim(), out var mb) && mb > 0) job.MaxFileSizeBytes = mb * 1024 * 1024;
        else return "Dimensione massima dei file non valida (numero di MB).";
        job.PromptIfDestinationMissing = PromptIfMissing;

        // Shadow copy and every non-file-level mode require an elevated process.
        if ((job.UseShadowCopy || !BackupModes.IsFileLevel(job.Mode)) && !AppServices.Current.IsElevated)
            return "Questo tipo di backup (o la copia shadow) richiede i privilegi di amministratore: riavvia Torvizo come amministratore.";
        // The engine checks the finished job, so the licence check covers every option set above,
        // not only the mode.
        if (AppServices.Current.Engine.MissingModule(job) is { } need)
            return "La funzione \"" + ModuleInfo.Name(need) + "\" non è inclusa nella licenza attiva.";
        // Asked on every save of a clone job, after the form checks and before JobStore.Validate.
        // The null-forgiving operators rely on the disk checks above having returned early.
        if (job.Mode == BackupMode.Clone &&
            !Dialogs.ConfirmTyped("Clonazione", $"A ogni esecuzione il contenuto di \"{SelectedCloneTarget!.Display.Trim()}\" verrà sostituito da quello di \"{SelectedDiskSource!.Display.Trim()}\".", "CLONA"))
            return "Salvataggio annullato.";
        try
        {
            // Only ArgumentException is turned into a message; any other exception propagates to
            // the caller.
            JobStore.Validate(job);
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }
        // Null signals that the job is valid and already updated.
        return null;
    }
}
