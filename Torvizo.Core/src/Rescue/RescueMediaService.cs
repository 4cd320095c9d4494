using System.Text.Json;
using DiscUtils.Iso9660;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.Core.Rescue;

/// <summary>Il supporto: Windows PE alla radice, Torvizo/app, drivers, data/jobs.json, Logs e manifest.json.</summary>
public sealed class RescueMediaService(DiskManager disks, AppPaths paths)
{
    /// <summary>Una chiavetta venduta come 8 GB ne contiene circa 7,5 miliardi di byte.</summary>
    private const long MinDiskBytes = 7_000_000_000;

    /// <summary>
    /// A batch launcher (%% escapes the loop variables). It tries the same two layouts as
    /// FindConnectedMedia and starts the first app found with --rescue. exit /b stops after the
    /// first match.
    /// </summary>
    private const string Launcher = "@echo off\r\nfor %%d in (C D E F G H I J K L M N O P Q R S T U V W Y Z) do " +
        "for %%t in (Torvizo TorvizoRescue\\Torvizo) do if exist %%d:\\%%t\\manifest.json (start \"\" %%d:\\%%t\\app\\Torvizo.exe --rescue & exit /b)\r\n";

    /// <summary>
    /// A three-part version, or "0.0.0" when the assembly has none.
    /// </summary>
    public static string AppVersion => typeof(RescueMediaService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static IEnumerable<RescueMediaInfo> FindConnectedMedia()
    {
        // Either at the volume root, or under TorvizoRescue for a boot-entry folder.
        foreach (var v in RescueHost.Volumes())
        foreach (var dir in new[] { Path.Combine(v.Root, "Torvizo"), Path.Combine(v.Root, "TorvizoRescue", "Torvizo") })
        {
            if (RescueEnvironment.ReadManifest(dir) is not { } m) continue;
            yield return new RescueMediaInfo(v.Drive, m.AppVersion, NeedsRebuild(m.AppVersion), dir, m.CreatedUtc);
        }
    }

    private static bool NeedsRebuild(string version) =>
        !Version.TryParse(version, out var v) || v.Major != Version.Parse(AppVersion).Major;

    /// <summary>
    /// Protected, offline and fixed disks, and those under MinDiskBytes, are never offered.
    /// </summary>
    public List<DiskInfo> CandidateDisks() =>
        [.. disks.ListDisks().Where(d => d.IsRemovableBus && !d.IsProtected && !d.IsOffline && d.Size >= MinDiskBytes)];

    public Task<RescueBuild> PrepareAsync(RescueOptions o, Action<string> status, Action<double> progress, CancellationToken ct) => Task.Run(() =>
    {
        progress(-1);
        var dir = Path.Combine(paths.Root, "rescue-build");
        // The previous build is removed entirely so stale files do not reach the media.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        status(o.Source == WinPeSourceKind.Local ? "Copia dell'ambiente di ripristino di Windows…" : "Download di Windows PE da Microsoft…");
        CopyTree(RescueHost.WinPeSource(o.Source), dir, null, ct);
        status("Copia di Torvizo…");
        // The app goes under Torvizo\app, the path the launcher starts.
        CopyTree(AppContext.BaseDirectory, Path.Combine(dir, "Torvizo", "app"), null, ct);
        if (o.IncludeDrivers)
        {
            status("Esportazione dei driver di questo PC…");
            RescueHost.ExportDrivers(Path.Combine(dir, "Torvizo", "drivers"), ct);
        }
        File.WriteAllText(Path.Combine(dir, "torvizo-launch.cmd"), Launcher);
        return new RescueBuild(dir, o.Source, o.IncludeDrivers);
    }, ct);

    public void WriteUsb(int disk, RescueOptions o, RescueBuild build, string jobsFile, Action<string> status, Action<double> progress, CancellationToken ct)
    {
        // The disk number is checked again right before wiping, so a stale selection cannot erase
        // a disk that is no longer a candidate.
        if (!CandidateDisks().Any(d => d.Number == disk))
            throw new InvalidOperationException($"Il disco {disk} non è una chiavetta USB di almeno 8 GB.");
        progress(-1);
        status($"Cancellazione del disco {disk}…");
        disks.ClearDisk(disk);
        disks.InitializeDisk(disk, PartitionStyle.Mbr);
        var part = disks.CreatePartition(disk, null, null, true, true);
        // FAT32 anche oltre i 32 GB che Windows rifiuta: il firmware UEFI avvia solo da FAT
        status("Formattazione FAT32…");
        Fat32Formatter.FormatPartition(disks, disk, part, "TORVIZO", null, null);
        // The letter is read after formatting. None available is an error, not a silent skip.
        var letter = disks.GetDisk(disk).Partitions.First(p => p.PartitionNumber == part).DriveLetter
            ?? throw new InvalidOperationException("Nessuna lettera di unità libera per la chiavetta.");
        WriteMedia(RescueHost.Root($"{letter}:"), o, build, jobsFile, status, progress, ct);
    }

    /// <summary>Avviabile se Windows PE porta boot/etfsboot.com.</summary>
    public Task WriteIsoAsync(string path, RescueOptions o, RescueBuild build, string jobsFile, Action<string> status, Action<double> progress, CancellationToken ct) => Task.Run(() =>
    {
        status("Creazione dell'immagine ISO…");
        var iso = new CDBuilder { UseJoliet = true, VolumeIdentifier = "TORVIZO_RESCUE" };
        foreach (var f in Directory.EnumerateFiles(build.Dir, "*", SearchOption.AllDirectories))
            iso.AddFile(Path.GetRelativePath(build.Dir, f).Replace('/', '\\'), f);
        // The manifest and jobs are generated into the image, not taken from the build folder.
        iso.AddFile(@"Torvizo\manifest.json", JsonSerializer.SerializeToUtf8Bytes(NewManifest(o, build), JsonFile.Options));
        if (File.Exists(jobsFile)) iso.AddFile(@"Torvizo\data\jobs.json", File.ReadAllBytes(jobsFile));
        var etfs = Path.Combine(build.Dir, "boot", "etfsboot.com");
        using var boot = File.Exists(etfs) ? File.OpenRead(etfs) : null;
        if (boot is not null) iso.SetBootImage(boot, BootDeviceEmulation.NoEmulation, 0);
        using var src = iso.Build();
        using var dst = File.Create(path);
        var buf = new byte[1 << 20];
        long done = 0;
        for (int n; (n = src.Read(buf)) > 0;)
        {
            ct.ThrowIfCancellationRequested();
            dst.Write(buf, 0, n);
            // The percentage is of the built image length.
            progress((done += n) * 100.0 / src.Length);
        }
    }, ct);

    /// <summary>Sostituisce l'app e i lavori; il resto resta com'è.</summary>
    public void UpdateMedia(RescueMediaInfo media, RescueOptions o, string jobsFile, Action<double> progress, CancellationToken ct)
    {
        var m = RescueEnvironment.ReadManifest(media.TorvizoDir)
            ?? throw new InvalidOperationException($"Il supporto in {media.Drive} non è più collegato.");
        // The manifest is read again here, because the media may have changed since it was listed.
        if (media.NeedsRebuild || NeedsRebuild(m.AppVersion))
            throw new InvalidOperationException($"Il supporto in {media.Drive} è della versione {m.AppVersion}: va ricreato da zero.");
        var app = Path.Combine(media.TorvizoDir, "app");
        // The old app folder is removed first so files from the previous version do not remain.
        if (Directory.Exists(app)) Directory.Delete(app, true);
        CopyTree(AppContext.BaseDirectory, app, progress, ct);
        // Creation time, machine and source are kept. Only the version and licence fields change.
        WriteData(media.TorvizoDir, jobsFile, m with { AppVersion = AppVersion, LicenseKey = o.LicenseKey, TrialEndsUtc = o.TrialEndsUtc });
    }

    /// <summary>root: la radice di un volume, o la cartella della voce di avvio.</summary>
    internal void WriteMedia(string root, RescueOptions o, RescueBuild build, string jobsFile, Action<string> status, Action<double> progress, CancellationToken ct)
    {
        status("Copia dei file sul supporto…");
        CopyTree(build.Dir, root, progress, ct);
        // WriteData writes the manifest last, so an interrupted copy leaves media that
        // FindConnectedMedia does not recognise.
        WriteData(Path.Combine(root, "Torvizo"), jobsFile, NewManifest(o, build));
    }

    private static RescueManifest NewManifest(RescueOptions o, RescueBuild b) => new(DateTime.UtcNow, Environment.MachineName,
        b.Source == WinPeSourceKind.Local ? "ambiente di ripristino del PC" : "Windows PE di Microsoft", AppVersion,
        b.IncludesDrivers, o.LicenseKey, o.TrialEndsUtc);

    private static void WriteData(string torvizoDir, string jobsFile, RescueManifest manifest)
    {
        Directory.CreateDirectory(Path.Combine(torvizoDir, "Logs"));
        var data = Directory.CreateDirectory(Path.Combine(torvizoDir, "data")).FullName;
        // Without a jobs file, any existing jobs.json on the media is left as it is.
        if (File.Exists(jobsFile)) File.Copy(jobsFile, Path.Combine(data, "jobs.json"), true);
        JsonFile.Write(Path.Combine(torvizoDir, "manifest.json"), manifest);
    }

    internal static void CopyTree(string from, string to, Action<double>? progress, CancellationToken ct)
    {
        var files = new DirectoryInfo(from).GetFiles("*", SearchOption.AllDirectories);
        // The floor of 1 avoids division by zero when there are no files or all of them are empty.
        double total = Math.Max(1, files.Sum(f => f.Length)), done = 0;
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            var dst = Path.Combine(to, Path.GetRelativePath(from, f.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            f.CopyTo(dst, true);
            progress?.Invoke((done += f.Length) * 100 / total);
        }
    }
}
