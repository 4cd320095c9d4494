namespace Torvizo.Core.Rescue;

public sealed record FileRescueResult(int Copied, int Failed, long Bytes, List<string> Errors);

public static class FileRescue
{
    /// <summary>Un file illeggibile non ferma gli altri; quelli già presenti uguali si saltano.</summary>
    public static FileRescueResult Copy(IReadOnlyList<string> folders, string target, IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        var files = new List<(string From, string To, long Size)>();
        var errors = new List<string>();
        // Case-insensitive, so two sources with the same name become "name", "name (2)", "name
        // (3)".
        var dests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            var root = Path.TrimEndingDirectorySeparator(folder);
            // A drive root such as "D:\" has no file name, so it becomes "D".
            var name = Path.GetFileName(root) is { Length: > 0 } n ? n : root.TrimEnd(':', '\\', '/');
            var dest = Path.Combine(target, name);
            for (var k = 2; !dests.Add(dest); k++) dest = Path.Combine(target, $"{name} ({k})");
            // A target inside the source would be copied into itself while it is being enumerated.
            // The comparison is case-sensitive.
            if (Path.GetFullPath(dest).StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar))
                throw new InvalidOperationException($"La destinazione è dentro la cartella da copiare: {folder}");
            // AttributesToSkip = 0 includes hidden and system files, which are skipped by default.
            // Unreadable folders are passed over silently.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", opts))
                files.Add((f.FullName, Path.Combine(dest, Path.GetRelativePath(root, f.FullName)), f.Length));
        }
        long total = files.Sum(f => f.Size), done = 0, bytes = 0;
        var copied = 0;
        foreach (var (from, to, size) in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var existing = new FileInfo(to);
                // Same size and same modification time means the file is skipped. Skipped files
                // still count as copied and add to bytes.
                if (!existing.Exists || existing.Length != size || existing.LastWriteTimeUtc != File.GetLastWriteTimeUtc(from))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Copy(from, to, true);
                    // The source's modification time is copied so the next run sees the file as
                    // unchanged.
                    File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
                }
                copied++;
                bytes += size;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { errors.Add($"{from}: {e.Message}"); }
            // Progress advances past failed files too, so it always ends at total.
            done += size;
            progress?.Report((done, total));
        }
        return new FileRescueResult(copied, errors.Count, bytes, errors);
    }
}
