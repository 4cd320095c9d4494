using System.Diagnostics;

namespace Torvizo.Core.Recovery;

public sealed record ImagingProgress(long Done, long Total, double BytesPerSecond, int BadSectors);

public sealed class ImagingResult
{
    public bool Cancelled { get; set; }
    public List<long> BadSectorOffsets { get; } = [];
    public List<long> SlowBlocks { get; } = [];
    public TimeSpan Elapsed { get; set; }
    public long BytesRead { get; set; }
}

/// <summary>I settori illeggibili diventano zeri.</summary>
public static class DiskImager
{
    private const int Block = 1 << 20;

    /// <summary>destination null: sola lettura (test di superficie).</summary>
    public static ImagingResult Copy(BlockDevice source, Stream? destination, IProgress<ImagingProgress>? progress, CancellationToken ct,
        int retries = 2, int slowThresholdMs = 1500)
    {
        var result = new ImagingResult();
        var clock = Stopwatch.StartNew();
        var buffer = new byte[Block];
        var ss = source.SectorSize;
        long reported = 0;
        for (long pos = 0; pos < source.Length; pos += Block)
        {
            if (ct.IsCancellationRequested)
            {
                result.Cancelled = true;
                break;
            }
            var data = buffer.AsSpan(0, (int)Math.Min(Block, source.Length - pos));
            var started = clock.ElapsedMilliseconds;
            if (!TryRead(source, pos, data, retries))
                for (var s = 0; s < data.Length; s += ss)
                {
                    var sector = data.Slice(s, Math.Min(ss, data.Length - s));
                    if (TryRead(source, pos + s, sector, 0)) continue;
                    sector.Clear();
                    result.BadSectorOffsets.Add(pos + s);
                }
            if (clock.ElapsedMilliseconds - started > slowThresholdMs) result.SlowBlocks.Add(pos);
            destination?.Write(data);
            result.BytesRead += data.Length;
            if (clock.ElapsedMilliseconds - reported >= 200 || result.BytesRead == source.Length)
            {
                reported = clock.ElapsedMilliseconds;
                progress?.Report(new(result.BytesRead, source.Length, result.BytesRead / Math.Max(0.001, clock.Elapsed.TotalSeconds), result.BadSectorOffsets.Count));
            }
        }
        result.Elapsed = clock.Elapsed;
        return result;
    }

    public static ImagingResult CreateImage(BlockDevice source, string path, IProgress<ImagingProgress>? progress, CancellationToken ct)
    {
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        return Copy(source, file, progress, ct);
    }

    private static bool TryRead(BlockDevice device, long offset, Span<byte> buffer, int retries)
    {
        for (var attempt = 0; attempt <= retries; attempt++)
            try
            {
                device.Read(offset, buffer);
                return true;
            }
            catch (IOException) { }
        return false;
    }
}
