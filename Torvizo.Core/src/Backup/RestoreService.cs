
namespace Torvizo.Core.Backup;

public enum ConflictPolicy { ReplaceIfDifferent, Keep, ReplaceAlways, Skip }

public sealed class RestoreOptions
{
    /// <summary>Null: nelle posizioni originali.</summary>
    public string? TargetFolder { get; set; }
    public ConflictPolicy Conflict { get; set; }
    /// <summary>Percorsi del punto da ripristinare (una cartella vale con tutto il contenuto); null: tutto.</summary>
    public List<string>? Selection { get; set; }
    public string? Password { get; set; }
}

public sealed class RestoreResult
{
    public int Restored { get; set; }
    public long Bytes { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public List<string> Errors { get; } = [];
}

public sealed class VerifyResult
{
    public bool IsOk => Problems.Count == 0;
    public int Checked { get; set; }
    public List<string> Problems { get; } = [];
}

/// <summary>Ripristino e verifica dei punti di un backup a file.</summary>
public sealed class RestoreService
{
    private readonly string _folder;

    public RestoreService(BackupLocation location)
    {
        _folder = location.JobFolder;
        // Throws when the folder has no readable backup info.
        Info = BackupLayout.ReadInfo(_folder) ?? throw new InvalidOperationException("In questa cartella non c'è un backup di Torvizo leggibile.");
    }

    public BackupInfo Info { get; }

    /// <summary>I punti di ripristino, dal più vecchio.</summary>
    public List<RestorePoint> ListPoints()
    {
        // Letti una volta per tutti i punti: quelli già sul server remoto e lo storico rimosso (Current).
        var serverPointsFile = Path.Combine(_folder, Remote.RemoteMirror.ServerPointsFile);
        // A stamp listed as already on the server counts as available whatever the local folder
        // holds.
        var onServer = File.Exists(serverPointsFile) ? File.ReadAllLines(serverPointsFile).ToHashSet() : [];
        // purged matters only for Current mode; the other modes ignore it.
        var purged = Info.Mode == BackupMode.Current ? CurrentMode.PurgedStamp(_folder) : "";
        return BackupLayout.Stamps(_folder).Select(s => new RestorePoint
        {
            Stamp = s, Display = BackupLayout.Display(s), Mode = Info.Mode, Available = onServer.Contains(s) || IsAvailable(s, Info.Mode, purged),
        }).ToList();
    }

    public Manifest LoadManifest(string stamp) => BackupLayout.ReadManifest(_folder, stamp);

    public RestoreResult Restore(string stamp, RestoreOptions o, IProgress<BackupProgress> progress, CancellationToken ct)
    {
        var m = LoadManifest(stamp);
        var result = new RestoreResult();
        void Fail(string path, Exception e) { result.Failed++; result.Errors.Add($"{path}: {e.Message}"); }
        using var sets = new Storage.OpenSets();
        var open = OpenPoint(m, o.Password, sets);
        // Directories are created first so that empty folders are restored too. A failure is
        // counted and the rest continues.
        foreach (var d in m.Directories.Where(d => Selected(o.Selection, d)))
            try { Directory.CreateDirectory(Target(m, d, o.TargetFolder)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Fail(d, e); }
        var files = m.Files.Where(f => Selected(o.Selection, f.Path)).ToList();
        long total = files.Sum(f => f.Size), done = 0;
        for (var i = 0; i < files.Count; i++)
        {
            var f = files[i];
            ct.ThrowIfCancellationRequested();
            // Reported before the file, so the done count excludes the file in progress.
            progress.Report(new BackupProgress("Ripristino", i, files.Count, done, total));
            done += f.Size;
            try
            {
                var target = Target(m, f.Path, o.TargetFolder);
                if (File.Exists(target))
                {
                    // Skip leaves any existing file. ReplaceIfDifferent leaves it only when both
                    // size and hash match. Keep writes under a free name, and ReplaceAlways
                    // overwrites.
                    if (o.Conflict == ConflictPolicy.Skip || o.Conflict == ConflictPolicy.ReplaceIfDifferent
                        && new FileInfo(target).Length == f.Size && FileOps.Hash(target) == f.Hash) { result.Skipped++; continue; }
                    if (o.Conflict == ConflictPolicy.Keep) target = FreeName(target);
                }
                using (var data = open(f)) FileOps.Write(data, target, f.MtimeUtc, ct, f.Hash);
                result.Restored++;
                result.Bytes += f.Size;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { Fail(f.Path, e); }
        }
        // A final report at 100%, since the loop reports only before each file.
        progress.Report(new BackupProgress("Ripristino", files.Count, files.Count, total, total));
        return result;
    }

    /// <summary>Rilegge ogni file del punto: elenca quelli mancanti o diversi dall'hash salvato.</summary>
    public VerifyResult Verify(string stamp, string? password, IProgress<BackupProgress> progress, CancellationToken ct)
    {
        var m = LoadManifest(stamp);
        var result = new VerifyResult();
        using var sets = new Storage.OpenSets();
        var open = OpenPoint(m, password, sets);
        long total = m.Files.Sum(f => f.Size), done = 0;
        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(new BackupProgress("Verifica", result.Checked, m.Files.Count, done, total));
            done += f.Size;
            result.Checked++;
            try
            {
                using var s = open(f);
                if (FileOps.Hash(s) != f.Hash) result.Problems.Add("Contenuto danneggiato: " + f.Path);
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { result.Problems.Add("File mancante: " + f.Path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { result.Problems.Add($"{f.Path}: {e.Message}"); }
        }
        return result;
    }

    /// <summary>Da dove ogni modalità legge i dati dei file di un punto.</summary>
    private Func<ManifestFile, Stream> OpenPoint(Manifest m, string? password, Storage.OpenSets sets) => m.Mode switch
    {
        BackupMode.Current => FromFiles(CurrentLocator(m.Stamp)),
        BackupMode.Mirror => InFolder(BackupLayout.MirrorDir),
        BackupMode.Snapshot => InFolder(Path.Combine(BackupLayout.SnapshotDir, m.Stamp)),
        BackupMode.Sync => InFolder(BackupLayout.SyncDir),
        BackupMode.Full or BackupMode.Incremental or BackupMode.Differential => ChainStore.Reader(_folder, m, password, sets),
        _ => throw new InvalidOperationException("Questo tipo di backup non si ripristina da qui: " + BackupModes.Name(m.Mode)),
    };

    /// <summary>I dati del punto sono tutti qui (un punto già sul server remoto li ha lì, anche se l'appoggio non li ha ancora).</summary>
    private bool IsAvailable(string stamp, BackupMode mode, string purged) => mode switch
    {
        BackupMode.Current => string.CompareOrdinal(stamp, purged) >= 0,
        BackupMode.Snapshot => Directory.Exists(Path.Combine(_folder, BackupLayout.SnapshotDir, stamp)),
        BackupMode.Full or BackupMode.Incremental or BackupMode.Differential =>
            Common.JsonFile.Read<Manifest?>(BackupLayout.ManifestPath(_folder, stamp), () => null) is { } m && ChainStore.HasData(_folder, m),
        BackupMode.DiskImage => Imaging.ImageStore.HasChain(_folder, stamp),
        _ => true,
    };

    /// <summary>Un punto i cui file sono file normali nel backup.</summary>
    private static Func<ManifestFile, Stream> FromFiles(Func<ManifestFile, string> locate) =>
        f => new FileStream(locate(f), FileMode.Open, FileAccess.Read, FileShare.Read);

    private Func<ManifestFile, Stream> InFolder(string dir) => FromFiles(f => Path.Combine(_folder, dir, BackupLayout.ToDisk(f.Path)));

    /// <summary>
    /// Punto Si di una copia aggiornata: il file f è nel primo Storico/Sj con Sj &gt; Si che lo
    /// contiene (la versione sostituita dall'esecuzione Sj), altrimenti in Corrente/.
    /// </summary>
    private Func<ManifestFile, string> CurrentLocator(string stamp)
    {
        var history = Path.Combine(_folder, BackupLayout.HistoryDir);
        // Later stamps are sorted oldest first, so the first hit is the version replaced right
        // after this point.
        var later = Directory.Exists(history)
            ? Directory.GetDirectories(history).Select(d => Path.GetFileName(d)).Where(s => string.CompareOrdinal(s, stamp) > 0).Order(StringComparer.Ordinal).ToList()
            : [];
        return f => later.Select(s => Path.Combine(history, s, BackupLayout.ToDisk(f.Path))).FirstOrDefault(File.Exists)
            ?? Path.Combine(_folder, BackupLayout.CurrentDir, BackupLayout.ToDisk(f.Path));
    }

    /// <summary>
    /// Matches the exact path or anything beneath it, so "Docs" selects "Docs\a.txt" but not
    /// "Docs2\a.txt".
    /// </summary>
    private static bool Selected(List<string>? selection, string path) => selection is null
        || selection.Any(s => path.Equals(s, StringComparison.OrdinalIgnoreCase) || path.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>Dove ripristinare rel: sotto folder, o nella posizione originale della sua cartella principale.</summary>
    private static string Target(Manifest m, string rel, string? folder)
    {
        if (folder is not null) return Path.Combine(folder, BackupLayout.ToDisk(rel));
        // The first segment is the top name, which the manifest maps to its original source. For
        // example, "Docs\a\b.txt" becomes Sources["Docs"]\a\b.txt.
        var cut = rel.IndexOf('\\');
        var top = cut < 0 ? rel : rel[..cut];
        // Thrown as IOException so that Restore counts it as a failed file.
        if (!m.Sources.TryGetValue(top, out var real)) throw new IOException("posizione originale sconosciuta");
        return cut < 0 ? real : Path.Combine(real, BackupLayout.ToDisk(rel[(cut + 1)..]));
    }

    /// <summary>"nome (2).ext", "nome (3).ext"… il primo libero.</summary>
    private static string FreeName(string path)
    {
        var (dir, name, ext) = (Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path));
        // Counts up from 2 with no upper bound until a name is free.
        for (var i = 2; ; i++)
            if (Path.Combine(dir, $"{name} ({i}){ext}") is var c && !File.Exists(c)) return c;
    }
}
