/*
 * Adapts disk and partition records into display strings for list bindings, one read-only record
 * per item, with every property computed from the wrapped value on each read.
 */
using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.App.ViewModels;

/// <summary>Vista adattata di un disco.</summary>
public sealed record DiskRow(DiskInfo Disk)
{
    public string Title => $"Disco {Disk.Number}: {Disk.FriendlyName}";
    /// <summary>
    /// One suffix per flag in fixed order, e.g. a protected offline GPT disk reads "size — bus —
    /// GPT — disco di sistema — OFFLINE".
    /// </summary>
    public string Details => $"{Fmt.Bytes(Disk.Size)} — {Disk.BusType} — {StyleName}"
        + (Disk.IsProtected ? " — disco di sistema" : "")
        + (Disk.IsOffline ? " — OFFLINE" : "")
        + (Disk.IsReadOnly ? " — SOLA LETTURA" : "");
    /// <summary>
    /// Any style other than MBR or GPT is shown as not initialized.
    /// </summary>
    public string StyleName => Disk.Style switch
    {
        PartitionStyle.Mbr => "MBR",
        PartitionStyle.Gpt => "GPT",
        _ => "Non inizializzato"
    };
    public string Icon => Disk.IsRemovableBus ? "\uE88E" /* USB */ : "\uEDA2" /* disco */;
}

/// <summary>Vista adattata di una partizione.</summary>
public sealed record PartitionRow(PartitionEntry Partition)
{
    public int Number => Partition.PartitionNumber;
    public string Letter => Partition.DriveLetter is { } dl ? $"{dl}:" : "";
    public string Label => Partition.Volume?.Label ?? "";
    /// <summary>
    /// A missing volume or an empty file-system name shows as a dash.
    /// </summary>
    public string FileSystem => Partition.Volume?.FileSystem is { Length: > 0 } f ? f : "—";
    public string Type => Partition.TypeDescription
        + (Partition.IsSystem ? " (sistema)" : "")
        + (Partition.IsBoot ? " (avvio)" : "")
        + (Partition.IsActive ? " (attiva)" : "");
    public string Size => Fmt.Bytes(Partition.Size);
    /// <summary>
    /// Partitions without a volume show an empty free-space cell, not zero.
    /// </summary>
    public string Free => Partition.Volume is null ? "" : Fmt.Bytes(Partition.Volume.Free);
    public string Offset => Fmt.Bytes(Partition.Offset);
}
