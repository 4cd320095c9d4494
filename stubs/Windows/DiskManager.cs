// Stand-in for the Windows storage management API (Get-Disk, New-Partition, Format-Volume, ...): it works
// on the machine folder (see Machine.cs) and writes the partition table into disk<N>.img; exFAT comes from mkfs.exfat.
using System.Diagnostics;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using Torvizo.Core.Recovery;
using PartitionTable = Torvizo.Core.Recovery.PartitionTable;

namespace Torvizo.Core.Disks;

public sealed partial class DiskManager
{
    private const long MiB = 1 << 20;

    internal static partial string VolumeRoot(char letter) => Machine.VolumeDir(letter);

    public List<DiskInfo> ListDisks() => Machine.Load().Disks.OrderBy(d => d.Number).Select(ToInfo).ToList();

    public DiskInfo GetDisk(int number) => ToInfo(Machine.Load().Disk(number));

    public void InitializeDisk(int number, PartitionStyle style) => SetStyle(number, style, PartitionStyle.Raw);
    public void ClearDisk(int number) => SetStyle(number, PartitionStyle.Raw, null);
    public void ConvertStyle(int number, PartitionStyle style) => SetStyle(number, style, null);

    public void SetDiskOnline(int number, bool online) => Change(number, false, (_, d) =>
    {
        if (!online && d.System) throw new InvalidOperationException("Il disco di sistema non può essere messo offline.");
        d.Offline = !online;
    });

    public DiskHealthReport GetHealth(int number)
    {
        var d = Machine.Load().Disk(number);
        var h = d.Health;
        var notes = new List<string>();
        if (h.WearPercent >= 90) notes.Add("Usura oltre il 90%.");
        if (h.ReadErrors > 0 || h.WriteErrors > 0) notes.Add("Ci sono errori non corretti.");
        return new DiskHealthReport
        {
            Health = h.PredictFailure == true ? HealthState.Unhealthy : notes.Count > 0 ? HealthState.Warning : HealthState.Healthy,
            MediaType = h.MediaType, OperationalStatus = d.Offline ? "Offline" : "Online", SmartPredictsFailure = h.PredictFailure,
            TemperatureC = h.TemperatureC, WearPercent = h.WearPercent, PowerOnHours = h.PowerOnHours,
            ReadErrorsUncorrected = h.ReadErrors, WriteErrorsUncorrected = h.WriteErrors, Notes = notes,
        };
    }

    /// <summary>size null: il più grande spazio libero.</summary>
    public int CreatePartition(int disk, long? size, char? letter, bool assignLetter, bool isActive) => Change(disk, true, (m, d) =>
    {
        if (d.Style == PartitionStyle.Raw) throw new InvalidOperationException("Il disco non è inizializzato: inizializzalo come GPT o MBR.");
        if (d.Style == PartitionStyle.Mbr && d.Partitions.Count >= 4) throw new InvalidOperationException("Un disco MBR non può avere più di 4 partizioni primarie.");
        var want = size is { } s ? (s + MiB - 1) / MiB * MiB : 0;
        var (pos, end) = Usable(d);
        (long Off, long Len) slot = default;
        foreach (var p in d.Partitions.OrderBy(p => p.Offset).Append(null))
        {
            var start = (pos + MiB - 1) / MiB * MiB;
            var len = (p?.Offset ?? end) - start;
            if (size is null ? len > slot.Len : len >= want && slot.Len == 0) slot = (start, size is null ? len : want);
            if (p is not null) pos = Math.Max(pos, p.Offset + p.Size);
        }
        if (slot.Len <= 0) throw new InvalidOperationException("Spazio non allocato insufficiente sul disco.");
        letter = letter is { } l ? char.ToUpperInvariant(l) : assignLetter ? FreeLetter(m) : null;
        if (letter is { } c && LetterUsed(m, c)) throw new InvalidOperationException($"La lettera {c}: è già in uso.");
        var np = new MachinePartition { Offset = slot.Off, Size = slot.Len, Letter = letter, VolumeGuidPath = $@"\\?\Volume{{{Guid.NewGuid()}}}\" };
        d.Partitions.Add(np);
        if (isActive && d.Style == PartitionStyle.Mbr) d.Partitions.ForEach(p => p.Active = p == np);
        Renumber(d);
        WriteTable(d);
        EmptyFolder(np);
        return np.Number;
    });

    /// <summary>
    /// quick is ignored here, whereas Format-Volume's full format also scans the whole volume.
    /// </summary>
    public void Format(int disk, int partition, string fs, string label, bool quick)
    {
        var name = fs.ToUpperInvariant() switch
        {
            "NTFS" => "NTFS", "FAT32" => "FAT32", "EXFAT" => "exFAT",
            _ => throw new InvalidOperationException($"File system non supportato: {fs}."),
        };
        Change(disk, true, (_, d) =>
        {
            var p = Part(d, partition);
            if (p.Boot || p.System) throw new InvalidOperationException("Il volume di sistema non si può formattare.");
            if (p.ReadOnly) throw new InvalidOperationException($"Il volume della partizione {partition} è di sola lettura.");
            if (name == "FAT32" && p.Size > 32L << 30) throw new InvalidOperationException("Windows non formatta in FAT32 volumi oltre 32 GB.");
            using var img = OpenImage(d, true);
            if (name == "NTFS")
                NtfsFileSystem.Format(new SubStream(img, p.Offset, p.Size), label, Geometry.FromCapacity(d.Size), p.Offset / 512, p.Size / 512).Dispose();
            else if (name == "exFAT") WriteExfat(img, p);
            else
            {
                img.Position = p.Offset;
                img.Write(new byte[Math.Min(p.Size, MiB)]);
            }
        });
        if (name == "FAT32") Fat32Formatter.FormatPartition(this, disk, partition, label, null, null);
        Refresh(disk, partition);
        Change(disk, false, (_, d) =>
        {
            var p = Part(d, partition);
            p.Label = label;
            if (d.Style == PartitionStyle.Mbr) WriteTable(d);
        });
    }

    public void DeletePartition(int disk, int partition) => Change(disk, true, (_, d) =>
    {
        var p = Part(d, partition);
        if (p.Boot || p.System) throw new InvalidOperationException("La partizione di sistema non si può eliminare.");
        d.Partitions.Remove(p);
        DeleteFolder(p);
        Renumber(d);
        WriteTable(d);
    });

    public (long Min, long Max) GetSupportedSize(int disk, int partition)
    {
        var d = Machine.Load().Disk(disk);
        var p = Part(d, partition);
        var next = d.Partitions.Where(o => o.Offset > p.Offset).Select(o => o.Offset).DefaultIfEmpty(Usable(d).End).Min();
        // The minimum is the volume folder's file bytes rounded up to a MiB, not a limit read from
        // the file system as in Get-PartitionSupportedSize.
        return (Math.Max(MiB, (Machine.FolderBytes(Machine.FolderOf(p)) + MiB - 1) / MiB * MiB), next - p.Offset);
    }

    public void ResizePartition(int disk, int partition, long size)
    {
        var (min, max) = GetSupportedSize(disk, partition);
        size = size / 512 * 512;
        if (size < min || size > max)
            throw new InvalidOperationException($"Dimensione non consentita: da {Common.Fmt.Bytes(min)} a {Common.Fmt.Bytes(max)}.");
        Change(disk, true, (_, d) =>
        {
            // Only the partition table changes here, whereas Resize-Partition also extends or
            // shrinks the file system inside.
            Part(d, partition).Size = size;
            WriteTable(d);
        });
    }

    /// <summary>letter null toglie la lettera (i file restano).</summary>
    public void SetDriveLetter(int disk, int partition, char? letter) => Change(disk, false, (m, d) =>
    {
        if (d.Offline) throw new InvalidOperationException($"Il disco {disk} è offline.");
        var p = Part(d, partition);
        letter = letter is { } l ? char.ToUpperInvariant(l) : null;
        if (letter == p.Letter) return;
        if (letter is { } c && LetterUsed(m, c)) throw new InvalidOperationException($"La lettera {c}: non è disponibile.");
        var from = Machine.FolderOf(p);
        p.Letter = letter;
        var to = Machine.FolderOf(p);
        if (Directory.Exists(to)) Directory.Delete(to, true);
        if (Directory.Exists(from)) Directory.Move(from, to);
    });

    public void SetLabel(int disk, int partition, string label) => Change(disk, true, (_, d) =>
    {
        var p = Part(d, partition);
        if (p.FileSystem.Length == 0) throw new InvalidOperationException("La partizione non è formattata.");
        // Only the recorded label changes, whereas Set-Volume also writes the new label into the
        // file system on disk.
        p.Label = label;
    });

    public void SetActive(int disk, int partition) => Change(disk, true, (_, d) =>
    {
        if (d.Style != PartitionStyle.Mbr) throw new InvalidOperationException("Solo una partizione di un disco MBR può essere attiva.");
        var p = Part(d, partition);
        d.Partitions.ForEach(o => o.Active = o == p);
        WriteTable(d);
    });

    internal static MachinePartition Part(MachineDisk d, int number) => d.Partitions.FirstOrDefault(p => p.Number == number)
        ?? throw new InvalidOperationException($"La partizione {number} del disco {d.Number} non esiste.");

    private static void CheckWritable(Machine m, MachineDisk d)
    {
        if (d.Offline) throw new InvalidOperationException($"Il disco {d.Number} è offline: mettilo online prima.");
        if (d.ReadOnly || d.WriteProtectSwitch || d.Removable && m.RemovableWriteDenied)
            throw new InvalidOperationException($"Il disco {d.Number} è protetto dalla scrittura.");
    }

    internal static FileStream OpenImage(MachineDisk d, bool write)
    {
        var path = Machine.DiskImagePath(d.Number);
        Directory.CreateDirectory(Machine.Dir);
        using (var f = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            if (f.Length < d.Size) f.SetLength(d.Size);
        return new FileStream(path, FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
    }

    /// <summary>Dopo una scrittura grezza; partition null: la tabella.</summary>
    internal static void Refresh(int disk, int? partition)
    {
        var m = Machine.Load();
        var d = m.Disk(disk);
        using (var dev = RawDevice.OpenPhysicalDisk(disk))
        {
            if (partition is { } n) Detect(dev, Part(d, n));
            else
            {
                d.Style = PartitionTable.StyleOf(PartitionTable.Bytes(dev, 0, 512));
                var old = d.Partitions;
                d.Partitions = PartitionTable.Read(dev).Select(pi => old.FirstOrDefault(o => o.Offset == pi.Offset && o.Size == pi.Length)
                    ?? new MachinePartition { Offset = pi.Offset, Size = pi.Length, Type = pi.Type, VolumeGuidPath = $@"\\?\Volume{{{Guid.NewGuid()}}}\" }).ToList();
                foreach (var o in old.Except(d.Partitions)) DeleteFolder(o);
                foreach (var p in d.Partitions)
                {
                    Detect(dev, p);
                    if (p.Letter is null && p.Type == "Basic" && p.FileSystem.Length > 0 && !old.Contains(p)) p.Letter = FreeLetter(m);
                }
                Renumber(d);
            }
        }
        m.Save();
    }

    private static void Detect(BlockDevice dev, MachinePartition p)
    {
        var boot = PartitionTable.Bytes(dev, p.Offset, 512);
        var type = PartitionTable.DetectFileSystem(boot);
        var fs = type switch { FileSystemType.Ntfs => "NTFS", FileSystemType.Fat32 => "FAT32", FileSystemType.ExFat => "exFAT", FileSystemType.Fat => "FAT", _ => "" };
        var (serial, label) = PartitionTable.VolumeId(boot, type);
        if (fs == p.FileSystem && serial == p.VolumeSerial) return;
        (p.FileSystem, p.VolumeSerial, p.Label) = (fs, serial, label);
        EmptyFolder(p);
    }

    private static T Change<T>(int number, bool write, Func<Machine, MachineDisk, T> change)
    {
        var m = Machine.Load();
        var d = m.Disk(number);
        if (write) CheckWritable(m, d);
        var result = change(m, d);
        m.Save();
        return result;
    }

    private static void Change(int number, bool write, Action<Machine, MachineDisk> change) =>
        Change(number, write, (m, d) => { change(m, d); return 0; });

    private static DiskInfo ToInfo(MachineDisk d) => new()
    {
        Number = d.Number, FriendlyName = d.Name, Serial = d.Serial, Size = d.Size, BusType = d.Bus, Style = d.Style,
        IsProtected = d.System, IsOffline = d.Offline, IsReadOnly = d.ReadOnly, IsRemovableBus = d.Removable,
        UnallocatedSize = d.Style == PartitionStyle.Raw ? d.Size : Math.Max(0, Usable(d).End - Usable(d).Start - d.Partitions.Sum(p => p.Size)),
        Partitions = d.Partitions.OrderBy(p => p.Number).Select(p => new PartitionEntry
        {
            PartitionNumber = p.Number, DriveLetter = d.Offline ? null : p.Letter, Offset = p.Offset, Size = p.Size,
            TypeDescription = PartitionTable.Types.FirstOrDefault(t => t.Name == p.Type).Text ?? p.Type,
            IsSystem = p.System, IsBoot = p.Boot, IsActive = p.Active, VolumeGuidPath = p.VolumeGuidPath,
            Volume = p.Type == "MSR" ? null : new PartitionVolume(p.Label, p.FileSystem, Math.Max(0, p.Size - Machine.FolderBytes(Machine.FolderOf(p))), p.VolumeSerial),
        }).ToList(),
    };

    private static (long Start, long End) Usable(MachineDisk d) =>
        (MiB, d.Style == PartitionStyle.Gpt ? (d.Size - 34 * 512) / MiB * MiB : Math.Min(d.Size, 0xFFFFFFFFL * 512) / MiB * MiB);

    /// <summary>from: lo stile richiesto prima (Raw per inizializzare).</summary>
    private static void SetStyle(int number, PartitionStyle style, PartitionStyle? from) => Change(number, true, (_, d) =>
    {
        if (from is { } f && d.Style != f) throw new InvalidOperationException($"Il disco {number} è già inizializzato.");
        if (d.System) throw new InvalidOperationException("Il disco di sistema non si può cancellare né convertire.");
        d.Partitions.ForEach(DeleteFolder);
        d.Partitions.Clear();
        d.Style = style;
        WriteTable(d);
    });

    private static bool LetterUsed(Machine m, char c) => m.Disks.Any(d => d.Partitions.Any(p => p.Letter == c));

    private static char? FreeLetter(Machine m)
    {
        for (var c = 'C'; c <= 'Z'; c++)
            if (!LetterUsed(m, c)) return c;
        return null;
    }

    private static void Renumber(MachineDisk d)
    {
        d.Partitions = d.Partitions.OrderBy(p => p.Offset).ToList();
        for (var i = 0; i < d.Partitions.Count; i++) d.Partitions[i].Number = i + 1;
    }

    private static void DeleteFolder(MachinePartition p)
    {
        var dir = Machine.FolderOf(p);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private static void EmptyFolder(MachinePartition p)
    {
        DeleteFolder(p);
        if (p.Letter is not null) Directory.CreateDirectory(Machine.FolderOf(p));
    }

    /// <summary>mkfs.exfat su un file sparso grande quanto la partizione; se ne copia l'inizio, fino alla cartella principale.</summary>
    private static void WriteExfat(FileStream img, MachinePartition p)
    {
        var tmp = Path.GetTempFileName();
        try
        {
            using (var f = File.OpenWrite(tmp)) f.SetLength(p.Size);
            using (var mk = Process.Start(new ProcessStartInfo("mkfs.exfat", [tmp]) { RedirectStandardOutput = true })!)
            {
                mk.WaitForExit();
                if (mk.ExitCode != 0) throw new InvalidOperationException("Formattazione exFAT non riuscita (mkfs.exfat).");
            }
            using var fs = File.OpenRead(tmp);
            var b = new byte[512];
            fs.ReadExactly(b);
            img.Position = p.Offset;
            new SubStream(fs, 0, (BitConverter.ToUInt32(b, 88) + (BitConverter.ToUInt32(b, 96) - 1L << b[109])) << b[108]).CopyTo(img);
        }
        finally { File.Delete(tmp); }
    }

    /// <summary>Prima azzera l'inizio del disco e, se GPT o senza partizioni, la fine (GPT di riserva).</summary>
    private static void WriteTable(MachineDisk d)
    {
        using var img = OpenImage(d, true);
        var geometry = Geometry.FromCapacity(d.Size);
        foreach (var at in d.Style == PartitionStyle.Mbr && d.Partitions.Count > 0 ? [0] : new[] { 0, d.Size - 33 * 512 })
        {
            img.Position = at;
            img.Write(new byte[34 * 512], 0, (int)Math.Min(34 * 512, d.Size - at));
        }
        if (d.Style == PartitionStyle.Gpt)
        {
            var gpt = GuidPartitionTable.Initialize(img, geometry);
            foreach (var p in d.Partitions)
            {
                var t = PartitionTable.Types.FirstOrDefault(t => t.Name == p.Type);
                gpt.Create(p.Offset / 512, (p.Offset + p.Size) / 512 - 1, t.Name is null ? Guid.Parse(p.Type) : t.Gpt, 0, t.Text ?? "");
            }
        }
        else if (d.Style == PartitionStyle.Mbr)
        {
            var mbr = BiosPartitionTable.Initialize(img, geometry);
            foreach (var p in d.Partitions)
                mbr.CreatePrimaryBySector(p.Offset / 512, (p.Offset + p.Size) / 512 - 1, p.Type != "Basic"
                    ? PartitionTable.Types.First(t => t.Name == p.Type).Mbr : (byte)(p.FileSystem.StartsWith("FAT") ? 0x0C : 0x07), p.Active);
        }
    }
}
