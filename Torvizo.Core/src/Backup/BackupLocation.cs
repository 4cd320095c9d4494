using Torvizo.Core.Disks;

namespace Torvizo.Core.Backup;

/// <summary>La cartella di un lavoro di backup (quella con torvizo-backup.json).</summary>
public sealed class BackupLocation
{
    public BackupLocation(string jobFolder) => JobFolder = jobFolder;

    public string JobFolder { get; }

    /// <summary>I backup in root e nelle sue sottocartelle, fino a 3 livelli.</summary>
    public static List<(BackupLocation, BackupInfo)> Discover(string root)
    {
        var found = new List<(BackupLocation, BackupInfo)>();
        void Walk(string dir, int depth)
        {
            if (BackupLayout.ReadInfo(dir) is { } info) { found.Add((new BackupLocation(dir), info)); return; }
            if (depth == 3) return;
            try { foreach (var d in Directory.GetDirectories(dir).Order(StringComparer.OrdinalIgnoreCase)) Walk(d, depth + 1); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        if (Directory.Exists(root)) Walk(root, 0);
        return found;
    }

    /// <summary>I backup su tutti i volumi collegati.</summary>
    public static List<(BackupLocation, BackupInfo)> DiscoverOnFixedDrives() => VolumeList.Get().SelectMany(v => Discover(v.Root)).ToList();
}
