using System.Globalization;
using Torvizo.Core.Common;

namespace Torvizo.Core.Backup;

/// <summary>Descrizione di un backup, nella sua cartella: chi lo ha fatto e da dove vengono i dati.</summary>
public sealed class BackupInfo
{
    public Guid JobId { get; set; }
    public string JobName { get; set; } = "";
    public BackupMode Mode { get; set; }
    public bool Encrypted { get; set; }
    /// <summary>Backup cifrati: sale (base64) della chiave ricavata dalla password e il suo controllo (PasswordKey); da conservare tra le esecuzioni.</summary>
    public string? KeySalt { get; set; }
    public string? KeyCheck { get; set; }
    /// <summary>Cartella principale nel backup → percorso reale da cui proviene.</summary>
    public Dictionary<string, string> Sources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Un file di un punto di ripristino. Path è relativo, separato da '\'.</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public DateTime MtimeUtc { get; set; }
    /// <summary>SHA-256 del contenuto, esadecimale minuscolo.</summary>
    public string Hash { get; set; } = "";
    /// <summary>Per le catene: il set (stamp) che contiene i dati del file.</summary>
    public string? Set { get; set; }
}

/// <summary>Il contenuto di un punto di ripristino, in punti/&lt;stamp&gt;.json.</summary>
public sealed class Manifest
{
    public string Stamp { get; set; } = "";
    public BackupMode Mode { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>Per catene e immagini: il tipo di set scritto da questa esecuzione e quello da cui dipende.</summary>
    public ChainSetType? SetType { get; set; }
    public string? BaseStamp { get; set; }
    public StorageFormat? Format { get; set; }
    public bool Encrypted { get; set; }
    public List<ManifestFile> Files { get; set; } = [];
    public List<string> Directories { get; set; } = [];
    public Dictionary<string, string> Sources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class RestorePoint
{
    public string Stamp { get; set; } = "";
    public string Display { get; set; } = "";
    public BackupMode Mode { get; set; }
    /// <summary>False quando i dati del punto non sono più completi.</summary>
    public bool Available { get; set; } = true;
}

/// <summary>
/// Struttura della cartella di un lavoro: torvizo-backup.json, punti/&lt;stamp&gt;.json e una cartella
/// di dati per modalità. Gli stamp sono l'ora UTC "yyyyMMdd-HHmmss".
/// </summary>
public static class BackupLayout
{
    public const string InfoFile = "torvizo-backup.json";
    public const string PointsDir = "punti";
    public const string CurrentDir = "Corrente", HistoryDir = "Storico", MirrorDir = "Specchio", SnapshotDir = "Snapshot",
        SyncDir = "Sincronizzata", TrashDir = "Cestino", SetsDir = "Set", ImagesDir = "Immagini";
    private const string StampFormat = "yyyyMMdd-HHmmss";

    /// <summary>Uno stamp nuovo, sempre successivo a quelli già presenti.</summary>
    public static string NewStamp(string jobFolder)
    {
        var t = DateTime.UtcNow;
        var last = Stamps(jobFolder).LastOrDefault();
        if (last is not null && StampTime(last) >= t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond))) t = StampTime(last).AddSeconds(1);
        return t.ToString(StampFormat, CultureInfo.InvariantCulture);
    }

    public static DateTime StampTime(string stamp) =>
        DateTime.SpecifyKind(DateTime.ParseExact(stamp, StampFormat, CultureInfo.InvariantCulture), DateTimeKind.Utc);

    public static string Display(string stamp) => "backup del " + StampTime(stamp).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    public static BackupInfo? ReadInfo(string jobFolder) => JsonFile.Read<BackupInfo?>(Path.Combine(jobFolder, InfoFile), () => null);
    public static void WriteInfo(string jobFolder, BackupInfo info) => JsonFile.Write(Path.Combine(jobFolder, InfoFile), info);

    /// <summary>Gli stamp dei punti presenti, dal più vecchio.</summary>
    public static List<string> Stamps(string jobFolder)
    {
        var dir = Path.Combine(jobFolder, PointsDir);
        if (!Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.json").Select(f => Path.GetFileNameWithoutExtension(f)!)
            .Where(s => DateTime.TryParseExact(s, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .Order(StringComparer.Ordinal).ToList();
    }

    public static string ManifestPath(string jobFolder, string stamp) => Path.Combine(jobFolder, PointsDir, stamp + ".json");
    public static void WriteManifest(string jobFolder, Manifest m) => JsonFile.Write(ManifestPath(jobFolder, m.Stamp), m);

    public static Manifest ReadManifest(string jobFolder, string stamp) =>
        JsonFile.Read<Manifest?>(ManifestPath(jobFolder, stamp), () => null)
        ?? throw new InvalidOperationException($"Il punto di ripristino {stamp} non è leggibile.");

    /// <summary>Un percorso relativo del backup ('\') con il separatore di questo sistema.</summary>
    public static string ToDisk(string rel) => rel.Replace('\\', Path.DirectorySeparatorChar);
}
