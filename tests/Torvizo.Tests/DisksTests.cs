using System.Buffers.Binary;
using System.Text;
using Torvizo.Core.Backup;
using Torvizo.Core.Disks;
using Torvizo.Core.Recovery;

namespace Torvizo.Tests;

internal class StreamDevice(Stream stream) : BlockDevice
{
    public override long Length => stream.Length;
    protected override int ReadAligned(long offset, Span<byte> buffer)
    {
        stream.Position = offset;
        // May return fewer bytes than asked at the end of the stream.
        return stream.ReadAtLeast(buffer, buffer.Length, false);
    }
}

/// <summary>Tests that set TORVIZO_MACHINE share this collection.</summary>
[Collection("Machine")]
public class DisksTests
{
    /// <summary>
    /// A minimal FAT-style boot sector: OEM name at 3, 512 bytes per sector at 11, 8 sectors per
    /// cluster, 2 FATs, the 16-bit FAT size at 22 and the 32-bit one at 36, and the 55 AA
    /// signature.
    /// </summary>
    private static byte[] Boot(string oem, bool fat32)
    {
        var b = new byte[512];
        Encoding.ASCII.GetBytes(oem, b.AsSpan(3));
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(11), 512);
        b[13] = 8; b[16] = 2;
        // With fat32 the 16-bit FAT size is 0, which the test expects to read as FAT32; 200 gives
        // plain FAT.
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(22), (ushort)(fat32 ? 0 : 200));
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(36), 1000);
        b[510] = 0x55; b[511] = 0xAA;
        return b;
    }

    [Fact]
    public void DetectFileSystem_FromBootSector()
    {
        Assert.Equal(FileSystemType.Fat32, PartitionTable.DetectFileSystem(Boot("MSWIN4.1", true)));
        Assert.Equal(FileSystemType.Fat, PartitionTable.DetectFileSystem(Boot("MSWIN4.1", false)));
        Assert.Equal(FileSystemType.Ntfs, PartitionTable.DetectFileSystem(Boot("NTFS    ", false)));
        Assert.Equal(FileSystemType.Unknown, PartitionTable.DetectFileSystem(new byte[512]));
    }

    [Fact]
    public void Read_Mbr()
    {
        // 8 MiB is 16384 sectors, enough for both partitions (the second ends at sector 10240).
        var img = new byte[8 << 20];
        void Entry(int sector, int slot, byte type, uint start, uint count)
        {
            // MBR entry: table at 446, 16 bytes per slot, type at +4, start sector at +8, sector
            // count at +12.
            var e = img.AsSpan(sector * 512 + 446 + 16 * slot);
            e[4] = type;
            BinaryPrimitives.WriteUInt32LittleEndian(e[8..], start);
            BinaryPrimitives.WriteUInt32LittleEndian(e[12..], count);
            img[sector * 512 + 510] = 0x55; img[sector * 512 + 511] = 0xAA;
        }
        Entry(0, 0, 0x0C, 2048, 4096);
        // Slot 1 stays empty, and the partitions come out numbered 1 and 2: the index counts found
        // partitions, not slots.
        Entry(0, 2, 0x07, 8192, 2048);
        Boot("NTFS    ", false).CopyTo(img, 8192 * 512);
        Boot("MSWIN4.1", true).CopyTo(img, 2048 * 512);

        var parts = PartitionTable.Read(new StreamDevice(new MemoryStream(img)));
        // Offsets and lengths are in bytes: 2048 sectors × 512 = 1048576. The file system comes
        // from the boot sector, not from the MBR type byte.
        Assert.Equal([(1, 2048L * 512, 4096L * 512, FileSystemType.Fat32), (2, 8192L * 512, 2048L * 512, FileSystemType.Ntfs)],
            parts.Select(p => (p.Index, p.Offset, p.Length, p.FileSystem)));
        Assert.All(parts, p => Assert.Equal("Basic", p.Type));
    }

    [Fact]
    public void Read_Gpt()
    {
        var img = new byte[4 << 20];
        // A protective MBR (type 0xEE in the first slot) tells the reader to look for GPT at
        // sector 1.
        img[450] = 0xEE; img[510] = 0x55; img[511] = 0xAA;
        Encoding.ASCII.GetBytes("EFI PART", img.AsSpan(512));
        // The entries start at sector 2 (byte 1024); there are 128 of them, 128 bytes each.
        BinaryPrimitives.WriteInt64LittleEndian(img.AsSpan(512 + 72), 2);
        BinaryPrimitives.WriteInt32LittleEndian(img.AsSpan(512 + 80), 128);
        BinaryPrimitives.WriteInt32LittleEndian(img.AsSpan(512 + 84), 128);
        void Entry(int i, string type, long first, long last, string name)
        {
            // GPT entry: type GUID at 0, first and last sector at 32 and 40, UTF-16 name at 56.
            var e = img.AsSpan(1024 + 128 * i, 128);
            Guid.Parse(type).TryWriteBytes(e);
            BinaryPrimitives.WriteInt64LittleEndian(e[32..], first);
            BinaryPrimitives.WriteInt64LittleEndian(e[40..], last);
            Encoding.Unicode.GetBytes(name, e[56..]);
        }
        Entry(0, "C12A7328-F81F-11D2-BA4B-00A0C93EC93B", 2048, 4095, "EFI system partition");
        // Entry 1 stays empty and is skipped; the last sector is inclusive, so 4096..8191 is 4096
        // sectors.
        Entry(2, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7", 4096, 8191, "Dati");
        Boot("NTFS    ", false).CopyTo(img, 4096 * 512);

        var parts = PartitionTable.Read(new StreamDevice(new MemoryStream(img)));
        // The EFI partition has no boot sector, so its file system is Unknown.
        Assert.Equal([("EFI", 2048L * 512, FileSystemType.Unknown), ("Basic", 4096L * 512, FileSystemType.Ntfs)],
            parts.Select(p => (p.Type, p.Offset, p.FileSystem)));
        Assert.Equal(4096L * 512, parts[1].Length);
        Assert.Equal("Partizione 2 «Dati»", parts[1].ToString());
    }

    [Fact]
    public void Resolve_FindsDiskAfterRenumbering_AndPartitionByVolumePath_HostsWindows()
    {
        using var tmp = new TempDir();
        // Points Machine at the temp folder; this is why the class is in the "Machine" collection.
        Environment.SetEnvironmentVariable("TORVIZO_MACHINE", tmp.Path);
        var machine = new Machine();
        machine.Disks.Add(new MachineDisk { Number = 0, Name = "SSD", Serial = "A", Size = 1L << 30, Style = PartitionStyle.Gpt,
            Partitions = [new() { Number = 1, Offset = 1 << 20, Size = 100 << 20, Letter = 'W', FileSystem = "NTFS" }] });
        machine.Disks.Add(new MachineDisk { Number = 1, Name = "USB", Serial = "B", Size = 1L << 30, Style = PartitionStyle.Mbr, Removable = true,
            Partitions = [new() { Number = 1, Offset = 1 << 20, Size = 200 << 20, Letter = 'E', FileSystem = "exFAT" }] });
        machine.Save();
        var dm = new DiskManager();
        var usb = dm.GetDisk(1);
        // The targets are taken while the USB disk is still number 1.
        var whole = DiskTargets.FromDisk(usb);
        var part = DiskTargets.FromPartition(usb, usb.Partitions[0]);

        machine.Disks[1].Number = 5;
        machine.Save();
        // After renumbering to 5, the whole-disk target must still resolve, so lookup cannot go by
        // number.
        Assert.Equal((5, (PartitionEntry?)null), (DiskTargets.Resolve(dm, whole).disk.Number, DiskTargets.Resolve(dm, whole).part));
        var (d, p) = DiskTargets.Resolve(dm, part);
        Assert.Equal((5, 'E'), (d.Number, p!.DriveLetter));
        // Name and size match but the serial does not, so no disk may be chosen.
        Assert.Throws<InvalidOperationException>(() => DiskTargets.Resolve(dm, new DiskTarget { DiskName = "USB", DiskSerial = "X", DiskSize = 1L << 30 }));

        Assert.False(DiskManager.HostsWindows(dm.GetDisk(0)));
        Directory.CreateDirectory(Path.Combine(tmp.Path, "volumes", "W", "Windows", "System32", "config"));
        File.WriteAllText(Path.Combine(tmp.Path, "volumes", "W", "Windows", "System32", "config", "SYSTEM"), "");
        // A volume hosts Windows once its Windows/System32/config/SYSTEM file exists under
        // volumes/<letter>; disk 5's volume E has none.
        Assert.True(DiskManager.HostsWindows(dm.GetDisk(0)));
        Assert.False(DiskManager.HostsWindows(dm.GetDisk(5)));
    }
}
