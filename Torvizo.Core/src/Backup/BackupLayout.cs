using System.Globalization;
using Torvizo.Core.Common;

namespace Torvizo.Core.Backup;

public sealed class BackupInfo
{
    public Guid JobId { get; set; }
    public string JobName { get; set; } = "";
    public BackupMode Mode { get; set; }
    public bool Encrypted { get; set; }
    /// <summary>Sale (base64) e controllo della chiave (PasswordKey).</summary>
    public string? KeySalt { get; set; }
    public string? KeyCheck { get; set; }
    /// <summary>Cartella principale nel backup → percorso reale.</summary>
    public Dictionary<string, string> Sources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Path è relativo, separato da '\'.</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public DateTime MtimeUtc { get; set; }
    /// <summary>SHA-256, esadecimale minuscolo.</summary>
    public string Hash { get; set; } = "";
    /// <summary>Catene: lo stamp del set con i dati.</summary>
    public string? Set { get; set; }
}

/// <summary>punti/&lt;stamp&gt;.json</summary>
public sealed class Manifest
{
    public string Stamp { get; set; } = "";
    public BackupMode Mode { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>Catene e immagini: il set scritto e quello da cui dipende.</summary>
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
    /// <summary>False: dati non più completi.</summary>
    public bool Available { get; set; } = true;
}

/// <summary>La cartella di un lavoro; gli stamp sono l'ora UTC "yyyyMMdd-HHmmss".</summary>
public static class BackupLayout
{
    public const string InfoFile = "torvizo-backup.json";
    public const string PointsDir = "punti";
    public const string CurrentDir = "Corrente", HistoryDir = "Storico", MirrorDir = "Specchio", SnapshotDir = "Snapshot",
        SyncDir = "Sincronizzata", TrashDir = "Cestino", SetsDir = "Set", ImagesDir = "Immagini";
    internal const string StampFormat = "yyyyMMdd-HHmmss";

    /// <summary>Sempre successivo a quelli già presenti.</summary>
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

    /// <summary>Dal più vecchio.</summary>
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

    public static string ToDisk(string rel) => rel.Replace('\\', Path.DirectorySeparatorChar);
}
