using System.IO.Compression;
using System.Security.Cryptography;
using Torvizo.Core.Backup;
using Torvizo.Core.Security;

namespace Torvizo.Core.Storage;

/// <summary>
/// I dati di un set: formato Folder in Set/&lt;stamp&gt;/&lt;percorso&gt;, i file come sono; formato Zip in
/// Set/&lt;stamp&gt;.zip, una voce per percorso (separatore '/'), compressa se richiesto. Cifrato: il contenuto di
/// ogni file o voce passa da EncryptStream; nello ZIP viene compresso (deflate) prima di essere cifrato.
/// </summary>
public static class SetStore
{
    public static string PathOf(string setsDir, string stamp, StorageFormat format) =>
        Path.Combine(setsDir, format == StorageFormat.Zip ? stamp + ".zip" : stamp);

    public static bool Exists(string setsDir, string stamp, StorageFormat format) =>
        format == StorageFormat.Zip ? File.Exists(PathOf(setsDir, stamp, format)) : Directory.Exists(PathOf(setsDir, stamp, format));

    /// <summary>
    /// This removes both the ZIP and the folder form, whichever exist, so the caller need not know
    /// the format.
    /// </summary>
    public static void Delete(string setsDir, string stamp)
    {
        var zip = PathOf(setsDir, stamp, StorageFormat.Zip);
        if (File.Exists(zip)) File.Delete(zip);
        var dir = PathOf(setsDir, stamp, StorageFormat.Folder);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>key null: set non cifrato; l'archivio ZIP si apre una volta e resta in sets.</summary>
    public static Stream OpenRead(string setsDir, string stamp, StorageFormat format, byte[]? key, string rel, OpenSets sets)
    {
        var path = PathOf(setsDir, stamp, format);
        if (format == StorageFormat.Folder)
        {
            var fs = File.OpenRead(Path.Combine(path, BackupLayout.ToDisk(rel)));
            return key is null ? fs : new DecryptStream(fs, key);
        }
        // Archives are cached by path in sets, which owns them and disposes them.
        if (!sets.TryGetValue(path, out var zip)) sets[path] = zip = ZipFile.OpenRead(path);
        var s = (zip.GetEntry(EntryName(rel)) ?? throw new FileNotFoundException($"{rel} manca nell'archivio {stamp}.zip")).Open();
        // Encrypted entries are stored uncompressed and hold deflate output inside the cipher, so
        // reading decrypts first and then inflates.
        return key is null ? s : new DeflateStream(new DecryptStream(s, key), CompressionMode.Decompress);
    }

    internal static string EntryName(string rel) => rel.Replace('\\', '/');
}

/// <summary>Gli archivi dei set aperti durante una verifica o un ripristino.</summary>
public sealed class OpenSets : Dictionary<string, ZipArchive>, IDisposable
{
    public void Dispose() { foreach (var z in Values) z.Dispose(); }
}

public sealed class SetWriter : IDisposable
{
    private readonly string _root;
    private readonly ZipArchive? _zip;
    private readonly byte[]? _key;
    private readonly CompressionLevel _level;

    public SetWriter(string setsDir, string stamp, StorageFormat format, bool compress, byte[]? key)
    {
        _root = SetStore.PathOf(setsDir, stamp, format);
        _key = key;
        _level = compress ? CompressionLevel.Optimal : CompressionLevel.NoCompression;
        // For Zip only setsDir is created, since the set itself is a single archive file.
        Directory.CreateDirectory(format == StorageFormat.Zip ? setsDir : _root);
        if (format == StorageFormat.Zip) _zip = ZipFile.Open(_root, ZipArchiveMode.Create);
    }

    public (string Hash, long Size) Add(string rel, Stream source, DateTime mtimeUtc)
    {
        Stream dst;
        string? file = null;
        if (_zip is null)
        {
            file = Path.Combine(_root, BackupLayout.ToDisk(rel));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            dst = File.Create(file);
            if (_key is not null) dst = new EncryptStream(dst, _key);
        }
        else
        {
            // Encrypted entries skip ZIP compression because the content is deflated before it is
            // encrypted.
            var entry = _zip.CreateEntry(SetStore.EntryName(rel), _key is null ? _level : CompressionLevel.NoCompression);
            var local = mtimeUtc.ToLocalTime();
            // ZIP timestamps cover only the years 1980 to 2107. Outside that range the entry keeps
            // its default time.
            if (local.Year is >= 1980 and <= 2107) entry.LastWriteTime = local;
            dst = entry.Open();
            if (_key is not null) dst = new DeflateStream(new EncryptStream(dst, _key), _level);
        }
        // Hash and size are taken from the source bytes, before compression or encryption.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        var buf = new byte[81920];
        // Disposing dst flushes deflate, seals the last encrypted block and closes the file or
        // entry, all before the time is set.
        using (dst)
            for (int n; (n = source.Read(buf)) > 0; size += n) { hash.AppendData(buf, 0, n); dst.Write(buf, 0, n); }
        // Only unencrypted folder files get the source time. Encrypted files keep the time they
        // were written.
        if (file is not null && _key is null) File.SetLastWriteTimeUtc(file, mtimeUtc);
        return (Convert.ToHexStringLower(hash.GetHashAndReset()), size);
    }

    public void Dispose() => _zip?.Dispose();
}
