using DiscUtils.Fat;
using DiscUtils.Streams;
using Torvizo.Core.Disks;

namespace Torvizo.Tests;

[Collection("Machine")]
public class RepairTests
{
    private static DiskManager Machine(TempDir tmp, MachineDisk disk, bool writeDenied = false)
    {
        Environment.SetEnvironmentVariable("TORVIZO_MACHINE", tmp.Path);
        new Machine { RemovableWriteDenied = writeDenied, Disks = [disk] }.Save();
        return new DiskManager();
    }

    [Fact]
    public void Fat32Formatter_Over32GiB_IsReadBackByDiscUtils()
    {
        using var tmp = new TempDir();
        var disks = Machine(tmp, new MachineDisk { Number = 2, Name = "HDD", Serial = "H", Size = 40L << 30, Removable = true });
        disks.InitializeDisk(2, PartitionStyle.Mbr);
        var part = disks.CreatePartition(2, null, null, true, false);

        Fat32Formatter.FormatPartition(disks, 2, part, "Archivio", null, null);

        var p = disks.GetDisk(2).Partitions.Single();
        Assert.Equal(("FAT32", "ARCHIVIO"), (p.Volume!.FileSystem, p.Volume.Label));
        using var img = File.Open(Core.Disks.Machine.DiskImagePath(2), FileMode.Open);
        using var fat = new FatFileSystem(new SubStream(img, p.Offset, p.Size));
        Assert.Equal(FatType.Fat32, fat.FatVariant);
        using (var f = fat.OpenFile("prova.txt", FileMode.Create)) f.Write("ciao"u8);
        Assert.Equal(4, fat.GetFileLength("prova.txt"));
    }

    [Fact]
    public void Wipe_OnWriteProtectedDevice_Throws_UntilSoftwareProtectionIsRemoved_ThenPrepareForUse()
    {
        using var tmp = new TempDir();
        var repair = new RepairService(Machine(tmp, new MachineDisk { Number = 1, Name = "USB", Serial = "U", Size = 256 << 20, Removable = true, ReadOnly = true }, true));

        Assert.Throws<DeviceWriteProtectedException>(() => repair.Wipe(1, WipeMode.Quick, null, default));
        var diagnosis = repair.Diagnose(1);
        Assert.False(diagnosis.MediaWritable);
        Assert.Equal(2, diagnosis.Findings.Count(f => f.Severity == FindingSeverity.Blocking));

        var after = repair.RemoveSoftwareProtection(1);
        Assert.True(after.MediaWritable);
        Assert.Equal(FindingSeverity.Success, Assert.Single(after.Findings).Severity);
        Assert.Equal('C', repair.PrepareForUse(1, "NTFS", "Chiavetta"));
    }
}
