namespace Torvizo.Core.Disks;

/// <summary>Un volume con lettera di unità: Root è la sua cartella principale.</summary>
public sealed record VolumeDescriptor(string Root, string Label, string Serial, string FileSystem, long Size, long Free, DriveType DriveType, bool IsSystem);
