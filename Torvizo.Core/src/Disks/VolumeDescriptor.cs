namespace Torvizo.Core.Disks;

public sealed record VolumeDescriptor(string Root, string Label, string Serial, string FileSystem, long Size, long Free, DriveType DriveType, bool IsSystem);
