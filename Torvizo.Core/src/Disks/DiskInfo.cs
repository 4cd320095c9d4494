namespace Torvizo.Core.Disks;

public enum PartitionStyle { Raw, Mbr, Gpt }

public sealed class DiskInfo
{
    public int Number { get; init; }
    public string FriendlyName { get; init; } = "";
    public string Serial { get; init; } = "";
    public long Size { get; init; }
    public string BusType { get; init; } = "";
    public PartitionStyle Style { get; init; }
    /// <summary>Il disco da cui gira Windows.</summary>
    public bool IsProtected { get; init; }
    public bool IsOffline { get; init; }
    public bool IsReadOnly { get; init; }
    public bool IsRemovableBus { get; init; }
    public long UnallocatedSize { get; init; }
    public List<PartitionEntry> Partitions { get; init; } = [];
}

public sealed class PartitionEntry
{
    public int PartitionNumber { get; init; }
    public char? DriveLetter { get; init; }
    public PartitionVolume? Volume { get; init; }
    public string TypeDescription { get; init; } = "";
    /// <summary>EFI o riservata.</summary>
    public bool IsSystem { get; init; }
    /// <summary>Contiene Windows.</summary>
    public bool IsBoot { get; init; }
    public bool IsActive { get; init; }
    public long Offset { get; init; }
    public long Size { get; init; }
    /// <summary>\\?\Volume{guid}\</summary>
    public string VolumeGuidPath { get; init; } = "";
}

/// <summary>FileSystem vuoto: non formattato.</summary>
public sealed record PartitionVolume(string Label, string FileSystem, long Free, string Serial);

public sealed class DeviceWriteProtectedException(string message) : Exception(message);
