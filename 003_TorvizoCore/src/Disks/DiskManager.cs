namespace Torvizo.Core.Disks;

/// <summary>Dischi, partizioni e volumi della macchina.</summary>
public sealed partial class DiskManager
{
    /// <summary>Vero se un volume del disco contiene un'installazione di Windows (o è quello da cui gira).</summary>
    public static bool HostsWindows(DiskInfo disk) => disk.Partitions.Any(p => p.IsBoot ||
        p.DriveLetter is { } l && File.Exists(Path.Combine(VolumeRoot(l), "Windows", "System32", "config", "SYSTEM")));

    /// <summary>La cartella principale del volume con questa lettera.</summary>
    internal static partial string VolumeRoot(char letter);
}
