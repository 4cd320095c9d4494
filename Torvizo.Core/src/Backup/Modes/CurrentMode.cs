namespace Torvizo.Core.Backup;

/// <summary>Un file cambiato o tolto va prima in Storico/&lt;stamp&gt;/; l'ultimo stamp eliminato resta in PurgedFile.</summary>
public static class CurrentMode
{
    public const string PurgedFile = "storico-rimosso.txt";

    public static string Run(RunContext ctx)
    {
        // Each run moves displaced versions into its own stamp folder.
        var history = Path.Combine(ctx.JobFolder, BackupLayout.HistoryDir, ctx.Stamp);
        var msg = LiveCopy.Run(ctx, BackupMode.Current, BackupLayout.CurrentDir,
            (file, rel) => FileOps.Move(file, Path.Combine(history, BackupLayout.ToDisk(rel))));
        var days = ctx.Job.Retention.KeepHistoryDays;
        // When days is 0 or less, history is never purged. The cutoff is measured from the run
        // stamp, not from the current clock.
        var last = days <= 0 ? null : FileOps.PurgeStamps(Path.Combine(ctx.JobFolder, BackupLayout.HistoryDir),
            BackupLayout.StampTime(ctx.Stamp).AddDays(-days));
        // The recorded stamp only moves forward. An empty or missing file compares lower than any
        // stamp.
        if (last is not null && string.CompareOrdinal(last, PurgedStamp(ctx.JobFolder)) > 0) File.WriteAllText(Path.Combine(ctx.JobFolder, PurgedFile), last);
        return msg;
    }

    /// <summary>"" se nessuno.</summary>
    public static string PurgedStamp(string jobFolder)
    {
        var file = Path.Combine(jobFolder, PurgedFile);
        return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
    }
}

/// <summary>Senza storico; resta solo l'ultimo punto, anche di un'esecuzione interrotta.</summary>
public static class MirrorMode
{
    public static string Run(RunContext ctx)
    {
        try { return LiveCopy.Run(ctx, BackupMode.Mirror, BackupLayout.MirrorDir, (file, _) => File.Delete(file)); }
        finally
        {
            // This also runs after a cancellation, provided LiveCopy managed to write the partial
            // manifest first.
            if (File.Exists(BackupLayout.ManifestPath(ctx.JobFolder, ctx.Stamp))) DropOthers(ctx.JobFolder, ctx.Stamp);
        }
    }

    internal static void DropOthers(string folder, string stamp)
    {
        foreach (var s in BackupLayout.Stamps(folder).Where(s => s != stamp))
            File.Delete(BackupLayout.ManifestPath(folder, s));
    }
}

/// <summary>displace toglie la versione da sostituire (non in Specchio, dove si sostituisce sul posto) o eliminare.</summary>
internal static class LiveCopy
{
    public static string Run(RunContext ctx, BackupMode mode, string dataDir, Action<string, string> displace)
    {
        var r = new ModeRun(ctx, mode);
        var data = Path.Combine(ctx.JobFolder, dataDir);
        var old = FileOps.List(data);
        try
        {
            r.Each(f =>
            {
                var dest = Path.Combine(data, BackupLayout.ToDisk(f.Rel));
                // Whatever remains in old at the end exists only in the backup and gets displaced.
                old.Remove(f.Rel);
                if (r.Unchanged(f, dest, out var hash)) { r.Add(f.Rel, dest, hash); return; }
                // In Mirror mode a changed file is not displaced. Copy overwrites it through a
                // temporary file instead.
                if (File.Exists(dest) && mode != BackupMode.Mirror) displace(dest, f.Rel);
                r.Copy(f, dest);
            });
        }
        catch (OperationCanceledException) when (mode == BackupMode.Mirror)
        {
            var done = r.Manifest.Files.Select(m => m.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (rel, file) in FileOps.List(data).Where(e => !done.Contains(e.Key))) r.Add(rel, file, r.HashOf(rel, file));
            r.Finish();
            throw;
        }
        var removed = 0;
        foreach (var (rel, file) in old)
            r.Try(rel, () => { displace(file, rel); removed++; ctx.Log.Info("Tolto " + rel); });
        // The data folder exists even when there are no source files.
        Directory.CreateDirectory(data);
        FileOps.SyncDirs(data, r.Scan.Directories);
        return r.Finish($", {removed} tolti");
    }
}
