// Stand-in for Windows' list of mounted volumes: the lettered partitions of the online disks in
// machine.json not locked by BitLocker, each rooted at the machine folder's volumes/<letter>/.
namespace Torvizo.Core.Disks;

public static class VolumeList
{
    public static IEnumerable<VolumeDescriptor> Get()
    {
        foreach (var d in Machine.Load().Disks.Where(d => !d.Offline))
            foreach (var p in d.Partitions.Where(p => p.Letter is not null && p.BitLocker != "Locked"))
            {
                var root = Directory.CreateDirectory(Machine.VolumeDir(p.Letter!.Value)).FullName;
                yield return new VolumeDescriptor(root, p.Label, p.VolumeSerial, p.FileSystem, p.Size,
                    Math.Max(0, p.Size - Machine.FolderBytes(root)), d.Removable ? DriveType.Removable : DriveType.Fixed, p.Boot || p.System);
            }
    }
}
