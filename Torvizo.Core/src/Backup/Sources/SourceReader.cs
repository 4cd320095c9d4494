using System.IO.Enumeration;
using Torvizo.Core.Common;

namespace Torvizo.Core.Backup.Sources;

/// <summary>Rel: il percorso nel backup ('\').</summary>
public sealed record SourceFile(string Rel, string FullPath, long Size, DateTime MtimeUtc);

public sealed class SourceScan
{
    /// <summary>Cartella principale nel backup → sorgente.</summary>
    public Dictionary<string, string> Tops { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<SourceFile> Files { get; } = [];
    public List<string> Directories { get; } = [];
    /// <summary>Diventano avvisi.</summary>
    public List<string> Errors { get; } = [];
}

public static class SourceReader
{
    private static readonly string[] SystemNames =
        ["$RECYCLE.BIN", "System Volume Information", "pagefile.sys", "hiberfil.sys", "swapfile.sys", "Thumbs.db", "desktop.ini", "Temp", "~$*", "*.tmp"];

    /// <summary>Nomi principali uguali prendono " (2)", " (3)"; readRoot: la copia shadow.</summary>
    public static SourceScan Scan(BackupJob job, CancellationToken ct, Func<string, string>? readRoot = null)
    {
        var scan = new SourceScan();
        foreach (var source in job.Sources)
        {
            ct.ThrowIfCancellationRequested();
            var full = Path.TrimEndingDirectorySeparator(source);
            // A drive root has no file name. "D:\" becomes "D".
            var name = Fmt.SafeFileName(Path.GetFileName(full) is { Length: > 0 } n ? n : full.TrimEnd(':', '\\', '/'));
            var top = name;
            // Tops ignores case, so "docs" and "Docs" also clash. The second gets "Docs (2)".
            for (var i = 2; scan.Tops.ContainsKey(top); i++) top = $"{name} ({i})";
            // Reads may go through readRoot, while Tops keeps the original source path.
            var real = readRoot?.Invoke(full) ?? full;
            if (File.Exists(real))
            {
                var fi = new FileInfo(real);
                // An excluded single-file source is left out of Tops entirely.
                if (!Excluded(job, fi.Name, fi.Attributes, fi.Length))
                {
                    scan.Tops[top] = source;
                    scan.Files.Add(new SourceFile(top, fi.FullName, fi.Length, fi.LastWriteTimeUtc));
                }
            }
            else if (Directory.Exists(real))
            {
                scan.Tops[top] = source;
                scan.Directories.Add(top);
                Walk(job, new DirectoryInfo(real), top, scan, ct);
            }
            else scan.Errors.Add($"Sorgente non trovata: {source}");
        }
        return scan;
    }

    private static void Walk(BackupJob job, DirectoryInfo dir, string rel, SourceScan scan, CancellationToken ct)
    {
        FileSystemInfo[] entries;
        // An unreadable folder becomes an error. SyncMode uses these errors to suppress deletions.
        try { entries = dir.GetFileSystemInfos(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { scan.Errors.Add($"{dir.FullName}: {e.Message}"); return; }
        // Sorted so that the scan order is stable between runs.
        foreach (var e in entries.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var childRel = rel + "\\" + e.Name;
            if (e is DirectoryInfo d)
            {
                // Giunzioni non seguite: si uscirebbe dalla sorgente o si girerebbe in tondo.
                if (d.LinkTarget is not null || Excluded(job, d.Name, d.Attributes, 0)) continue;
                scan.Directories.Add(childRel);
                Walk(job, d, childRel, scan, ct);
            }
            else if (e is FileInfo f && f.LinkTarget is null && !Excluded(job, f.Name, f.Attributes, f.Length))
                scan.Files.Add(new SourceFile(childRel, f.FullName, f.Length, f.LastWriteTimeUtc));
        }
    }

    private static bool Excluded(BackupJob job, string name, FileAttributes attrs, long size)
    {
        // Directories are passed size 0, so the size limit never excludes them.
        if (job.MaxFileSizeBytes is { } max && size > max) return true;
        if (job.ExcludePatterns.Any(p => Matches(p, name))) return true;
        return job.ExcludeSystemAndTemp && (attrs.HasFlag(FileAttributes.System) || SystemNames.Any(p => Matches(p, name)));
    }

    public static bool Matches(string pattern, string name) => FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true);
}
