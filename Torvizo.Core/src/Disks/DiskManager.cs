namespace Torvizo.Core.Disks;

public sealed partial class DiskManager
{
    public static bool HostsWindows(DiskInfo disk) => disk.Partitions.Any(p => p.IsBoot ||
        p.DriveLetter is { } l && File.Exists(Path.Combine(VolumeRoot(l), "Windows", "System32", "config", "SYSTEM")));

    internal static partial string VolumeRoot(char letter);
}
