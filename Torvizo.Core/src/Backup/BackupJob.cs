using Torvizo.Core.Common;
using Torvizo.Core.Remote;

namespace Torvizo.Core.Backup;

public enum BackupMode { Current, Incremental, Differential, Full, Snapshot, Mirror, Sync, DiskImage, Clone, Payload }
public enum ScheduleKind { Manual, Daily, Weekly, Interval, Continuous, AtLogon, WhenDeviceConnected }
public enum RunOutcome { Success, Warnings, Failed, Cancelled, Skipped }
public enum StorageFormat { Zip, Folder }
public enum ChainSetType { Incremental, Differential, Full }
public enum DestinationKind { Folder, External, Remote }

public sealed class BackupJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public BackupMode Mode { get; set; } = BackupMode.Current;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Vuota finché il motore non la assegna alla prima esecuzione.</summary>
    public string DestinationFolderName { get; set; } = "";
    /// <summary>I nomi di cartella principale delle sorgenti nel backup.</summary>
    public HashSet<string> SourceKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Sources { get; set; } = [];
    public DiskTarget DiskSource { get; set; } = new();
    public DiskTarget CloneTarget { get; set; } = new();
    public DestinationSpec Destination { get; set; } = new();
    public ArchiveOptions Archive { get; set; } = new();
    public RetentionOptions Retention { get; set; } = new();
    public SyncOptions Sync { get; set; } = new();
    public ScheduleSpec Schedule { get; set; } = new();
    public List<string> ExcludePatterns { get; set; } = [];
    public bool ExcludeSystemAndTemp { get; set; } = true;
    public bool CompareByHash { get; set; }
    public bool VerifyAfterCopy { get; set; }
    public bool UseShadowCopy { get; set; }
    public long? MaxFileSizeBytes { get; set; }
    public bool PromptIfDestinationMissing { get; set; } = true;
}

public sealed class ArchiveOptions
{
    public StorageFormat Format { get; set; } = StorageFormat.Zip;
    public bool Encrypt { get; set; }
    public string? ProtectedPassword { get; set; }
    public ChainSetType ImageType { get; set; } = ChainSetType.Incremental;
    public int FullEveryDays { get; set; } = 30;
    public int FullEveryRuns { get; set; }
    public bool Compress { get; set; } = true;
}

public sealed class RetentionOptions
{
    public int KeepHistoryDays { get; set; } = 30;
    public int KeepCount { get; set; } = 5;
}

public sealed class SyncOptions
{
    public int TrashDays { get; set; } = 30;
    public int MaxDeletePercent { get; set; } = 50;
}

public sealed class ScheduleSpec
{
    public ScheduleKind Kind { get; set; } = ScheduleKind.Manual;
    public TimeOnly Time { get; set; } = new(20, 0);
    public List<DayOfWeek> Days { get; set; } = [];
    public int IntervalMinutes { get; set; } = 240;
    public int MinHoursBetweenRuns { get; set; } = 24;
    public bool RunIfMissed { get; set; } = true;
    public int ContinuousQuietSeconds { get; set; } = 30;
    public int ContinuousMinMinutes { get; set; } = 15;
}

public sealed class DestinationSpec
{
    public DestinationKind Kind { get; set; } = DestinationKind.Folder;
    public string Path { get; set; } = "";
    public string? VolumeSerial { get; set; }
    public string? VolumeLabel { get; set; }
    public bool AutoLaunchUnlocker { get; set; }
    public string? UnlockerPath { get; set; }
    public RemoteSpec Remote { get; set; } = new();
    public bool IsRemote => Kind == DestinationKind.Remote;

    public override string ToString() => Kind switch
    {
        DestinationKind.External => $"Disco esterno \"{VolumeLabel}\"" + (Path.Length > 0 ? $" \\{Path}" : ""),
        DestinationKind.Remote => Remote.ToString(),
        _ => Path,
    };
}

public sealed class DiskTarget
{
    public bool WholeDisk { get; set; } = true;
    public long DiskSize { get; set; }
    public string DiskSerial { get; set; } = "";
    public string DiskName { get; set; } = "";
    public string VolumeGuidPath { get; set; } = "";

    public override string ToString() =>
        DiskName.Length == 0 && VolumeGuidPath.Length == 0 ? "(nessun disco scelto)"
        : WholeDisk ? $"Disco {DiskName} ({Fmt.Bytes(DiskSize)})"
        : $"Partizione {VolumeGuidPath} del disco {DiskName}";
}

public static class BackupModes
{
    public static string Name(BackupMode m) => m switch
    {
        BackupMode.Current => "Copia aggiornata con storico",
        BackupMode.Incremental => "Incrementale",
        BackupMode.Differential => "Differenziale",
        BackupMode.Full => "Completo",
        BackupMode.Snapshot => "Snapshot",
        BackupMode.Mirror => "Specchio",
        BackupMode.Sync => "Sincronizzazione",
        BackupMode.DiskImage => "Immagine disco",
        BackupMode.Clone => "Clonazione disco",
        _ => "Contenuto",
    };

    public static bool IsChain(BackupMode m) => m is BackupMode.Incremental or BackupMode.Differential or BackupMode.Full;

    public static bool IsFileLevel(BackupMode m) => m is not (BackupMode.DiskImage or BackupMode.Clone);
}
