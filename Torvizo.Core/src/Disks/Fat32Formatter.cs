using System.Text;
using static System.Buffers.Binary.BinaryPrimitives;

namespace Torvizo.Core.Disks;

/// <summary>FAT32 anche oltre i 32 GB che Windows rifiuta (fino a 2 TB).</summary>
public static class Fat32Formatter
{
    private const int Sector = 512, Reserved = 32;

    /// <summary>clusterSize null: la dimensione usata da Windows per quella capacità.</summary>
    public static void FormatPartition(DiskManager disks, int disk, int partition, string label, int? clusterSize,
        IProgress<(long Done, long Total)>? progress)
    {
        var part = disks.GetDisk(disk).Partitions.FirstOrDefault(p => p.PartitionNumber == partition)
            ?? throw new InvalidOperationException($"La partizione {partition} del disco {disk} non esiste.");
        using var w = DiskTargetWriter.OpenPartition(disks, disk, partition);
        Write(w.Write, w.Length, part.Offset / Sector, label, clusterSize, (uint)Random.Shared.NextInt64(1, uint.MaxValue), progress);
    }

    internal static void Write(Action<long, ReadOnlySpan<byte>> write, long length, long hiddenSectors, string label,
        int? clusterSize, uint serial, IProgress<(long Done, long Total)>? progress)
    {
        var total = length / Sector;
        if (total > uint.MaxValue) throw new InvalidOperationException("FAT32 non supporta volumi oltre 2 TB.");
        var cluster = clusterSize ?? (length switch
        {
            <= 64L << 20 => 512, <= 128L << 20 => 1024, <= 256L << 20 => 2048, <= 8L << 30 => 4096,
            <= 16L << 30 => 8192, <= 32L << 30 => 16384, _ => 32768,
        });
        if (cluster < Sector || cluster > 65536 || (cluster & (cluster - 1)) != 0)
            throw new InvalidOperationException($"Dimensione del cluster non valida: {cluster} byte.");
        var spc = cluster / Sector;
        var fatSectors = (((total - Reserved) / spc + 2) * 4 + Sector - 1) / Sector;
        var clusters = (total - Reserved - 2 * fatSectors) / spc;
        if (clusters < 65525 || clusters > 0x0FFFFFF5)
            throw new InvalidOperationException($"Con cluster di {cluster} byte il volume non può essere FAT32 ({clusters} cluster).");

        var name = Encoding.ASCII.GetBytes((label.Length == 0 ? "NO NAME" : label.ToUpperInvariant()).PadRight(11)[..11]);
        var head = new byte[Reserved * Sector];
        void W16(int at, int v) => WriteUInt16LittleEndian(head.AsSpan(at), (ushort)v);
        void W32(int at, long v) => WriteUInt32LittleEndian(head.AsSpan(at), (uint)v);
        var boot = head.AsSpan(0, Sector);
        boot[0] = 0xEB; boot[1] = 0x58; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("MSWIN4.1", boot[3..]);
        W16(11, Sector);
        boot[13] = (byte)spc;
        W16(14, Reserved);
        boot[16] = 2;
        boot[21] = 0xF8;
        W16(24, 63);
        W16(26, 255);
        W32(28, hiddenSectors);
        W32(32, total);
        W32(36, fatSectors);
        W32(44, 2);
        W16(48, 1);
        W16(50, 6);
        boot[64] = 0x80;
        boot[66] = 0x29;
        W32(67, serial);
        name.CopyTo(boot[71..]);
        Encoding.ASCII.GetBytes("FAT32   ", boot[82..]);
        boot[510] = 0x55; boot[511] = 0xAA;
        W32(512, 0x41615252);
        W32(996, 0x61417272);
        W32(1000, clusters - 1);
        W32(1004, 3);
        W32(1020, 0xAA550000);
        head.AsSpan(0, 2 * Sector).CopyTo(head.AsSpan(6 * Sector));

        var work = head.Length + 2 * fatSectors * Sector + cluster;
        long done = 0;
        void Put(long offset, ReadOnlySpan<byte> data)
        {
            write(offset, data);
            progress?.Report((done += data.Length, work));
        }
        Put(0, head);
        var chunk = new byte[1 << 20];
        for (var f = 0; f < 2; f++)
        {
            var start = (Reserved + f * fatSectors) * Sector;
            var end = start + fatSectors * Sector;
            for (var pos = start; pos < end; pos += chunk.Length)
            {
                var n = (int)Math.Min(chunk.Length, end - pos);
                chunk.AsSpan().Clear();
                if (pos == start)
                {
                    // Voci 0 e 1 riservate, voce 2 = fine catena della cartella principale.
                    WriteUInt32LittleEndian(chunk, 0x0FFFFFF8);
                    WriteUInt32LittleEndian(chunk.AsSpan(4), 0x0FFFFFFF);
                    WriteUInt32LittleEndian(chunk.AsSpan(8), 0x0FFFFFFF);
                }
                Put(pos, chunk.AsSpan(0, n));
            }
        }
        var root = new byte[cluster];
        if (label.Length > 0)
        {
            name.CopyTo(root, 0);
            root[11] = 0x08;
        }
        Put((Reserved + 2 * fatSectors) * Sector, root);
    }
}
