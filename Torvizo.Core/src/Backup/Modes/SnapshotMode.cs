namespace Torvizo.Core.Backup;

/// <summary>Snapshot/&lt;stamp&gt;/ completa; i file invariati sono collegamenti fisici al precedente.</summary>
public static class SnapshotMode
{
    public static string Run(RunContext ctx)
    {
        var r = new ModeRun(ctx, BackupMode.Snapshot);
        var root = Path.Combine(ctx.JobFolder, BackupLayout.SnapshotDir);
        // The previous stamp is used only if its folder still exists; otherwise every file is
        // copied rather than linked.
        var prev = r.PrevStamp is { } p && Directory.Exists(Path.Combine(root, p)) ? Path.Combine(root, p) : null;
        var data = Path.Combine(root, ctx.Stamp);
        var linked = 0;
        r.Each(f =>
        {
            var dest = Path.Combine(data, BackupLayout.ToDisk(f.Rel));
            var old = prev is null ? null : Path.Combine(prev, BackupLayout.ToDisk(f.Rel));
            // A file is linked only when it matches its copy in the previous snapshot, so an
            // unchanged file shares the previous copy's data instead of taking new space.
            if (old is not null && r.Unchanged(f, old, out var hash))
            {
                FileOps.LinkOrCopy(old, dest);
                r.Add(f.Rel, dest, hash);
                linked++;
            }
            else r.Copy(f, dest);
        });
        // Created even when no file was written, so an empty source still leaves a snapshot folder
        // that retention can keep.
        Directory.CreateDirectory(data);
        FileOps.SyncDirs(data, r.Scan.Directories);
        var msg = r.Finish($", {linked} invariati");

        // Cartelle senza punto (esecuzioni interrotte) si tolgono.
        var stamps = BackupLayout.Stamps(ctx.JobFolder);
        // A KeepCount of zero or less keeps every stamp. With 10 stamps and KeepCount 3, the last
        // three are kept, so Stamps must list the oldest first.
        var keep = stamps.TakeLast(ctx.Job.Retention.KeepCount > 0 ? ctx.Job.Retention.KeepCount : stamps.Count).ToHashSet();
        foreach (var s in stamps.Where(s => !keep.Contains(s))) File.Delete(BackupLayout.ManifestPath(ctx.JobFolder, s));
        // Any snapshot folder whose stamp was not kept is deleted, including a folder that has no
        // manifest.
        foreach (var d in Directory.GetDirectories(root).Where(d => !keep.Contains(Path.GetFileName(d))))
            Directory.Delete(d, true);
        return msg;
    }
}
