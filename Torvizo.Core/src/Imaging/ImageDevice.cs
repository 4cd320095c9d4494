using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Recovery;
using Torvizo.Core.Security;

namespace Torvizo.Core.Imaging;

/// <summary>L'intestazione di un set d'immagine.</summary>
public sealed class ImageHeader
{
    /// <summary>"disk" o "volume".</summary>
    public string Kind { get; set; } = "disk";
    public long Length { get; set; }
    public int BlockSize { get; set; }
    public ChainSetType SetType { get; set; }
    public string? BaseStamp { get; set; }
    public bool Encrypted { get; set; }
    /// <summary>Prefisso (base64) dei nonce AES-GCM.</summary>
    public string Nonce { get; set; } = "";
    internal long Blocks => (Length + BlockSize - 1) / BlockSize;
}

/// <summary>
/// Set Immagini/&lt;stamp&gt;.tvimg: "TVI1", lunghezza e JSON dell'intestazione, i blocchi salvati (Brotli se conviene, poi
/// AES-GCM), la tabella (numero, posizione, lunghezza, tipo, SHA-256 in chiaro), posizione e voci della tabella.
/// </summary>
internal static class ImageStore
{
    public const byte Raw = 0, Brotli = 1, Zero = 2;
    public static readonly byte[] Magic = "TVI1"u8.ToArray();

    public static string PathOf(string jobFolder, string stamp) => Path.Combine(jobFolder, BackupLayout.ImagesDir, stamp + ".tvimg");

    /// <summary>Il punto e quelli da cui dipende, fino al set completo.</summary>
    public static List<string> Chain(string jobFolder, string stamp)
    {
        var list = new List<string>();
        for (string? s = stamp; s is not null; s = BackupLayout.ReadManifest(jobFolder, s).BaseStamp) list.Add(s);
        return list;
    }

    public static bool HasChain(string jobFolder, string stamp)
    {
        try { return Chain(jobFolder, stamp).All(s => File.Exists(PathOf(jobFolder, s))); }
        catch (InvalidOperationException) { return false; }
    }
}

internal sealed class ImageWriter : IDisposable
{
    private readonly BinaryWriter _w;
    private readonly AesGcm? _gcm;
    private readonly bool _compress;
    private readonly byte[] _prefix = RandomNumberGenerator.GetBytes(8), _packed, _cipher;
    private readonly BinaryWriter _table = new(new MemoryStream());
    private int _count;

    public ImageWriter(string path, ImageHeader h, byte[]? key, bool compress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        (_gcm, _compress, _packed, _cipher) = (key is null ? null : new AesGcm(key, Gcm.Tag), compress, new byte[h.BlockSize], new byte[h.BlockSize + Gcm.Tag]);
        (h.Encrypted, h.Nonce) = (key is not null, Convert.ToBase64String(_prefix));
        var json = JsonSerializer.SerializeToUtf8Bytes(h, JsonFile.Options);
        _w = new BinaryWriter(File.Create(path));
        _w.Write(ImageStore.Magic);
        _w.Write(json.Length);
        _w.Write(json);
    }

    /// <summary>Restituisce i byte scritti.</summary>
    public int Add(long index, ReadOnlySpan<byte> data, byte[] hash)
    {
        var type = data.IndexOfAnyExcept((byte)0) < 0 ? ImageStore.Zero : ImageStore.Raw;
        if (type == ImageStore.Zero) data = [];
        else if (_compress && BrotliEncoder.TryCompress(data, _packed, out var n, 1, 22) && n < data.Length)
        {
            type = ImageStore.Brotli;
            data = _packed.AsSpan(0, n);
        }
        if (_gcm is not null && data.Length > 0)
        {
            _gcm.Encrypt(Gcm.Nonce(_prefix, (uint)index), data, _cipher.AsSpan(0, data.Length), _cipher.AsSpan(data.Length, Gcm.Tag));
            data = _cipher.AsSpan(0, data.Length + Gcm.Tag);
        }
        _table.Write(index);
        _table.Write(_w.BaseStream.Position);
        _table.Write(data.Length);
        _table.Write(type);
        _table.Write(hash);
        _count++;
        _w.Write(data);
        return data.Length;
    }

    public void Dispose()
    {
        var at = _w.BaseStream.Position;
        _w.Write(((MemoryStream)_table.BaseStream).ToArray());
        _w.Write(at);
        _w.Write(_count);
        _w.Dispose();
        _gcm?.Dispose();
    }
}

/// <summary>Un punto d'immagine come dispositivo: i blocchi della catena fino a quel punto, decifrati e controllati.</summary>
public sealed class ImageDevice : BlockDevice
{
    private readonly List<FileStream> _files = [];
    private readonly Entry?[] _map = [];
    private readonly AesGcm? _gcm;
    private long _cachedIndex = -1;
    private byte[] _cached = [];

    public ImageDevice(BackupLocation location, string stamp, string? password)
    {
        var folder = location.JobFolder;
        try
        {
            // Dal punto al completo: vale la prima voce trovata per ogni blocco.
            foreach (var path in ImageStore.Chain(folder, stamp).Select(s => ImageStore.PathOf(folder, s)))
            {
                if (!File.Exists(path)) throw new InvalidOperationException($"Manca il file {Path.GetFileName(path)} dell'immagine.");
                var f = File.OpenRead(path);
                _files.Add(f);
                var r = new BinaryReader(f);
                if (!r.ReadBytes(ImageStore.Magic.Length).AsSpan().SequenceEqual(ImageStore.Magic)) throw new InvalidDataException($"{path} non è un'immagine di Torvizo.");
                var h = JsonSerializer.Deserialize<ImageHeader>(r.ReadBytes(r.ReadInt32()), JsonFile.Options)!;
                if (_files.Count == 1) (Header, _map) = (h, new Entry?[h.Blocks]);
                f.Position = f.Length - 12;
                var (at, count) = (r.ReadInt64(), r.ReadInt32());
                f.Position = at;
                for (var k = 0; k < count; k++)
                {
                    var i = r.ReadInt64();
                    var e = new Entry(f, h, r.ReadInt64(), r.ReadInt32(), r.ReadByte(), r.ReadBytes(32));
                    if (i < _map.Length) _map[i] ??= e;
                }
            }
            if (_map.Any(e => e?.H.Encrypted == true))
                _gcm = new AesGcm(ChainStore.Key(folder, password)
                    ?? throw new InvalidOperationException($"Mancano i dati della chiave dell'immagine cifrata ({BackupLayout.InfoFile})."), Gcm.Tag);
        }
        catch { Dispose(); throw; }
    }

    public ImageHeader Header { get; } = new();
    public override long Length => Header.Length;

    public byte[] ReadBytes(long offset, int count)
    {
        var b = new byte[count];
        return b[..Read(offset, b)];
    }

    /// <summary>I blocchi danneggiati o mancanti (vuoto: integra).</summary>
    public List<string> Verify(IProgress<(long, long)> progress, CancellationToken ct)
    {
        var problems = new List<string>();
        for (long i = 0; i < _map.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            try { Block(i); }
            catch (InvalidDataException e) { problems.Add(e.Message); }
            progress.Report((Math.Min(Length, (i + 1) * Header.BlockSize), Length));
        }
        return problems;
    }

    internal byte[] HashOf(long index) => _map[index]?.Hash ?? [];

    protected override int ReadAligned(long offset, Span<byte> buffer)
    {
        for (var done = 0; done < buffer.Length;)
        {
            var pos = offset + done;
            var block = Block(pos / Header.BlockSize);
            var from = (int)(pos % Header.BlockSize);
            var n = Math.Min(block.Length - from, buffer.Length - done);
            block.AsSpan(from, n).CopyTo(buffer[done..]);
            done += n;
        }
        return buffer.Length;
    }

    private byte[] Block(long i)
    {
        if (i == _cachedIndex) return _cached;
        var data = new byte[(int)Math.Min(Header.BlockSize, Length - i * Header.BlockSize)];
        var e = _map[i];
        try
        {
            if (e is { Type: not ImageStore.Zero })
            {
                var stored = new byte[e.Len];
                e.F.Position = e.At;
                e.F.ReadExactly(stored);
                if (e.H.Encrypted)
                {
                    var plain = new byte[Math.Max(0, stored.Length - Gcm.Tag)];
                    _gcm!.Decrypt(Gcm.Nonce(Convert.FromBase64String(e.H.Nonce), (uint)i), stored.AsSpan(0, plain.Length), stored.AsSpan(plain.Length), plain);
                    stored = plain;
                }
                if (e.Type == ImageStore.Brotli) BrotliDecoder.TryDecompress(stored, data, out _);
                else stored.AsSpan(0, Math.Min(stored.Length, data.Length)).CopyTo(data);
            }
        }
        catch (Exception x) when (x is CryptographicException or ArgumentException or IOException) { e = null; }
        if (e is null || !SHA256.HashData(data).AsSpan().SequenceEqual(e.Hash))
            throw new InvalidDataException($"Blocco {i} (offset {i * Header.BlockSize}) danneggiato o mancante.");
        (_cachedIndex, _cached) = (i, data);
        return data;
    }

    public override void Dispose()
    {
        _files.ForEach(f => f.Dispose());
        _gcm?.Dispose();
    }

    private sealed record Entry(FileStream F, ImageHeader H, long At, int Len, byte Type, byte[] Hash);
}

/// <summary>Scrive un'immagine su un disco o una partizione.</summary>
public static class ImageRestorer
{
    public static void Restore(ImageDevice img, DiskTargetWriter writer, IProgress<(long, long)> progress, CancellationToken ct) =>
        Copy(img, writer, (d, t) => progress.Report((d, t)), ct);

    /// <summary>Copia source all'inizio di writer; rifiuta una destinazione più piccola.</summary>
    internal static void Copy(BlockDevice source, DiskTargetWriter writer, Action<long, long> report, CancellationToken ct)
    {
        if (writer.Length < source.Length)
            throw new InvalidOperationException($"La destinazione ({Fmt.Bytes(writer.Length)}) è più piccola dei dati da scrivere ({Fmt.Bytes(source.Length)}).");
        var buf = new byte[1 << 20];
        for (long at = 0; at < source.Length;)
        {
            ct.ThrowIfCancellationRequested();
            var n = source.Read(at, buf);
            writer.Write(at, buf.AsSpan(0, n));
            report(at += n, source.Length);
        }
    }
}
