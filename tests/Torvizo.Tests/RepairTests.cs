using System.Text;
using DiscUtils.Fat;
using DiscUtils.Streams;
using Torvizo.Core.Disks;
using Torvizo.Core.Recovery;

namespace Torvizo.Tests;

/// <summary>
/// These tests point TORVIZO_MACHINE at their own folder. Sharing the collection makes xUnit run
/// them one at a time.
/// </summary>
[Collection("Machine")]
public class RepairTests
{
    private static DiskManager SetUpMachine(TempDir tmp, MachineDisk disk, bool writeDenied = false)
    {
        // This must be set before Save and before DiskManager is built, so both use the temp
        // machine.
        Environment.SetEnvironmentVariable("TORVIZO_MACHINE", tmp.Path);
        new Machine { RemovableWriteDenied = writeDenied, Disks = [disk] }.Save();
        return new DiskManager();
    }

    [Fact]
    public void Fat32Formatter_Over32GiB_IsReadBackByDiscUtils()
    {
        using var tmp = new TempDir();
        // 40L << 30 is 40 GiB, which puts the partition over the 32 GiB the test name refers to.
        var disks = SetUpMachine(tmp, new MachineDisk { Number = 2, Name = "HDD", Serial = "H", Size = 40L << 30, Removable = true });
        disks.InitializeDisk(2, PartitionStyle.Mbr);
        var part = disks.CreatePartition(2, null, null, true, false);

        Fat32Formatter.FormatPartition(disks, 2, part, "Archivio", null, null);

        var p = disks.GetDisk(2).Partitions.Single();
        // The label comes back upper-cased, "Archivio" as "ARCHIVIO".
        Assert.Equal(("FAT32", "ARCHIVIO"), (p.Volume!.FileSystem, p.Volume.Label));
        using var img = File.Open(Machine.DiskImagePath(2), FileMode.Open);
        // SubStream limits DiscUtils to the partition's bytes, from p.Offset for p.Size.
        using var fat = new FatFileSystem(new SubStream(img, p.Offset, p.Size));
        Assert.Equal(FatType.Fat32, fat.FatVariant);
        // Creating a file shows the FAT is writable as well as parsable.
        using (var f = fat.OpenFile("prova.txt", FileMode.Create)) f.Write("ciao"u8);
        Assert.Equal(4, fat.GetFileLength("prova.txt"));
    }

    [Fact]
    public void Wipe_OnWriteProtectedDevice_Throws_UntilSoftwareProtectionIsRemoved_ThenPrepareForUse()
    {
        using var tmp = new TempDir();
        // Media ReadOnly plus the removable write-deny policy give the two Blocking findings
        // checked below.
        var repair = new RepairService(SetUpMachine(tmp, new MachineDisk { Number = 1, Name = "USB", Serial = "U", Size = 256 << 20, Removable = true, ReadOnly = true }, true));

        Assert.Throws<DeviceWriteProtectedException>(() => repair.Wipe(1, WipeMode.Quick, null, default));
        var diagnosis = repair.Diagnose(1);
        Assert.False(diagnosis.MediaWritable);
        Assert.Equal(2, diagnosis.Findings.Count(f => f.Severity == FindingSeverity.Blocking));

        var after = repair.RemoveSoftwareProtection(1);
        Assert.True(after.MediaWritable);
        Assert.Equal(FindingSeverity.Success, Assert.Single(after.Findings).Severity);
        Assert.Equal('C', repair.PrepareForUse(1, "NTFS", "Chiavetta"));
        // la tabella MBR riscritta lascia la copia del settore di avvio NTFS in fondo alla partizione
        new DiskManager().SetActive(1, 1);
        var p = new DiskManager().GetDisk(1).Partitions.Single();
        using var raw = RawDevice.OpenPhysicalDisk(1);
        // Compares the partition's first sector with its last 512 bytes.
        Assert.Equal(PartitionTable.Bytes(raw, p.Offset, 512), PartitionTable.Bytes(raw, p.Offset + p.Size - 512, 512));
    }

    [Fact]
    public void PrepareForUse_ExFat_DeletedFileFoundAndExtractedIntact()
    {
        using var tmp = new TempDir();
        var disks = SetUpMachine(tmp, new MachineDisk { Number = 1, Name = "USB", Serial = "U", Size = 256 << 20, Removable = true });
        new RepairService(disks).PrepareForUse(1, "exFAT", "Chiavetta");
        var p = disks.GetDisk(1).Partitions.Single();
        Assert.Equal("exFAT", p.Volume!.FileSystem);
        var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 3000).Select(i => $"{i},")));
        using (var img = File.Open(Machine.DiskImagePath(1), FileMode.Open))
        {
            var b = new byte[512];
            img.Position = p.Offset;
            img.ReadExactly(b);
            // "+" binds tighter than "<<", so cluster is 1 << (byte 108 + byte 109). Shifts 9 and
            // 3 would give 4096 bytes. heap is the cluster heap's sector offset shifted into
            // bytes, plus the partition start.
            long cluster = 1 << b[108] + b[109], heap = p.Offset + (BitConverter.ToUInt32(b, 88) << b[108]);
            // file eliminato nella cartella principale, dopo etichetta, bitmap e maiuscole, nel cluster 100
            var set = new byte[96];
            (set[0], set[1], set[32], set[33], set[35], set[64]) = (0x05, 2, 0x40, 3, 14, 0x41);
            // 52 is offset 20 of the second entry (first cluster); 56 is offset 24 (data length).
            BitConverter.TryWriteBytes(set.AsSpan(52), 100);
            BitConverter.TryWriteBytes(set.AsSpan(56), (long)data.Length);
            // 66 is two bytes into the third entry, where the UTF-16 name starts.
            Encoding.Unicode.GetBytes("foto persa.jpg", set.AsSpan(66));
            // Cluster numbers start at 2, so the root cluster is counted from heap minus 2. "+ 96"
            // skips the three entries already there.
            img.Position = heap + (BitConverter.ToUInt32(b, 96) - 2) * cluster + 96;
            img.Write(set);
            // Cluster 100 lies (100 - 2) = 98 clusters into the heap.
            img.Position = heap + 98 * cluster;
            img.Write(data);
        }
        using var raw = RawDevice.OpenPhysicalDisk(1);
        var vol = new SubDevice(raw, p.Offset, p.Size, "C:");
        var lost = Assert.Single(RecoveryService.ScanFileSystem(vol, true), f => f.IsDeleted);
        Assert.Equal(("foto persa.jpg", RecoveryChance.Good), (lost.Name, lost.Chance));
        RecoveryService.Extract(vol, [lost], tmp.Sub("out"));
        Assert.Equal(data, File.ReadAllBytes(tmp.Sub("out", "foto persa.jpg")));
    }
}
