using System.Security.Cryptography;

namespace Torvizo.Core.Security;

/// <summary>
/// Formato cifrato: "TVZ1", 8 byte casuali di nonce, poi blocchi AES-GCM di 64 KiB (testo + 16 byte di tag).
/// Il nonce di ogni blocco è quello casuale più il numero del blocco; solo l'ultimo blocco, sempre più corto
/// di 64 KiB (anche vuoto), è autenticato come finale: blocchi tolti, scambiati o troncati non si decifrano.
/// </summary>
internal static class Gcm
{
    /// <summary>
    /// A stored block is at most 65,536 + 16 = 65,552 bytes, and a full 64 KiB plaintext block
    /// fills it exactly.
    /// </summary>
    public const int Chunk = 64 * 1024, Tag = 16;
    public static readonly byte[] Magic = "TVZ1"u8.ToArray();

    /// <summary>
    /// The 8-byte prefix fills bytes 0–7 and the counter fills bytes 8–11 big-endian, so counter 3
    /// ends the nonce with 00 00 00 03.
    /// </summary>
    public static byte[] Nonce(byte[] prefix, uint counter)
    {
        var n = new byte[12];
        prefix.CopyTo(n, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n.AsSpan(8), counter);
        return n;
    }
}

public abstract class SequentialStream : Stream
{
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    /// <summary>
    /// Flush pushes nothing. A partial block is written only when it fills and more data follows,
    /// or on Dispose.
    /// </summary>
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// The array overloads forward to the span ones, so subclasses override only those.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
    public override int Read(Span<byte> buffer) => throw new NotSupportedException();
    public override void Write(ReadOnlySpan<byte> buffer) => throw new NotSupportedException();
}

/// <summary>Dispose scrive l'ultimo blocco e chiude output.</summary>
public sealed class EncryptStream : SequentialStream
{
    private readonly Stream _out;
    private readonly AesGcm _gcm;
    private readonly byte[] _prefix = RandomNumberGenerator.GetBytes(8), _buf = new byte[Gcm.Chunk], _cipher = new byte[Gcm.Chunk + Gcm.Tag];
    private int _len;
    private uint _counter;
    private bool _closed;

    public EncryptStream(Stream output, byte[] key)
    {
        _out = output;
        _gcm = new AesGcm(key, Gcm.Tag);
        _out.Write(Gcm.Magic);
        _out.Write(_prefix);
    }

    public override bool CanRead => false;
    public override bool CanWrite => true;

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        while (buffer.Length > 0)
        {
            // A full buffer is sealed only when more bytes arrive. This lets Dispose still seal it
            // as non-final and follow it with an empty final block.
            if (_len == Gcm.Chunk) Seal(false);
            var n = Math.Min(buffer.Length, Gcm.Chunk - _len);
            buffer[..n].CopyTo(_buf.AsSpan(_len));
            _len += n;
            buffer = buffer[n..];
        }
    }

    private void Seal(bool final)
    {
        // The associated data byte is 1 for the final block and 0 otherwise, so a non-final block
        // cannot pass as the end.
        _gcm.Encrypt(Gcm.Nonce(_prefix, _counter++), _buf.AsSpan(0, _len), _cipher.AsSpan(0, _len), _cipher.AsSpan(_len, Gcm.Tag), [final ? (byte)1 : (byte)0]);
        _out.Write(_cipher, 0, _len + Gcm.Tag);
        _len = 0;
    }

    protected override void Dispose(bool disposing)
    {
        // _closed keeps a second Dispose from writing another final block.
        if (disposing && !_closed)
        {
            _closed = true;
            if (_len == Gcm.Chunk) Seal(false);
            Seal(true);
            _gcm.Dispose();
            _out.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>Dati alterati o troncati danno InvalidDataException.</summary>
public sealed class DecryptStream : SequentialStream
{
    private readonly Stream _in;
    private readonly AesGcm _gcm;
    private readonly byte[] _prefix = new byte[8], _plain = new byte[Gcm.Chunk], _cipher = new byte[Gcm.Chunk + Gcm.Tag];
    private int _pos, _len;
    private uint _counter;
    private bool _final;

    public DecryptStream(Stream input, byte[] key)
    {
        _in = input;
        _gcm = new AesGcm(key, Gcm.Tag);
        var head = new byte[4];
        // Fewer than 12 header bytes, or a different magic, count as foreign data.
        if (_in.ReadAtLeast(head, 4, false) < 4 || !head.AsSpan().SequenceEqual(Gcm.Magic) || _in.ReadAtLeast(_prefix, 8, false) < 8)
            throw new InvalidDataException("Il file non è un dato cifrato da Torvizo.");
    }

    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override int Read(Span<byte> buffer)
    {
        // This loops because a block can hold no plaintext. The empty final block returns 0 only
        // after its tag has been checked.
        while (_pos == _len)
        {
            if (_final) return 0;
            Next();
        }
        var n = Math.Min(buffer.Length, _len - _pos);
        _plain.AsSpan(_pos, n).CopyTo(buffer);
        _pos += n;
        return n;
    }

    private void Next()
    {
        // Only a read shorter than a full stored block marks the final block. A stream that ends
        // right after a full block then gives 0 bytes and fails as truncated.
        var n = _in.ReadAtLeast(_cipher, _cipher.Length, false);
        if (n < Gcm.Tag) throw new InvalidDataException("Dato cifrato troncato.");
        var final = n < _cipher.Length;
        var len = n - Gcm.Tag;
        try
        {
            _gcm.Decrypt(Gcm.Nonce(_prefix, _counter++), _cipher.AsSpan(0, len), _cipher.AsSpan(len, Gcm.Tag), _plain.AsSpan(0, len), [final ? (byte)1 : (byte)0]);
        }
        catch (CryptographicException)
        {
            throw new InvalidDataException("Dato cifrato danneggiato o troncato.");
        }
        (_final, _len, _pos) = (final, len, 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _gcm.Dispose(); _in.Dispose(); }
        base.Dispose(disposing);
    }
}
