// Stand-in for raw disk access (\\.\PhysicalDriveN): the disk's bytes are the machine folder's
// disk<N>.img; after a write machine.json is updated from the image, as Windows rescans a disk.
using Torvizo.Core.Disks;

namespace Torvizo.Core.Recovery
{
    public static class RawDevice
    {
        public static BlockDevice OpenPhysicalDisk(int number)
        {
            var d = Machine.Load().Disk(number);
            return new ImageFileDevice(DiskManager.OpenImage(d, false), d.Size, $"Disco {number}: {d.Name}");
        }

        private sealed class ImageFileDevice(FileStream file, long length, string description) : BlockDevice
        {
            public override long Length => length;
            public override string Description => description;

            protected override int ReadAligned(long offset, Span<byte> buffer)
            {
                file.Position = offset;
                var n = file.ReadAtLeast(buffer, buffer.Length, false);
                buffer[n..].Clear();
                return buffer.Length;
            }

            public override void Dispose() => file.Dispose();
        }
    }
}

namespace Torvizo.Core.Disks
{
    public sealed class DiskTargetWriter : IDisposable
    {
        private readonly FileStream _image;
        private readonly long _start;
        private readonly int _disk;
        private readonly int? _partition;

        private DiskTargetWriter(FileStream image, long start, long length, int disk, int? partition) =>
            (_image, _start, Length, _disk, _partition) = (image, start, length, disk, partition);

        public long Length { get; }

        public static DiskTargetWriter OpenDisk(DiskManager disks, int diskNumber) => Open(diskNumber, null);

        public static DiskTargetWriter OpenPartition(DiskManager disks, int disk, int partition) => Open(disk, partition);

        private static DiskTargetWriter Open(int disk, int? partition)
        {
            var m = Machine.Load();
            var d = m.Disk(disk);
            var p = partition is { } n ? DiskManager.Part(d, n) : null;
            if (d.ReadOnly || d.WriteProtectSwitch || d.Removable && m.RemovableWriteDenied || p?.ReadOnly == true)
                throw new DeviceWriteProtectedException($"Il disco {disk} ({d.Name}) è protetto dalla scrittura.");
            if (p is null ? d.System : p.Boot || p.System)
                throw new InvalidOperationException("Windows non consente di scrivere sul disco o sul volume da cui è avviato.");
            return new(DiskManager.OpenImage(d, true), p?.Offset ?? 0, p?.Size ?? d.Size, disk, partition);
        }

        public void Write(long offset, ReadOnlySpan<byte> data)
        {
            _image.Position = _start + offset;
            _image.Write(data);
        }

        public void Dispose()
        {
            _image.Dispose();
            DiskManager.Refresh(_disk, _partition);
        }
    }
}
