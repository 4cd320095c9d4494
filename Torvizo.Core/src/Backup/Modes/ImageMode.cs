using System.Security.Cryptography;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Imaging;
using Torvizo.Core.Recovery;

namespace Torvizo.Core.Backup;

/// <summary>Immagine di un disco o di una partizione: un set Immagini/&lt;stamp&gt;.tvimg coi blocchi cambiati dalla base (ChainMode) e un punto senza file.</summary>
public static class ImageMode
{
    /// <summary>
    /// Example: a 10.5 MiB source gives 11 blocks, the last one 0.5 MiB.
    /// </summary>
    private const int BlockSize = 1 << 20;

    public static string Run(RunContext ctx)
    {
        var (job, a, folder) = (ctx.Job, ctx.Job.Archive, ctx.JobFolder);
        var info = BackupLayout.ReadInfo(folder) ?? new();
        var points = ChainMode.LoadPoints(ctx);
        var key = ChainMode.JobKey(ctx, info, out var newKey);
        var (raw, src, _) = OpenSource(job.DiskSource);
        using var rawDisk = raw;
        var kind = job.DiskSource.WholeDisk ? "disk" : "volume";
        var basePoint = ChainMode.BasePoint(points, a.ImageType, a, newKey, p => ImageStore.HasChain(folder, p.Stamp));
        using var prev = basePoint is null ? null : new ImageDevice(new BackupLocation(folder), basePoint.Stamp, ctx.Password);
        // Blocks are compared by index with the base, so a different length or kind (disk or
        // volume) forces a full image.
        var type = prev is null || prev.Length != src.Length || prev.Header.Kind != kind ? ChainSetType.Full : a.ImageType;
        var baseStamp = type == ChainSetType.Full ? null : basePoint!.Stamp;

        var header = new ImageHeader { Kind = kind, Length = src.Length, BlockSize = BlockSize, SetType = type, BaseStamp = baseStamp };
        var path = ImageStore.PathOf(folder, ctx.Stamp);
        long bytes = 0, saved = 0;
        try
        {
            using var w = new ImageWriter(path, header, key, a.Compress);
            var buf = new byte[BlockSize];
            for (long i = 0; i < header.Blocks; i++)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                // The block is trimmed to the bytes actually read, so a short last block is hashed
                // at its real size.
                var block = buf.AsSpan(0, src.Read(i * BlockSize, buf));
                var hash = SHA256.HashData(block);
                // A non-full image stores only blocks whose hash differs from the base.
                if (type == ChainSetType.Full || !prev!.HashOf(i).AsSpan().SequenceEqual(hash)) { bytes += w.Add(i, block, hash); saved++; }
                ctx.Progress.Report(new BackupProgress("Immagine", 0, 0, i * BlockSize + block.Length, src.Length));
            }
        }
        catch
        {
            // Any failure, including cancellation, removes the partial image before a point refers
            // to it.
            File.Delete(path);
            throw;
        }
        // An image point lists no files. Encrypted reflects whether a key was used.
        points.Add(new() { Stamp = ctx.Stamp, Mode = BackupMode.DiskImage, CreatedUtc = DateTime.UtcNow, SetType = type, BaseStamp = baseStamp, Encrypted = key is not null });
        BackupLayout.WriteManifest(folder, points[^1]);
        var removed = ChainMode.Prune(folder, info, points, job.Retention.KeepCount, s => File.Delete(ImageStore.PathOf(folder, s)));
        var msg = $"Immagine {ChainMode.TypeName(type)}: {saved} blocchi salvati su {header.Blocks} ({Fmt.Bytes(bytes)})";
        return removed > 0 ? $"{msg}; {removed} punti vecchi rimossi" : msg;
    }

    /// <summary>Raw va chiuso.</summary>
    internal static (BlockDevice Raw, BlockDevice Device, int Disk) OpenSource(DiskTarget t)
    {
        var (d, p) = DiskTargets.Resolve(new DiskManager(), t);
        var raw = RawDevice.OpenPhysicalDisk(d.Number);
        // For a partition, Device wraps Raw, so only Raw needs disposing.
        return (raw, p is null ? raw : new SubDevice(raw, p.Offset, p.Size, $"partizione {p.PartitionNumber}"), d.Number);
    }
}

/// <summary>Clonazione: DiskSource copiato su CloneTarget, che viene sovrascritto.</summary>
public static class CloneMode
{
    public static string Run(RunContext ctx)
    {
        var job = ctx.Job;
        var dm = new DiskManager();
        var (disk, part) = DiskTargets.Resolve(dm, job.CloneTarget);
        var (raw, src, srcDisk) = ImageMode.OpenSource(job.DiskSource);
        using var rawDisk = raw;
        // Copying onto the source's own disk is refused before anything is opened for writing.
        if (disk.Number == srcDisk) throw new InvalidOperationException("La destinazione della clonazione è sullo stesso disco della sorgente.");
        using var w = part is null ? DiskTargetWriter.OpenDisk(dm, disk.Number) : DiskTargetWriter.OpenPartition(dm, disk.Number, part.PartitionNumber);
        ImageRestorer.Copy(src, w, (d, t) => ctx.Progress.Report(new BackupProgress("Clonazione", 0, 0, d, t)), ctx.Ct);
        return $"Clonati {Fmt.Bytes(src.Length)} su {job.CloneTarget}";
    }
}
