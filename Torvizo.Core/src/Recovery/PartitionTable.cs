using System.Text;
using Torvizo.Core.Disks;
using static System.Buffers.Binary.BinaryPrimitives;

namespace Torvizo.Core.Recovery;

public enum FileSystemType { Unknown, Fat, Fat32, ExFat, Ntfs }

/// <summary>Type: Basic, EFI, MSR, Recovery o il codice grezzo.</summary>
public sealed class PartitionInfo(int index, long offset, long length, string type, string name, FileSystemType fileSystem)
{
    public int Index => index;
    public long Offset => offset;
    public long Length => length;
    public string Type => type;
    public string Name => name;
    public FileSystemType FileSystem => fileSystem;
    public override string ToString() => name;
}

public static class PartitionTable
{
    internal static readonly (string Name, byte Mbr, Guid Gpt, string Text)[] Types =
    [
        ("Basic", 0x07, new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"), "Dati di base"),
        ("EFI", 0xEF, new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B"), "Sistema EFI"),
        ("MSR", 0x00, new("E3C9E316-0B5C-4DB8-817D-F92DF00215AE"), "Riservata Microsoft"),
        ("Recovery", 0x27, new("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"), "Ripristino"),
    ];

    private static readonly byte[] MbrDataTypes = [0x01, 0x04, 0x06, 0x07, 0x0B, 0x0C, 0x0E];

    public static List<PartitionInfo> Read(BlockDevice device)
    {
        var list = new List<PartitionInfo>();
        var mbr = Bytes(device, 0, 512);
        var style = StyleOf(mbr);
        if (style == PartitionStyle.Gpt) ReadGpt(device, list);
        else if (style == PartitionStyle.Mbr)
            for (var i = 0; i < 4; i++)
            {
                var e = mbr.AsSpan(446 + 16 * i, 16);
                long start = ReadUInt32LittleEndian(e[8..]), count = ReadUInt32LittleEndian(e[12..]);
                if (e[4] != 0 && count != 0) Add(device, list, start * device.SectorSize, count * device.SectorSize, MbrType(e[4]), "");
            }
        return list;
    }

    internal static PartitionStyle StyleOf(byte[] mbr) =>
        mbr[510] != 0x55 || mbr[511] != 0xAA ? PartitionStyle.Raw : mbr[450] == 0xEE ? PartitionStyle.Gpt : PartitionStyle.Mbr;

    public static FileSystemType DetectFileSystem(byte[] boot)
    {
        if (boot.Length < 512) return FileSystemType.Unknown;
        var oem = Encoding.ASCII.GetString(boot, 3, 8);
        if (oem == "NTFS    ") return FileSystemType.Ntfs;
        if (oem == "EXFAT   ") return FileSystemType.ExFat;
        if (boot[510] != 0x55 || boot[511] != 0xAA) return FileSystemType.Unknown;
        int bps = ReadUInt16LittleEndian(boot.AsSpan(11)), spc = boot[13];
        if (bps < 512 || bps > 4096 || (bps & (bps - 1)) != 0 || spc == 0 || (spc & (spc - 1)) != 0 || boot[16] is 0 or > 2)
            return FileSystemType.Unknown;
        return ReadUInt16LittleEndian(boot.AsSpan(22)) == 0 && ReadUInt32LittleEndian(boot.AsSpan(36)) != 0
            ? FileSystemType.Fat32 : FileSystemType.Fat;
    }

    /// <summary>Serial "XXXX-XXXX".</summary>
    internal static (string Serial, string Label) VolumeId(byte[] boot, FileSystemType type)
    {
        var (serialAt, labelAt) = type switch
        {
            FileSystemType.Ntfs => (0x48, 0), FileSystemType.ExFat => (0x64, 0),
            FileSystemType.Fat32 => (0x43, 0x47), FileSystemType.Fat => (0x27, 0x2B), _ => (0, 0),
        };
        if (serialAt == 0) return ("", "");
        var v = ReadUInt32LittleEndian(boot.AsSpan(serialAt));
        var label = labelAt == 0 ? "" : Encoding.ASCII.GetString(boot, labelAt, 11).TrimEnd();
        return ($"{v >> 16:X4}-{v & 0xFFFF:X4}", label == "NO NAME" ? "" : label);
    }

    internal static byte[] Bytes(BlockDevice device, long offset, int count)
    {
        var b = new byte[count];
        device.Read(offset, b);
        return b;
    }

    private static string MbrType(byte type) =>
        MbrDataTypes.Contains(type) ? "Basic" : Types.FirstOrDefault(t => t.Mbr == type && type != 0).Name ?? $"0x{type:X2}";

    private static void ReadGpt(BlockDevice device, List<PartitionInfo> list)
    {
        var ss = device.SectorSize;
        var header = Bytes(device, ss, 92);
        if (Encoding.ASCII.GetString(header, 0, 8) != "EFI PART") return;
        var entriesAt = ReadInt64LittleEndian(header.AsSpan(72));
        var count = ReadInt32LittleEndian(header.AsSpan(80));
        var size = ReadInt32LittleEndian(header.AsSpan(84));
        if (count is < 0 or > 4096 || size is < 128 or > 4096)
            throw new InvalidDataException("Intestazione GPT non valida.");
        var table = Bytes(device, entriesAt * ss, count * size);
        for (var i = 0; i < count; i++)
        {
            var e = table.AsSpan(i * size, size);
            var type = new Guid(e[..16]);
            if (type == Guid.Empty) continue;
            var first = ReadInt64LittleEndian(e[32..]);
            var last = ReadInt64LittleEndian(e[40..]);
            var name = Encoding.Unicode.GetString(e.Slice(56, 72)).TrimEnd('\0');
            Add(device, list, first * ss, (last - first + 1) * ss, Types.FirstOrDefault(t => t.Gpt == type).Name ?? type.ToString(), name);
        }
    }

    private static void Add(BlockDevice device, List<PartitionInfo> list, long offset, long length, string type, string name)
    {
        var index = list.Count + 1;
        var fs = DetectFileSystem(Bytes(device, offset, 512));
        list.Add(new PartitionInfo(index, offset, length, type, name.Length > 0 ? $"Partizione {index} «{name}»" : $"Partizione {index}", fs));
    }
}
