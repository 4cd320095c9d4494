using System.Security.Cryptography;
using Torvizo.Core.Backup;
using Torvizo.Core.Common;

namespace Torvizo.Phone;

/// <summary>One backup session of a phone into its folder under "Telefoni", in the layout RestoreService reads.</summary>
internal sealed class PhoneBackupFolder
{
    private readonly object _sync = new();
    private readonly string _data, _tmp;
    private readonly bool _history;
    private readonly BackupMode _mode;
    private readonly HashSet<string> _listed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _hashes = new(StringComparer.OrdinalIgnoreCase);
    private int _copied, _versioned, _unchanged;
    private long _bytes;

    public PhoneBackupFolder(string folder, string name, Guid? jobId, BackupMode mode)
    {
        // Only two modes are accepted: Current, which keeps replaced files under the history
        // folder, and Mirror, which keeps one restore point.
        if (mode is not (BackupMode.Current or BackupMode.Mirror))
            throw new InvalidOperationException($"La modalità \"{BackupModes.Name(mode)}\" non è disponibile per i telefoni.");
        Folder = folder;
        _mode = mode;
        _history = mode == BackupMode.Current;
        _data = Path.Combine(folder, _history ? BackupLayout.CurrentDir : BackupLayout.MirrorDir);
        _tmp = Path.Combine(folder, ".ricezione");
        Directory.CreateDirectory(folder);
        // Without jobId, the job id already stored in the folder is kept. A new one is made only
        // when none exists.
        BackupLayout.WriteInfo(folder, new BackupInfo { JobId = jobId ?? BackupLayout.ReadInfo(folder)?.JobId ?? Guid.NewGuid(), JobName = name, Mode = mode });
        Stamp = BackupLayout.NewStamp(folder);
    }

    public string Folder { get; }
    public string Stamp { get; }

    /// <summary>"DCIM/Camera/a.jpg" → "DCIM\Camera\a.jpg".</summary>
    public static string? Rel(string phonePath)
    {
        var parts = phonePath.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? null : string.Join('\\', parts.Select(Fmt.SafeFileName));
    }

    /// <summary>True when the file must be copied.</summary>
    public bool NeedsCopy(string phonePath, long size, DateTime mtimeUtc)
    {
        lock (_sync)
        {
            // Each path is listed once. A duplicate or an unusable path returns false and is not
            // counted.
            if (Rel(phonePath) is not { } rel || !_listed.Add(rel)) return false;
            var f = new FileInfo(Disk(rel));
            // Unchanged means the same length and the same write time as the copy already in the
            // data folder.
            if (f.Exists && f.Length == size && FileOps.SameTime(f.LastWriteTimeUtc, mtimeUtc)) { _unchanged++; return false; }
            return true;
        }
    }

    public async Task<string> SaveAsync(string phonePath, Stream source, long size, DateTime mtimeUtc, CancellationToken ct)
    {
        var rel = Rel(phonePath) ?? throw new IOException("Percorso non valido: " + phonePath);
        Directory.CreateDirectory(_tmp);
        var tmp = Path.Combine(_tmp, Guid.NewGuid().ToString("N"));
        try
        {
            long len = 0;
            string hash;
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            await using (var f = File.Create(tmp))
            {
                var buf = new byte[81920];
                int n;
                // Reading stops as soon as more than size bytes arrive, so an overlong body fails
                // without being read in full. For example, with size 100 a first read of 200 stops
                // at len 200.
                while (len <= size && (n = await source.ReadAsync(buf, ct)) > 0)
                {
                    sha.AppendData(buf, 0, n);
                    await f.WriteAsync(buf.AsMemory(0, n), ct);
                    len += n;
                }
                hash = Convert.ToHexStringLower(sha.GetHashAndReset());
            }
            // A short or overlong body throws here, before the data folder is touched, and finally
            // removes the temp file.
            if (len != size) throw new IOException($"{phonePath}: ricevuti {len} byte invece di {size}.");
            lock (_sync)
            {
                var target = Disk(rel);
                // In Current mode the replaced file moves to the history folder under this
                // session's stamp before the new one takes its place.
                if (File.Exists(target) && _history)
                {
                    var old = Path.Combine(Folder, BackupLayout.HistoryDir, Stamp, BackupLayout.ToDisk(rel));
                    Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                    File.Move(target, old, true);
                    _versioned++;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(tmp, target, true);
                File.SetLastWriteTimeUtc(target, mtimeUtc);
                _hashes[rel] = hash;
                _copied++;
                _bytes += size;
            }
            return hash;
        }
        finally { File.Delete(tmp); }
    }

    /// <summary>Writes the restore point (Mirror: the only one); unlisted files in inScope (null: all) count as missing.</summary>
    public UsbBackupResult Finish(Func<string, bool>? inScope = null)
    {
        lock (_sync)
        {
            var prev = BackupLayout.Stamps(Folder).LastOrDefault() is { } s
                ? JsonFile.Read<Manifest?>(BackupLayout.ManifestPath(Folder, s), () => null)?.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase)
                : null;
            var files = new List<ManifestFile>();
            var missing = 0;
            if (Directory.Exists(_data))
                foreach (var path in Directory.EnumerateFiles(_data, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    var rel = Path.GetRelativePath(_data, path).Replace(Path.DirectorySeparatorChar, '\\');
                    var fi = new FileInfo(path);
                    // A file on disk that the phone did not list counts as missing. Mirror deletes
                    // it, while Current keeps it in the manifest.
                    if (!_listed.Contains(rel) && (inScope is null || inScope(rel)))
                    {
                        missing++;
                        if (!_history) { fi.Delete(); continue; }
                    }
                    // The hash is reused from this session, or from the previous manifest when
                    // size and time match exactly. Otherwise the file is read again.
                    var hash = _hashes.GetValueOrDefault(rel)
                        ?? (prev is not null && prev.TryGetValue(rel, out var p) && p.Size == fi.Length && p.MtimeUtc == fi.LastWriteTimeUtc
                            ? p.Hash : FileOps.Hash(path));
                    files.Add(new ManifestFile { Path = rel, Size = fi.Length, MtimeUtc = fi.LastWriteTimeUtc, Hash = hash });
                }
            BackupLayout.WriteManifest(Folder, new Manifest { Stamp = Stamp, Mode = _mode, CreatedUtc = DateTime.UtcNow, Files = files });
            // The manifest is written before the other restore points are dropped.
            if (!_history) MirrorMode.DropOthers(Folder, Stamp);
            if (Directory.Exists(_tmp)) Directory.Delete(_tmp, true);
            // Failed counts the listed files that were neither unchanged nor saved.
            return new UsbBackupResult(_copied, _versioned, _unchanged, missing, _listed.Count - _unchanged - _copied, _bytes, Stamp, Folder);
        }
    }

    private string Disk(string rel) => Path.Combine(_data, BackupLayout.ToDisk(rel));
}
