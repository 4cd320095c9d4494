/*
 * Prepares the app for the rescue environment and logs diagnostics there. CreatePaths places logs
 * on the boot media only after a test write succeeds, and copies the media's jobs file into the
 * local data folder only if no local one exists. Start logs version, firmware and media manifest
 * details, then arms the UI watchdog in the log folder held by services. Slow work runs on a
 * background task so the UI thread stays free: listing drives, loading drivers from the media, and
 * enumerating disks through WMI.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Rescue;

namespace Torvizo.App.Services;

/// <summary>Ambiente di ripristino: percorsi locali, carico dei driver e diagnostica del blocco interfaccia.</summary>
public static class RescueSession
{
    /// <summary>
    /// I dati restano in ProgramData del sistema; i log vanno sulla chiavetta se vi si può scrivere,
    /// così si ritrovano dopo il riavvio.
    /// </summary>
    public static AppPaths CreatePaths()
    {
        var mediaTorvizo = RescueEnvironment.MediaTorvizoDir;
        string? logs = null;
        if (mediaTorvizo is not null)
        {
            var dir = Path.Combine(mediaTorvizo, "Logs");
            // The probe file is written and deleted to prove the media accepts writes. Any
            // IOException or UnauthorizedAccessException leaves logs null.
            try { Directory.CreateDirectory(dir); var probe = Path.Combine(dir, ".scrittura"); File.WriteAllText(probe, ""); File.Delete(probe); logs = dir; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Passing null for the log folder leaves that choice to AppPaths.
        var paths = new AppPaths(AppPaths.DefaultRoot, logs);
        // lavori salvati sulla chiavetta: li copio in locale, mai sopra a quelli gia' presenti
        var mediaJobsFile = mediaTorvizo is null ? null : Path.Combine(mediaTorvizo, "data", "jobs.json");
        // Existing local jobs always win. Only IOException during the copy is swallowed.
        if (mediaJobsFile is not null && File.Exists(mediaJobsFile) && !File.Exists(paths.JobsFile))
            { try { File.Copy(mediaJobsFile, paths.JobsFile); } catch (IOException) { } }
        return paths;
    }

    public static void Start(AppServices services, Dispatcher dispatcher)
    {
        var media = RescueEnvironment.MediaTorvizoDir;
        Log.Info("==================== Torvizo Rescue ====================");
        Log.Info($"Versione {typeof(RescueSession).Assembly.GetName().Version}, Windows {System.Environment.OSVersion.Version}, " +
                 $"firmware {RescueEnvironment.FirmwareType}, {System.Environment.ProcessorCount} CPU, " +
                 $"supporto {media ?? "non trovato"}, log in {services.Paths.LogsDir}");
        if (media is not null)
        {
            var manifest = RescueEnvironment.ReadManifest(media);
            if (manifest is not null)
                Log.Info($"Supporto creato il {manifest.CreatedUtc.ToLocalTime():g} su {manifest.CreatedOn} da {manifest.Source}, app {manifest.AppVersion}, driver: {manifest.IncludesDrivers}");
        }
        // The watchdog is armed before the background work starts, so a stall during startup is
        // already watched.
        UiWatchdog.Start(dispatcher, services.Paths.LogsDir);
        // The task is started and not awaited. Each stage catches its own exceptions, so a failure
        // is logged and never lost on an unobserved task.
        _ = Task.Run(() =>
        {
            LogDrives("Unità all'avvio");
            if (media is not null)
            {
                var driversDir = Path.Combine(media, "drivers");
                if (Directory.Exists(driversDir))
                    try
                    {
                        // Each result is per INF file. Failures are logged one by one.
                        var loaded = DriverTools.LoadDrivers(driversDir, null, default);
                        foreach (var r in loaded.Where(r => !r.Ok)) Log.Warn($"Driver non caricato {Path.GetFileName(r.Inf)}: {r.Message}");
                        // The drive list is logged again only if at least one driver loaded, since
                        // only then can new volumes have appeared.
                        if (loaded.Any(r => r.Ok)) LogDrives("Unità dopo il caricamento dei driver");
                    }
                    catch (Exception e) { Log.Error("Caricamento dei driver del supporto", e); }
            }
            try
            {
                // The stopwatch measures only the WMI disk enumeration.
                var sw = Stopwatch.StartNew();
                var disks = services.Disks.ListDisks();
                Log.Info($"Dischi (WMI, {sw.ElapsedMilliseconds} ms): " + (disks.Count == 0 ? "nessuno" : string.Join("; ", disks.Select(d => $"{d.Number} {d.FriendlyName} {Fmt.Bytes(d.Size)} {d.BusType} {d.Style}, {d.Partitions.Count} partizioni"))));
            }
            catch (Exception e) { Log.Error("Lettura dei dischi all'avvio", e); }
        });
    }

    /// <summary>
    /// Builds one log line for all logical drives. Ready drives show file system, label and size,
    /// while drives that are not ready show only their type. TrimEnd turns "C:\" into "C:".
    /// </summary>
    private static void LogDrives(string title)
    {
        var list = new List<string>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // An I/O or access error on one drive is recorded in that drive's entry, so the
                // remaining drives are still listed.
                list.Add(d.IsReady
                    ? $"{d.Name.TrimEnd('\\')} {d.DriveType} {d.DriveFormat} \"{d.VolumeLabel}\" {Fmt.Bytes(d.TotalSize)}"
                    : $"{d.Name.TrimEnd('\\')} {d.DriveType} (non pronta)");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { list.Add($"{d.Name.TrimEnd('\\')} {d.DriveType} ({e.Message})"); }
        }
        Log.Info(title + ": " + string.Join("; ", list));
    }
}
