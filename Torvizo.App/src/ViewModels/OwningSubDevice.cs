using Torvizo.Core.Recovery;

namespace Torvizo.App.ViewModels;

/// <summary>
/// A <see cref="SubDevice"/> that also disposes its parent when itself disposed — giving the caller
/// a single window onto a partition while keeping the drive handle
/// alive until that window is closed.
/// </summary>
public sealed class OwningSubDevice : BlockDevice
{
    private readonly BlockDevice _parent;
    private readonly SubDevice _inner;

    public OwningSubDevice(BlockDevice parent, long start, long length, string description)
    {
        _parent = parent;
        // Reads go through this window, so offsets are relative to start and bounded by length.
        _inner = new SubDevice(_parent, start, length, description);
    }

    public override long Length => _inner.Length;
    public override int SectorSize => _inner.SectorSize;
    public override string Description => _inner.Description;

    protected override int ReadAligned(long offset, Span<byte> buffer) => _inner.Read(offset, buffer);

    /// <summary>
    /// Releases the whole drive. Any other view built on the same parent loses its handle too, so
    /// dispose only when this window is the last user.
    /// </summary>
    public override void Dispose()
    {
        _parent.Dispose();
    }
}
