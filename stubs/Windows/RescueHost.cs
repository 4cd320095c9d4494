// Stand-in for what the rescue features ask of Windows: mounted volumes, WinRE / Windows PE source, the
// PC's drivers, the BCD store. In the machine folder: winre/, winpe/ (as downloaded), drivers/ (one folder
// each); the BCD is a JSON file on the system partition (EFI/Microsoft/Boot/BCD, or Boot/BCD with BIOS).
using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.Core.Rescue;

internal sealed class BcdStore
{
    public string? Default { get; set; }
    public string? BootSequence { get; set; }
    public List<BcdEntry> Entries { get; set; } = [];
}

internal sealed record BcdEntry(string Id, string Description, string Device, string Path);

internal static class RescueHost
{
    public static bool IsWinPE => Machine.Load().WinPE;
    public static string Firmware => Machine.Load().Firmware;

    /// <summary>Non bloccati da BitLocker.</summary>
    public static IEnumerable<(string Drive, string Root, MachineDisk Disk, MachinePartition Part)> Volumes() =>
        from d in Machine.Load().Disks where !d.Offline
        from p in d.Partitions where p.Letter is not null && p.BitLocker != "Locked"
        orderby p.Letter
        select ($"{p.Letter}:", Root($"{p.Letter}:"), d, p);

    public static string Root(string drive) => Machine.VolumeDir(drive[0]);

    public static string WinPeSource(WinPeSourceKind kind)
    {
        var dir = Path.Combine(Machine.Dir, kind == WinPeSourceKind.Local ? "winre" : "winpe");
        if (Directory.Exists(dir)) return dir;
        throw new InvalidOperationException(kind == WinPeSourceKind.Local
            ? "L'ambiente di ripristino di Windows (WinRE) non è presente su questo PC: scegli Windows PE da Microsoft."
            : "Download di Windows PE da Microsoft non riuscito: controlla la connessione a Internet.");
    }

    public static void ExportDrivers(string target, CancellationToken ct)
    {
        if (Path.Combine(Machine.Dir, "drivers") is var dir && Directory.Exists(dir)) RescueMediaService.CopyTree(dir, target, null, ct);
    }

    public static MachinePartition? SystemPartition(Machine m) =>
        m.Disks.FirstOrDefault(d => d.System)?.Partitions.FirstOrDefault(p => p.System);

    public static string BcdPath(MachinePartition system, bool uefi) =>
        Path.Combine(Machine.FolderOf(system), uefi ? "EFI/Microsoft/Boot/BCD" : "Boot/BCD");

    public static BcdStore ReadBcd(string path) => JsonFile.Read(path, () => new BcdStore());
}
