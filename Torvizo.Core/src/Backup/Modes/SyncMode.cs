using Torvizo.Core.Backup.Sources;
using Torvizo.Core.Common;

namespace Torvizo.Core.Backup;

/// <summary>
/// Vince il lato più recente; un file tolto da un lato si toglie dall'altro (sync-stato.json ricorda
/// l'ultima volta); le versioni sostituite o tolte vanno in Cestino/&lt;stamp&gt;/.
/// </summary>
public static class SyncMode
{
    private const string StateFile = "sync-stato.json";

    /// <summary>
    /// What both sides held after the last run; used to tell a deletion on one side from a new file
    /// on the other.
    /// </summary>
    private sealed class State
    {
        public Dictionary<string, Entry> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Directories { get; set; } = [];
    }

    private sealed record Entry(long Size, DateTime MtimeUtc);

    public static string Run(RunContext ctx)
    {
        var job = ctx.Job;
        if (job.Sources.Count != 1 || !Directory.Exists(job.Sources[0]))
            throw new InvalidOperationException("La sincronizzazione richiede una sola cartella sorgente, esistente.");
        var r = new ModeRun(ctx, BackupMode.Sync);
        var top = r.Scan.Tops.Keys.Single();
        var sideA = job.Sources[0];
        var sideB = Path.Combine(ctx.JobFolder, BackupLayout.SyncDir, top);
        Directory.CreateDirectory(sideB);
        // Maps a backup path to a side. The path equal to top is the side root, and longer paths
        // drop "top\". With top "Docs", "Docs\a.txt" becomes side\a.txt.
        string Full(string side, string rel) => rel.Length == top.Length ? side : Path.Combine(side, BackupLayout.ToDisk(rel[(top.Length + 1)..]));

        var statePath = Path.Combine(ctx.JobFolder, StateFile);
        var last = JsonFile.Read(statePath, () => new State());
        var scanB = ScanSide(job, sideB, ctx.Ct);
        foreach (var e in scanB.Errors) ctx.Log.Warn(e);
        var a = r.Scan.Files.ToDictionary(f => f.Rel, StringComparer.OrdinalIgnoreCase);
        var b = scanB.Files.ToDictionary(f => f.Rel, StringComparer.OrdinalIgnoreCase);
        bool Same(SourceFile x, SourceFile y) => x.Size == y.Size
            && (job.CompareByHash ? FileOps.Hash(x.FullPath) == FileOps.Hash(y.FullPath) : FileOps.SameTime(x.MtimeUtc, y.MtimeUtc));
        bool Unchanged(SourceFile x, Entry? l) => l is not null && x.Size == l.Size && FileOps.SameTime(x.MtimeUtc, l.MtimeUtc);

        var copies = new List<(string Rel, SourceFile From, string To)>();
        var deletes = new List<(string Rel, string Full)>();
        foreach (var rel in a.Keys.Union(b.Keys, StringComparer.OrdinalIgnoreCase))
        {
            ctx.Ct.ThrowIfCancellationRequested();
            a.TryGetValue(rel, out var fa);
            b.TryGetValue(rel, out var fb);
            // The newer side wins and a tie goes to A. When only one side has the file, from is
            // that side.
            var (from, here, there) = fb is null || fa is not null && fa.MtimeUtc >= fb.MtimeUtc ? (fa!, sideA, sideB) : (fb, sideB, sideA);
            // A file on one side only is a deletion on the other side if it matches the last
            // state. Otherwise it is new and is copied across.
            if (fa is not null && fb is not null) { if (!Same(fa, fb)) copies.Add((rel, from, Full(there, rel))); }
            else if (Unchanged(from, last.Files.GetValueOrDefault(rel))) deletes.Add((rel, Full(here, rel)));
            else copies.Add((rel, from, Full(there, rel)));
        }
        // Una cartella non leggibile sembrerebbe svuotata: in quel caso non si toglie niente.
        if (deletes.Count > 0 && (r.Scan.Errors.Count > 0 || scanB.Errors.Count > 0))
        {
            ctx.Log.Warn("Alcune cartelle non sono leggibili: in questa esecuzione non si toglie nessun file.");
            deletes.Clear();
        }
        // long avoids overflow, and Max(1, …) covers an empty state. With 10% and 50 files known
        // last time, more than 5 deletions stop the run before anything changes.
        if (deletes.Count * 100L > job.Sync.MaxDeletePercent * (long)Math.Max(1, last.Files.Count))
            throw new InvalidOperationException($"La sincronizzazione toglierebbe {deletes.Count} file su {last.Files.Count}, " +
                $"più del {job.Sync.MaxDeletePercent}% consentito: interrotta senza modifiche.");

        var trash = Path.Combine(ctx.JobFolder, BackupLayout.TrashDir, ctx.Stamp);
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        r.Plan(copies.Count + deletes.Count, copies.Sum(c => c.From.Size));
        foreach (var (rel, from, to) in copies)
            r.Step(rel, from.Size, () =>
            {
                // The version being replaced goes to the trash before it is overwritten.
                if (File.Exists(to)) FileOps.Move(to, Path.Combine(trash, BackupLayout.ToDisk(rel)));
                var h = r.CopyFile(rel, from.FullPath, to);
                // Only hashes of files written into side B are kept, and the manifest reuses them
                // instead of rehashing.
                if (to.StartsWith(sideB, StringComparison.Ordinal)) hashes[rel] = h;
            });
        foreach (var (rel, full) in deletes)
            r.Step(rel, 0, () => { FileOps.Move(full, Path.Combine(trash, BackupLayout.ToDisk(rel))); ctx.Log.Info("Tolto " + rel); });

        var lastDirs = last.Directories.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var dirsA = r.Scan.Directories.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var dirsB = scanB.Directories.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only directories present on one side. Longest first, so a child is removed before its
        // parent can be tested for emptiness.
        foreach (var d in dirsA.Union(dirsB).Where(d => dirsA.Contains(d) != dirsB.Contains(d)).OrderByDescending(d => d.Length))
        {
            var (here, other) = dirsA.Contains(d) ? (Full(sideA, d), Full(sideB, d)) : (Full(sideB, d), Full(sideA, d));
            r.Try(d, () =>
            {
                // A directory not known last time is new and is created on the other side. A known
                // one was removed there, so it is deleted here only if it is empty.
                if (!lastDirs.Contains(d)) Directory.CreateDirectory(other);
                else if (Directory.Exists(here) && !Directory.EnumerateFileSystemEntries(here).Any()) Directory.Delete(here);
            });
        }

        // Rescanned after the changes so the manifest and state describe what is actually on disk.
        var final = ScanSide(job, sideB, ctx.Ct);
        foreach (var f in final.Files) r.Add(f.Rel, f.FullPath, hashes.GetValueOrDefault(f.Rel) ?? r.HashOf(f.Rel, f.FullPath));
        r.Manifest.Directories = [.. final.Directories];
        // Only entries also present on side A are recorded. A file missing from A is then copied
        // next time rather than counted as deleted.
        JsonFile.Write(statePath, new State
        {
            Files = final.Files.Where(f => File.Exists(Full(sideA, f.Rel)))
                .ToDictionary(f => f.Rel, f => new Entry(f.Size, f.MtimeUtc), StringComparer.OrdinalIgnoreCase),
            Directories = final.Directories.Where(d => Directory.Exists(Full(sideA, d))).ToList(),
        });
        var msg = r.Finish($", {deletes.Count} tolti");
        // Only this run's manifest is kept, because earlier ones describe folder contents that no
        // longer exist.
        foreach (var s in BackupLayout.Stamps(ctx.JobFolder).Where(s => s != ctx.Stamp))
            File.Delete(BackupLayout.ManifestPath(ctx.JobFolder, s));
        // A negative TrashDays counts as 0.
        FileOps.PurgeStamps(Path.Combine(ctx.JobFolder, BackupLayout.TrashDir), DateTime.UtcNow.AddDays(-Math.Max(0, job.Sync.TrashDays)));
        return msg;
    }

    /// <summary>Con le stesse esclusioni della sorgente.</summary>
    private static SourceScan ScanSide(BackupJob job, string side, CancellationToken ct) => SourceReader.Scan(new BackupJob
    {
        Sources = [side], ExcludePatterns = job.ExcludePatterns, ExcludeSystemAndTemp = job.ExcludeSystemAndTemp,
        MaxFileSizeBytes = job.MaxFileSizeBytes,
    }, ct);
}
