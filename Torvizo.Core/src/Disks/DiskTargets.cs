using Torvizo.Core.Backup;

namespace Torvizo.Core.Disks;

public static class DiskTargets
{
    public static DiskTarget FromDisk(DiskInfo disk) =>
        new() { WholeDisk = true, DiskSize = disk.Size, DiskSerial = disk.Serial, DiskName = disk.FriendlyName };

    public static DiskTarget FromPartition(DiskInfo disk, PartitionEntry part) => new()
    {
        WholeDisk = false, DiskSize = disk.Size, DiskSerial = disk.Serial, DiskName = disk.FriendlyName, VolumeGuidPath = part.VolumeGuidPath,
    };

    /// <summary>part null: il disco intero.</summary>
    public static (DiskInfo disk, PartitionEntry? part) Resolve(DiskManager disks, DiskTarget target)
    {
        var all = disks.ListDisks();
        if (!target.WholeDisk)
        {
            foreach (var d in all)
                if (target.VolumeGuidPath.Length > 0 && d.Partitions.FirstOrDefault(p =>
                        string.Equals(p.VolumeGuidPath, target.VolumeGuidPath, StringComparison.OrdinalIgnoreCase)) is { } p)
                    return (d, p);
            throw new InvalidOperationException($"La partizione scelta del disco {target.DiskName} non è collegata.");
        }
        var found = all.Where(d => d.Size == target.DiskSize && d.Serial == target.DiskSerial && d.FriendlyName == target.DiskName).ToList();
        return found.Count == 1 ? (found[0], null) : throw new InvalidOperationException(found.Count == 0
            ? $"Il disco {target.DiskName} non è collegato." : $"Più dischi collegati corrispondono a {target.DiskName}: sceglilo di nuovo.");
    }
}
