using Torvizo.Core.Backup.Sources;
using Torvizo.Core.Common;
using Torvizo.Core.Security;
using Torvizo.Core.Storage;

namespace Torvizo.Core.Backup;

/// <summary>
/// Backup a catena (Completo, Incrementale, Differenziale): ogni esecuzione scrive un set in Set/ e il punto
/// punti/&lt;stamp&gt;.json, che elenca tutti i file presenti in quel momento, ciascuno col set che ne contiene i
/// dati. Una catena è un set completo e i set che ne dipendono; se ne conservano Retention.KeepCount.
/// </summary>
public static class ChainMode
{
    /// <summary>Esegue il backup e restituisce il messaggio di riepilogo.</summary>
    public static string Run(RunContext ctx)
    {
        // Any mode other than Incremental or Differential produces a full set.
        var job = ctx.Job;
        var a = job.Archive;
        var folder = ctx.JobFolder;
        var scan = SourceReader.Scan(job, ctx.Ct, ctx.ReadRoot);
        foreach (var e in scan.Errors) ctx.Log.Warn(e);

        var info = BackupLayout.ReadInfo(folder) ?? new BackupInfo { JobId = job.Id, JobName = job.Name, Mode = job.Mode };
        var points = LoadPoints(ctx);
        var key = JobKey(ctx, info, out var newKey);

        var wanted = job.Mode switch { BackupMode.Incremental => ChainSetType.Incremental, BackupMode.Differential => ChainSetType.Differential, _ => ChainSetType.Full };
        // A base is usable only if its format matches the current archive format and every set it
        // reads from still exists.
        var basePoint = BasePoint(points, wanted, a, newKey, p => p.Format == a.Format && ChainStore.HasData(folder, p));
        // Without a usable base the run falls back to a full set, even when incremental or
        // differential was requested.
        var type = basePoint is null ? ChainSetType.Full : wanted;
        var typeName = TypeName(type);
        ctx.Log.Info($"Set {typeName} {ctx.Stamp}" + (basePoint is null ? "" : $", basato su {basePoint.Stamp}"));

        // With no base this map is empty, so every scanned file is written to the new set.
        var prev = basePoint?.Files.ToDictionary(f => f.Path, StringComparer.Ordinal) ?? [];
        var setsDir = Path.Combine(folder, BackupLayout.SetsDir);
        var files = new List<ManifestFile>();
        var written = new List<ManifestFile>();
        long bytes = 0, done = 0, total = scan.Files.Sum(f => f.Size);
        try
        {
            using (var writer = new SetWriter(setsDir, ctx.Stamp, a.Format, a.Compress, key))
                for (var i = 0; i < scan.Files.Count; i++)
                {
                    ctx.Ct.ThrowIfCancellationRequested();
                    var sf = scan.Files[i];
                    prev.TryGetValue(sf.Rel, out var old);
                    try
                    {
                        // A file counts as unchanged only if its size matches and either its hash
                        // or its exact mtime matches; no time tolerance applies here.
                        if (old is not null && old.Size == sf.Size && (job.CompareByHash ? FileOps.Hash(sf.FullPath) == old.Hash : old.MtimeUtc == sf.MtimeUtc))
                            files.Add(new ManifestFile { Path = sf.Rel, Size = sf.Size, MtimeUtc = sf.MtimeUtc, Hash = old.Hash, Set = old.Set ?? basePoint!.Stamp });
                        else
                        {
                            using var src = File.OpenRead(sf.FullPath);
                            var (hash, size) = writer.Add(sf.Rel, src, sf.MtimeUtc);
                            var f = new ManifestFile { Path = sf.Rel, Size = size, MtimeUtc = sf.MtimeUtc, Hash = hash, Set = ctx.Stamp };
                            files.Add(f);
                            written.Add(f);
                            bytes += size;
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // If the file cannot be read it keeps its previous version. If it had
                        // none, it is left out of the point and is counted as deleted in the
                        // summary.
                        ctx.Log.Warn($"{sf.FullPath}: {e.Message}" + (old is null ? "" : " (resta la versione precedente)"));
                        if (old is not null)
                        {
                            // The null Set is resolved now, because this entry is copied into a
                            // point with a different stamp.
                            old.Set ??= basePoint!.Stamp;
                            files.Add(old);
                        }
                    }
                    // Skipped and failed files still advance progress, so the count reaches the
                    // total.
                    done += sf.Size;
                    ctx.Progress.Report(new BackupProgress("Salvataggio", i + 1, scan.Files.Count, done, total));
                }
            // Verify reports mismatches only as warnings. Cancellation or any other exception from
            // it still discards the set.
            if (job.VerifyAfterCopy) Verify(ctx, setsDir, key, written);
        }
        catch
        {
            // Any failure, including cancellation, deletes the partial set. No manifest has been
            // written yet, so no point refers to it.
            SetStore.Delete(setsDir, ctx.Stamp);
            throw;
        }

        var point = new Manifest
        {
            Stamp = ctx.Stamp, Mode = job.Mode, CreatedUtc = DateTime.UtcNow, SetType = type, BaseStamp = basePoint?.Stamp,
            Format = a.Format, Encrypted = a.Encrypt, Files = files, Directories = scan.Directories,
            Sources = new(scan.Tops, StringComparer.OrdinalIgnoreCase),
        };
        BackupLayout.WriteManifest(folder, point);
        info.Sources = point.Sources;
        BackupLayout.WriteInfo(folder, info);
        // The new point is added before pruning, so it counts toward KeepCount and keeps its sets.
        points.Add(point);
        var removed = Prune(folder, info, points, job.Retention.KeepCount, st => SetStore.Delete(setsDir, st));

        var current = files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        var msg = type == ChainSetType.Full
            ? $"Set completo: {written.Count} file salvati ({Fmt.Bytes(bytes)})"
            : $"Set {typeName}: {written.Count} file nuovi o modificati ({Fmt.Bytes(bytes)}), {files.Count - written.Count} invariati, {prev.Keys.Count(k => !current.Contains(k))} eliminati";
        return removed > 0 ? $"{msg}; {removed} punti vecchi rimossi" : msg;
    }

    /// <summary>Null se non si cifra; newKey: creata ora.</summary>
    internal static byte[]? JobKey(RunContext ctx, BackupInfo info, out bool newKey)
    {
        newKey = false;
        if (!ctx.Job.Archive.Encrypt) return null;
        if (string.IsNullOrEmpty(ctx.Password)) throw new InvalidOperationException("Serve la password");
        // Salt and check data already exist, so the key must match the one used by earlier
        // encrypted backups.
        if (info.KeySalt is not null && info.KeyCheck is not null)
            try { return PasswordKey.Unlock(ctx.Password, info.KeySalt, info.KeyCheck); }
            catch (InvalidOperationException)
            {
                throw new InvalidOperationException("Password errata: non è quella dei backup cifrati già presenti in questa destinazione.");
            }
        // A key is created for the first time here. Info is saved at once so later runs unlock the
        // same key, and newKey forces a full set.
        info.KeySalt = PasswordKey.NewSalt();
        var key = PasswordKey.Derive(ctx.Password, info.KeySalt);
        info.KeyCheck = PasswordKey.Check(key);
        info.Encrypted = newKey = true;
        BackupLayout.WriteInfo(ctx.JobFolder, info);
        return key;
    }

    /// <summary>La base del set nuovo; null (completo) se manca o lo chiedono FullEveryDays / FullEveryRuns.</summary>
    internal static Manifest? BasePoint(List<Manifest> points, ChainSetType wanted, ArchiveOptions a, bool newKey, Func<Manifest, bool> usable)
    {
        // Incremental builds on the latest point of any type. Differential always builds on the
        // latest full.
        var lastFull = points.FindLastIndex(p => p.SetType == ChainSetType.Full);
        var b = wanted switch
        {
            ChainSetType.Incremental => points.LastOrDefault(),
            ChainSetType.Differential when lastFull >= 0 => points[lastFull],
            _ => null,
        };
        // For example, with points [F, I, I], lastFull = 0 and FullEveryRuns = 3: 3 - 0 >= 3, so a
        // new full set is made.
        return b is null || lastFull < 0 || newKey || b.Encrypted != a.Encrypt
            || a.FullEveryDays > 0 && DateTime.UtcNow - BackupLayout.StampTime(points[lastFull].Stamp) >= TimeSpan.FromDays(a.FullEveryDays)
            || a.FullEveryRuns > 0 && points.Count - lastFull >= a.FullEveryRuns || !usable(b) ? null : b;
    }

    internal static string TypeName(ChainSetType t) => t switch { ChainSetType.Full => "completo", ChainSetType.Incremental => "incrementale", _ => "differenziale" };

    /// <summary>I punti a catena precedenti a questa esecuzione, dal più vecchio.</summary>
    internal static List<Manifest> LoadPoints(RunContext ctx)
    {
        var list = new List<Manifest>();
        // Only stamps that sort before the current run are read. Manifests without a SetType are
        // not chain points and are skipped.
        foreach (var s in BackupLayout.Stamps(ctx.JobFolder).Where(s => string.CompareOrdinal(s, ctx.Stamp) < 0))
        {
            try
            {
                var m = BackupLayout.ReadManifest(ctx.JobFolder, s);
                if (m.SetType is not null) list.Add(m);
            }
            catch (InvalidOperationException e) { ctx.Log.Warn(e.Message); }
        }
        return list;
    }

    /// <summary>Rilegge dal set i file appena scritti e li confronta con l'impronta dell'originale.</summary>
    private static void Verify(RunContext ctx, string setsDir, byte[]? key, List<ManifestFile> written)
    {
        using var sets = new OpenSets();
        foreach (var f in written)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            try
            {
                using var s = SetStore.OpenRead(setsDir, ctx.Stamp, ctx.Job.Archive.Format, key, f.Path, sets);
                if (FileOps.Hash(s) != f.Hash) ctx.Log.Warn($"Verifica: {f.Path} non corrisponde all'originale");
            }
            catch (Exception e) when (e is IOException or InvalidDataException) { ctx.Log.Warn($"Verifica: {f.Path}: {e.Message}"); }
        }
    }

    /// <summary>Toglie i punti delle catene oltre le ultime keepCount (0 = tutte) e i set che nessun punto rimasto usa; aggiorna info.Encrypted.</summary>
    internal static int Prune(string folder, BackupInfo info, List<Manifest> points, int keepCount, Action<string> deleteSet)
    {
        var fulls = Enumerable.Range(0, points.Count).Where(i => points[i].SetType == ChainSetType.Full).ToList();
        // Example: fulls at indices [0, 3, 5] with keepCount 2 give first = 3, so points 0 to 2
        // are removed.
        var first = keepCount <= 0 || fulls.Count <= keepCount ? 0 : fulls[^keepCount];
        // A kept point needs its own set plus every set its files reference, including sets of
        // points being removed.
        var needed = points.Skip(first).SelectMany(p => p.Files.Select(f => f.Set ?? p.Stamp).Append(p.Stamp)).ToHashSet();
        foreach (var p in points.Take(first))
        {
            File.Delete(BackupLayout.ManifestPath(folder, p.Stamp));
            if (!needed.Contains(p.Stamp)) deleteSet(p.Stamp);
        }
        points.RemoveRange(0, first);
        // info.Encrypted is kept equal to whether any remaining point is encrypted.
        if (info.Encrypted != points.Any(p => p.Encrypted))
        {
            info.Encrypted = !info.Encrypted;
            BackupLayout.WriteInfo(folder, info);
        }
        // The return value is the number of points removed.
        return first;
    }
}

/// <summary>Lettura dei dati di una catena per il ripristino e la verifica.</summary>
public static class ChainStore
{
    /// <summary>
    /// Legge i file del punto dai set che li contengono, con la chiave derivata una volta; se il backup è cifrato
    /// InvalidOperationException "Serve la password" o "Password errata" subito.
    /// </summary>
    public static Func<ManifestFile, Stream> Reader(string jobFolder, Manifest point, string? password, OpenSets sets)
    {
        var key = Key(jobFolder, password);
        // An encrypted point cannot be read when info has no salt and check data.
        if (point.Encrypted && key is null) throw new InvalidOperationException($"Mancano i dati della chiave del backup cifrato ({BackupLayout.InfoFile}).");
        // A null Set means the file's data is in the point's own set.
        return f => SetStore.OpenRead(SetsDir(jobFolder), f.Set ?? point.Stamp, point.Format.GetValueOrDefault(), point.Encrypted ? key : null, f.Path, sets);
    }

    /// <summary>True se esistono tutti i set da cui il punto legge i suoi file.</summary>
    public static bool HasData(string jobFolder, Manifest point) =>
        point.Files.Select(f => f.Set ?? point.Stamp).Distinct().All(s => SetStore.Exists(SetsDir(jobFolder), s, point.Format.GetValueOrDefault()));

    private static string SetsDir(string jobFolder) => Path.Combine(jobFolder, BackupLayout.SetsDir);

    internal static byte[]? Key(string jobFolder, string? password) =>
        BackupLayout.ReadInfo(jobFolder) is { KeySalt: { } salt, KeyCheck: { } check } ? PasswordKey.Unlock(password, salt, check) : null;
}
