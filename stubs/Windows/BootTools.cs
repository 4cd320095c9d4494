// Stand-in for bcdboot, sfc /offbootdir and bcdedit, on the machine folder's volumes. A Windows installation
// is a volume with Windows/System32; boot files come from Windows/Boot/EFI or /PCAT; Windows/WinSxS holds an
// intact copy of each system file at its path below Windows/. The BCD store is RescueHost's JSON file.
using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.Core.Rescue;

public static class BootRepair
{
    public static List<WindowsInstallation> FindWindows() => [.. Installations().Select(v => new WindowsInstallation(v.Drive,
        $"Windows su {v.Drive} ({(v.Part.Label.Length > 0 ? v.Part.Label + ", " : "")}{Fmt.Bytes(v.Part.Size)}, disco {v.Disk.Number})"))];

    /// <summary>uefi null: il firmware di questo PC.</summary>
    public static Task<string> RebuildBootFiles(string drive, bool? uefi, Action<string> output, CancellationToken ct) => Task.Run(() =>
    {
        var v = Installation(drive);
        var efi = uefi ?? RescueHost.Firmware == "UEFI";
        var sys = v.Disk.Partitions.FirstOrDefault(p => efi ? p.Type == "EFI" : p.Active) ?? throw new InvalidOperationException(efi
            ? $"Il disco {v.Disk.Number} non ha una partizione di sistema EFI."
            : $"Il disco {v.Disk.Number} non ha una partizione attiva da cui il BIOS possa avviare.");
        var kind = efi ? "EFI" : "PCAT";
        var src = Path.Combine(v.Root, "Windows", "Boot", kind);
        var mgrName = efi ? "bootmgfw.efi" : "bootmgr";
        if (!File.Exists(Path.Combine(src, mgrName)))
            throw new InvalidOperationException($"Mancano i file di avvio in {drive}\\Windows\\Boot\\{kind}: ripara prima i file di sistema.");
        var root = Machine.FolderOf(sys);
        var bcdPath = RescueHost.BcdPath(sys, efi);
        var bootDir = Path.GetDirectoryName(bcdPath)!;
        output($"Copia dei file di avvio da {drive}\\Windows\\Boot\\{kind} nella partizione {sys.Number} del disco {v.Disk.Number}…");
        RescueMediaService.CopyTree(src, bootDir, null, ct);
        var fallback = Path.Combine(root, efi ? "EFI/Boot/bootx64.efi" : "bootmgr");
        Directory.CreateDirectory(Path.GetDirectoryName(fallback)!);
        File.Copy(Path.Combine(src, mgrName), fallback, true);
        var bcd = RescueHost.ReadBcd(bcdPath);
        var device = "partition=" + v.Part.VolumeGuidPath;
        bcd.Entries.RemoveAll(e => e.Device == device);
        var id = "{" + Guid.NewGuid() + "}";
        // The entry holds only device and loader path, whereas bcdboot also sets values such as
        // osdevice and systemroot.
        bcd.Entries.Add(new BcdEntry(id, "Windows", device, @"\Windows\system32\winload." + (efi ? "efi" : "exe")));
        bcd.Default = id;
        JsonFile.Write(bcdPath, bcd);
        output($"Configurazione di avvio (BCD) scritta: voce predefinita Windows su {drive}.");
        return $"File di avvio ricreati ({(efi ? "UEFI" : "BIOS")}). Riavvia il PC senza il supporto di emergenza.";
    }, ct);

    public static Task<string> RepairSystemFiles(string drive, Action<string> output, CancellationToken ct) => Task.Run(() =>
    {
        var win = Path.Combine(Installation(drive).Root, "Windows");
        var store = Path.Combine(win, "WinSxS");
        if (!Directory.Exists(store))
            throw new InvalidOperationException($"Archivio dei componenti {drive}\\Windows\\WinSxS non trovato: i file non si possono riparare.");
        int count = 0, repaired = 0;
        output($"Controllo dei file di sistema di {drive}\\Windows…");
        // Every file in WinSxS is checked against the same relative path below Windows, whereas
        // sfc checks only protected system files.
        foreach (var f in Directory.EnumerateFiles(store, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(store, f);
            var target = Path.Combine(win, rel);
            count++;
            if (File.Exists(target) && Backup.FileOps.Hash(target) == Backup.FileOps.Hash(f)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target, true);
            repaired++;
            output($"Riparato: {drive}\\Windows\\{rel.Replace('/', '\\')}");
        }
        return repaired == 0
            ? $"Controllati {count} file di sistema: nessuna violazione di integrità."
            : $"Controllati {count} file di sistema: {repaired} danneggiati o mancanti sono stati sostituiti.";
    }, ct);

    private static IEnumerable<(string Drive, string Root, MachineDisk Disk, MachinePartition Part)> Installations() =>
        RescueHost.Volumes().Where(v => Directory.Exists(Path.Combine(v.Root, "Windows", "System32")));

    private static (string Drive, string Root, MachineDisk Disk, MachinePartition Part) Installation(string drive) =>
        Installations().FirstOrDefault(v => v.Drive.Equals(drive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) is { Root: not null } v
            ? v : throw new InvalidOperationException($"Nessuna installazione di Windows in {drive}.");
}

/// <summary>I file del supporto in &lt;disco di sistema&gt;\TorvizoRescue.</summary>
public sealed class BootMenuEntry(AppPaths paths)
{
    private const string Folder = "TorvizoRescue";
    private string IdFile => Path.Combine(paths.Root, "bootmenu-id.txt");
    private string? InstalledId => File.Exists(IdFile) ? File.ReadAllText(IdFile) : null;
    private static string Dir => Path.Combine(RescueHost.Root(SystemDrive), Folder);

    /// <summary>"C:"</summary>
    public static string SystemDrive =>
        Machine.Load().Disks.FirstOrDefault(d => d.System)?.Partitions.FirstOrDefault(p => p.Boot)?.Letter is { } l ? $"{l}:" : "C:";

    public static string? CannotInstallReason() =>
        RescueEnvironment.IsWinPE ? "Non disponibile nell'ambiente di ripristino."
        : BcdPath() is null ? "Configurazione di avvio (BCD) non trovata nella partizione di sistema."
        : null;

    public bool IsInstalled => InstalledId is { } id && BcdPath() is { } b && RescueHost.ReadBcd(b).Entries.Any(e => e.Id == id);

    public void Install(RescueMediaService media, RescueOptions o, RescueBuild build, string jobsFile,
        Action<string> status, Action<double> progress, CancellationToken ct)
    {
        if (CannotInstallReason() is { } why) throw new InvalidOperationException(why);
        Remove();
        media.WriteMedia(Dir, o, build, jobsFile, status, progress, ct);
        status("Aggiunta della voce al menu di avvio…");
        var id = "{" + Guid.NewGuid() + "}";
        var loader = @"\Windows\system32\boot\winload." + (RescueHost.Firmware == "UEFI" ? "efi" : "exe");
        ChangeBcd(s => s.Entries.Add(new BcdEntry(id, "Torvizo Rescue", $@"ramdisk=[{SystemDrive}]\{Folder}\sources\boot.wim", loader)));
        File.WriteAllText(IdFile, id);
    }

    public void Remove()
    {
        if (InstalledId is { } id)
            ChangeBcd(s => { s.Entries.RemoveAll(e => e.Id == id); if (s.BootSequence == id) s.BootSequence = null; });
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        File.Delete(IdFile);
    }

    /// <summary>Solo il prossimo avvio.</summary>
    public void RebootIntoRescue(bool restartNow)
    {
        if (!IsInstalled) throw new InvalidOperationException("La voce \"Torvizo Rescue\" non è nel menu di avvio.");
        var id = InstalledId;
        ChangeBcd(s => s.BootSequence = id);
        if (!restartNow) return;
        var m = Machine.Load();
        m.RebootRequested = true;
        m.Save();
    }

    private static string? BcdPath()
    {
        var m = Machine.Load();
        return RescueHost.SystemPartition(m) is { } p && RescueHost.BcdPath(p, m.Firmware == "UEFI") is var path && File.Exists(path) ? path : null;
    }

    private static void ChangeBcd(Action<BcdStore> change)
    {
        if (BcdPath() is not { } path) return;
        var s = RescueHost.ReadBcd(path);
        change(s);
        JsonFile.Write(path, s);
    }
}
