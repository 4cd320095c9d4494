using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Torvizo.Core.Backup;

internal static class FileOps
{
    public const string PartSuffix = ".tvzpart";

    public static string Hash(string path)
    {
        // The share flags let files that other processes have open still be read.
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Hash(s);
    }

    public static string Hash(Stream s) => Convert.ToHexStringLower(SHA256.HashData(s));

    /// <summary>Via un file temporaneo; con expectHash un contenuto diverso non arriva mai in dest.</summary>
    public static string Write(Stream data, string dest, DateTime mtimeUtc, CancellationToken ct, string? expectHash = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The temporary file sits next to dest, so the final move stays on the same volume.
        var tmp = dest + PartSuffix;
        try
        {
            string hash;
            using (var output = File.Create(tmp))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = data.Read(buf)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    sha.AppendData(buf, 0, n);
                    output.Write(buf, 0, n);
                }
                hash = Convert.ToHexStringLower(sha.GetHashAndReset());
            }
            // A mismatch throws before the move, and the catch then deletes the temporary file.
            if (expectHash is not null && hash != expectHash) throw new IOException("il contenuto non corrisponde a quello salvato");
            // The mtime is set before the move, so dest never appears with the wrong time.
            File.SetLastWriteTimeUtc(tmp, mtimeUtc);
            File.Move(tmp, dest, true);
            return hash;
        }
        catch { File.Delete(tmp); throw; }
    }

    public static string Copy(string src, string dest, bool verify, CancellationToken ct)
    {
        string hash;
        using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            hash = Write(input, dest, File.GetLastWriteTimeUtc(src), ct);
        // Verification rereads dest from disk and compares it with the hash computed while
        // writing.
        if (verify && Hash(dest) != hash) throw new IOException("la copia riletta non corrisponde all'originale");
        return hash;
    }

    public static void Move(string src, string dest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Move(src, dest, true);
    }

    /// <summary>2 secondi di tolleranza (FAT).</summary>
    public static bool SameTime(DateTime a, DateTime b) => Math.Abs((a - b).TotalSeconds) < 2;

    public static Dictionary<string, string> List(string root)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(root)) return d;
        foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            d[Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '\\')] = f;
        return d;
    }

    /// <summary>Toglie anche quelle vuote che non ci sono più.</summary>
    public static void SyncDirs(string root, IEnumerable<string> keep)
    {
        var set = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
        foreach (var d in set) Directory.CreateDirectory(Path.Combine(root, BackupLayout.ToDisk(d)));
        // Longest paths come first, so children are removed before their parents are checked for
        // emptiness.
        foreach (var d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
            if (!set.Contains(Path.GetRelativePath(root, d).Replace(Path.DirectorySeparatorChar, '\\')) && !Directory.EnumerateFileSystemEntries(d).Any())
                Directory.Delete(d);
    }

    /// <summary>Restituisce l'ultima tolta.</summary>
    public static string? PurgeStamps(string dir, DateTime cutoffUtc)
    {
        string? last = null;
        if (!Directory.Exists(dir)) return null;
        // Names that do not parse as stamps, and stamps at or after the cutoff, are kept. Ordinal
        // order makes the returned value the last deleted in that order.
        foreach (var d in Directory.GetDirectories(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal))
        {
            if (!DateTime.TryParseExact(d, BackupLayout.StampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) || t >= cutoffUtc) continue;
            Directory.Delete(Path.Combine(dir, d!), true);
            last = d;
        }
        return last;
    }

    /// <summary>Una copia dove il file system non permette il collegamento.</summary>
    public static void LinkOrCopy(string existing, string dest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The two APIs take their arguments in opposite order.
        var ok = OperatingSystem.IsWindows() ? CreateHardLinkW(dest, existing, 0) : link(existing, dest) == 0;
        if (ok) return;
        // In the fallback copy the mtime is carried over, to match a link.
        File.Copy(existing, dest, true);
        File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(existing));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string newName, string existing, nint security);
}
