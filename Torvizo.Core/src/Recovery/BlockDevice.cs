namespace Torvizo.Core.Recovery;

public abstract class BlockDevice : IDisposable
{
    public abstract long Length { get; }
    public virtual int SectorSize => 512;
    public virtual string Description => GetType().Name;

    /// <summary>Offset e lunghezza allineati al settore.</summary>
    protected abstract int ReadAligned(long offset, Span<byte> buffer);

    /// <summary>Da qualunque offset; meno byte alla fine del dispositivo.</summary>
    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        var count = (int)Math.Min(buffer.Length, Math.Max(0, Length - offset));
        if (count == 0) return 0;
        var ss = SectorSize;
        var start = offset / ss * ss;
        var end = Math.Min(Length, (offset + count + ss - 1) / ss * ss);
        if (start == offset && end == offset + count) return ReadAligned(offset, buffer[..count]);
        var tmp = new byte[end - start];
        var got = ReadAligned(start, tmp);
        var usable = (int)Math.Clamp(got - (offset - start), 0, count);
        tmp.AsSpan((int)(offset - start), usable).CopyTo(buffer);
        return usable;
    }

    public virtual void Dispose() { }
}

/// <summary>Non chiude il genitore.</summary>
public sealed class SubDevice : BlockDevice
{
    private readonly BlockDevice _parent;
    private readonly long _start, _length;
    private readonly string _description;

    public SubDevice(BlockDevice parent, long start, long length, string description)
    {
        _parent = parent;
        _start = start;
        _length = Math.Max(0, Math.Min(length, parent.Length - start));
        _description = description;
    }

    public override long Length => _length;
    public override int SectorSize => _parent.SectorSize;
    public override string Description => _description;

    protected override int ReadAligned(long offset, Span<byte> buffer) => _parent.Read(_start + offset, buffer);
}
