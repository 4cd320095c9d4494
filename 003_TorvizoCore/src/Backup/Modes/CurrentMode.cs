namespace Torvizo.Core.Backup;

/// <summary>Un file cambiato o tolto va prima in Storico/&lt;stamp&gt;/; l'ultimo stamp eliminato resta in PurgedFile.</summary>
public static class CurrentMode
{
    public const string PurgedFile = "storico-rimosso.txt";

    public static string Run(RunContext ctx)
    {
        var history = Path.Combine(ctx.JobFolder, BackupLayout.HistoryDir, ctx.Stamp);
        var msg = LiveCopy.Run(ctx, BackupMode.Current, BackupLayout.CurrentDir,
            (file, rel) => FileOps.Move(file, Path.Combine(history, BackupLayout.ToDisk(rel))));
        var last = FileOps.PurgeStamps(Path.Combine(ctx.JobFolder, BackupLayout.HistoryDir),
            BackupLayout.StampTime(ctx.Stamp).AddDays(-Math.Max(0, ctx.Job.Retention.KeepHistoryDays)));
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

/// <summary>Senza storico; resta solo l'ultimo punto.</summary>
public static class MirrorMode
{
    public static string Run(RunContext ctx)
    {
        var msg = LiveCopy.Run(ctx, BackupMode.Mirror, BackupLayout.MirrorDir, (file, _) => File.Delete(file));
        DropOthers(ctx.JobFolder, ctx.Stamp);
        return msg;
    }

    internal static void DropOthers(string folder, string stamp)
    {
        foreach (var s in BackupLayout.Stamps(folder).Where(s => s != stamp))
            File.Delete(BackupLayout.ManifestPath(folder, s));
    }
}

/// <summary>displace toglie la versione da sostituire o eliminare.</summary>
internal static class LiveCopy
{
    public static string Run(RunContext ctx, BackupMode mode, string dataDir, Action<string, string> displace)
    {
        var r = new ModeRun(ctx, mode);
        var data = Path.Combine(ctx.JobFolder, dataDir);
        var old = FileOps.List(data);
        r.Each(f =>
        {
            var dest = Path.Combine(data, BackupLayout.ToDisk(f.Rel));
            old.Remove(f.Rel);
            if (r.Unchanged(f, dest, out var hash)) { r.Add(f.Rel, dest, hash); return; }
            if (File.Exists(dest)) displace(dest, f.Rel);
            r.Copy(f, dest);
        });
        var removed = 0;
        foreach (var (rel, file) in old)
            r.Try(rel, () => { displace(file, rel); removed++; ctx.Log.Info("Tolto " + rel); });
        Directory.CreateDirectory(data);
        FileOps.SyncDirs(data, r.Scan.Directories);
        return r.Finish($", {removed} tolti");
    }
}
