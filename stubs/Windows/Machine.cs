// Stand-in for the Windows host's storage: the folder TORVIZO_MACHINE (default <data folder>/machine).
// machine.json describes the disks, disk<N>.img holds each disk's bytes, volumes/<letter>/ each volume's files.
using System.Security.Cryptography;
using System.Text;
using Torvizo.Core.Common;

namespace Torvizo.Core.Disks;

public sealed partial class Machine
{
    public static string Dir => Environment.GetEnvironmentVariable("TORVIZO_MACHINE") is { Length: > 0 } d
        ? d : Path.Combine(AppPaths.DefaultRoot, "machine");
    public static string FilePath => Path.Combine(Dir, "machine.json");
    public static string DiskImagePath(int number) => Path.Combine(Dir, $"disk{number}.img");
    public static string VolumeDir(char letter) => Path.Combine(Dir, "volumes", char.ToUpperInvariant(letter).ToString());

    /// <summary>volumes/&lt;lettera&gt;, o volumes/&lt;guid&gt; senza lettera.</summary>
    public static string FolderOf(MachinePartition p) => p.Letter is { } l ? VolumeDir(l)
        : Path.Combine(Dir, "volumes", p.VolumeGuidPath.Split('{', '}') is [_, var g, ..] ? g : "senza-lettera");

    /// <summary>Chi non ha un percorso di volume ne riceve uno stabile.</summary>
    public static Machine Load()
    {
        var m = JsonFile.Read(FilePath, () => new Machine());
        foreach (var d in m.Disks)
            foreach (var p in d.Partitions.Where(p => p.VolumeGuidPath.Length == 0))
                p.VolumeGuidPath = $@"\\?\Volume{{{new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"{d.Serial}/{d.Name}/{p.Offset}")))}}}\";
        return m;
    }
    public void Save() => JsonFile.Write(FilePath, this);

    public List<MachineDisk> Disks { get; set; } = [];
    public bool RemovableWriteDenied { get; set; }

    public MachineDisk Disk(int number) => Disks.FirstOrDefault(d => d.Number == number)
        ?? throw new InvalidOperationException($"Il disco {number} non esiste.");

    /// <summary>
    /// Counts file lengths only, whereas a real volume's used space also includes file system
    /// metadata and cluster slack.
    /// </summary>
    public static long FolderBytes(string dir) => Directory.Exists(dir)
        ? new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
}

public sealed class MachineDisk
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public string Bus { get; set; } = "SATA";
    public string Serial { get; set; } = "";
    public long Size { get; set; }
    public PartitionStyle Style { get; set; }
    public bool Offline { get; set; }
    public bool ReadOnly { get; set; }
    public bool Removable { get; set; }
    public bool System { get; set; }
    /// <summary>Levetta o controller bloccato.</summary>
    public bool WriteProtectSwitch { get; set; }
    public MachineHealth Health { get; set; } = new();
    public List<MachinePartition> Partitions { get; set; } = [];
}

public sealed class MachineHealth
{
    public string MediaType { get; set; } = "SSD";
    public bool? PredictFailure { get; set; }
    public int? TemperatureC { get; set; }
    public int? WearPercent { get; set; }
    public long? PowerOnHours { get; set; }
    public long? ReadErrors { get; set; }
    public long? WriteErrors { get; set; }
}

public sealed partial class MachinePartition
{
    public int Number { get; set; }
    public long Offset { get; set; }
    public long Size { get; set; }
    /// <summary>Basic, EFI, MSR o Recovery.</summary>
    public string Type { get; set; } = "Basic";
    public char? Letter { get; set; }
    public string Label { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public string VolumeSerial { get; set; } = "";
    public string VolumeGuidPath { get; set; } = "";
    public bool System { get; set; }
    public bool Boot { get; set; }
    public bool Active { get; set; }
    public bool ReadOnly { get; set; }
    /// <summary>Vuoto, Locked o Unlocked.</summary>
    public string BitLocker { get; set; } = "";
}
