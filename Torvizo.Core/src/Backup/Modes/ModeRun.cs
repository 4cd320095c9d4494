using System.Diagnostics;
using Torvizo.Core.Backup.Sources;
using Torvizo.Core.Common;

namespace Torvizo.Core.Backup;

/// <summary>La parte comune delle modalità a file.</summary>
internal sealed class ModeRun
{
    private readonly Stopwatch _sinceReport = Stopwatch.StartNew();
    private int _done, _total, _copied, _failed;
    private long _bytes, _bytesTotal;

    public ModeRun(RunContext ctx, BackupMode mode)
    {
        Ctx = ctx;
        ctx.Progress.Report(new BackupProgress("Analisi delle sorgenti", 0, 0, 0, 0));
        Scan = SourceReader.Scan(ctx.Job, ctx.Ct, ctx.ReadRoot);
        foreach (var e in Scan.Errors) ctx.Log.Warn(e);
        // An unreadable previous manifest yields an empty Prev, so hashes are then computed from
        // the files.
        PrevStamp = BackupLayout.Stamps(ctx.JobFolder).LastOrDefault();
        var prev = PrevStamp is null ? null : JsonFile.Read<Manifest?>(BackupLayout.ManifestPath(ctx.JobFolder, PrevStamp), () => null);
        // Paths are matched case-insensitively, as in FileOps.List.
        Prev = (prev?.Files ?? []).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        Manifest = new Manifest
        {
            Stamp = ctx.Stamp, Mode = mode, CreatedUtc = DateTime.UtcNow,
            Directories = [.. Scan.Directories], Sources = new(Scan.Tops, StringComparer.OrdinalIgnoreCase),
        };
        Plan(Scan.Files.Count, Scan.Files.Sum(f => f.Size));
    }

    public RunContext Ctx { get; }
    public SourceScan Scan { get; }
    public string? PrevStamp { get; }
    public Dictionary<string, ManifestFile> Prev { get; }
    public Manifest Manifest { get; }

    public void Plan(int files, long bytes) { _total = files; _bytesTotal = bytes; }

    public void Step(string rel, long size, Action work)
    {
        Ctx.Ct.ThrowIfCancellationRequested();
        // Progress is reported at most every 200 ms.
        if (_sinceReport.ElapsedMilliseconds >= 200) { Report("Copia"); _sinceReport.Restart(); }
        Try(rel, work);
        // Failed files still count as done.
        _done++;
        _bytes += size;
    }

    /// <summary>Un errore di I/O diventa un avviso.</summary>
    public void Try(string rel, Action work)
    {
        try { work(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _failed++;
            Ctx.Log.Warn($"{rel}: {e.Message}");
        }
    }

    public void Each(Action<SourceFile> work)
    {
        foreach (var f in Scan.Files) Step(f.Rel, f.Size, () => work(f));
    }

    public void Copy(SourceFile f, string dest) => Add(f.Rel, dest, CopyFile(f.Rel, f.FullPath, dest));

    public string CopyFile(string rel, string src, string dest)
    {
        var hash = FileOps.Copy(src, dest, Ctx.Job.VerifyAfterCopy, Ctx.Ct);
        _copied++;
        Ctx.Log.Info("Copiato " + rel);
        return hash;
    }

    public bool Unchanged(SourceFile f, string backupCopy, out string hash)
    {
        hash = "";
        var fi = new FileInfo(backupCopy);
        // The size check comes first, so files of a different size are never hashed.
        if (!fi.Exists || fi.Length != f.Size) return false;
        if (Ctx.Job.CompareByHash)
        {
            // In hash mode the whole source file is read on every run.
            hash = FileOps.Hash(f.FullPath);
            return hash == HashOf(f.Rel, backupCopy);
        }
        // In time mode a 2-second tolerance applies, and the hash comes from Prev when possible.
        if (!FileOps.SameTime(fi.LastWriteTimeUtc, f.MtimeUtc)) return false;
        hash = HashOf(f.Rel, backupCopy);
        return true;
    }

    /// <summary>Dal punto precedente se dimensione e data coincidono.</summary>
    public string HashOf(string rel, string file)
    {
        var fi = new FileInfo(file);
        // The stored hash is reused only when size and time still match the copy; otherwise the
        // file is rehashed.
        return Prev.TryGetValue(rel, out var p) && p.Size == fi.Length && FileOps.SameTime(p.MtimeUtc, fi.LastWriteTimeUtc)
            ? p.Hash : FileOps.Hash(file);
    }

    public void Add(string rel, string file, string hash)
    {
        var fi = new FileInfo(file);
        // Size and mtime are taken from the backup copy, not from the source.
        Manifest.Files.Add(new ManifestFile { Path = rel, Size = fi.Length, MtimeUtc = fi.LastWriteTimeUtc, Hash = hash });
    }

    public string Finish(string extra = "")
    {
        BackupLayout.WriteManifest(Ctx.JobFolder, Manifest);
        // Sources are updated only if an info file already exists.
        if (BackupLayout.ReadInfo(Ctx.JobFolder) is { } info)
        {
            info.Sources = Manifest.Sources;
            BackupLayout.WriteInfo(Ctx.JobFolder, info);
        }
        Report("Completato");
        return $"{Manifest.Files.Count} file, {_copied} copiati" + extra + (_failed > 0 ? $", {_failed} errori" : "");
    }

    private void Report(string phase) => Ctx.Progress.Report(new BackupProgress(phase, _done, _total, _bytes, _bytesTotal));
}
