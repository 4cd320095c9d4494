using System.Text;
using DiscUtils;
using DiscUtils.Fat;
using DiscUtils.Ntfs;
using Torvizo.Core.Recovery;

namespace Torvizo.Tests;

/// <summary>Per ogni settore, quante letture falliranno ancora.</summary>
internal sealed class FailingDevice(byte[] data, Dictionary<long, int> failures) : StreamDevice(new MemoryStream(data))
{
    protected override int ReadAligned(long offset, Span<byte> buffer)
    {
        foreach (var (sector, left) in failures)
            if (left > 0 && sector >= offset && sector < offset + buffer.Length)
            {
                failures[sector] = left - 1;
                throw new IOException("Errore CRC");
            }
        return base.ReadAligned(offset, buffer);
    }
}

public class RecoveryTests
{
    private static readonly byte[] Lost = Content(20000, 5), Kept = Content(3000, 7);

    private static byte[] Content(int n, int seed) => Enumerable.Range(0, n).Select(i => (byte)(i * seed + i / 251)).ToArray();

    [Fact]
    public void DiskImager_RetriesThenReadsBySector_ZeroFillsAndRecordsBadSectors()
    {
        const int Bad = (2 << 20) + 512;
        var data = Content(3 << 20, 3);
        var device = new FailingDevice(data, new() { [(1 << 20) + 4096] = 1, [Bad] = int.MaxValue });
        using var copy = new MemoryStream();

        var r = DiskImager.Copy(device, copy, null, default, retries: 1, slowThresholdMs: 60_000);

        Assert.Equal([Bad], r.BadSectorOffsets);
        Array.Clear(data, Bad, 512);
        Assert.Equal(data, copy.ToArray());
        Assert.Equal((3L << 20, false), (r.BytesRead, r.Cancelled));
        Assert.True(DiskImager.Copy(device, null, null, new CancellationToken(true)).Cancelled);
    }

    [Fact]
    public void Fat32_DeletedFileFoundAndExtractedIntact_ThenWithoutTheEndOfItsLongNameUnderIts83Name()
    {
        using var tmp = new TempDir();
        using var img = new FileStream(tmp.Sub("fat.img"), FileMode.Create);
        img.SetLength(600L << 20);
        using (var fs = FatFileSystem.FormatPartition(img, "PROVA", Geometry.FromCapacity(img.Length), 0, (int)(img.Length / 512), 0))
            Write(fs, "Foto");
        // Windows marca le voci con 0xE5 e lascia il resto, DiscUtils le azzera: si rimette il resto.
        var (before, after) = (new byte[8 << 20], new byte[8 << 20]);
        img.Position = 0;
        img.ReadExactly(before);
        using (var fs = new FatFileSystem(img)) fs.DeleteFile("Foto\\foto persa.jpg");
        img.Position = 0;
        img.ReadExactly(after);
        for (var i = 0; i < after.Length; i += 32)
            if (after[i] == 0xE5 && before[i] != 0xE5)
            {
                img.Position = i + 1;
                img.Write(before, i + 1, 31);
            }
        FindAndExtract(new StreamDevice(img), tmp, "Foto");
        // un file nuovo riprende la prima voce liberata, con la fine del nome lungo
        using (var fs = new FatFileSystem(img)) fs.OpenFile("Foto\\NUOVO.TXT", FileMode.Create).Dispose();
        Assert.Equal("_OTOPE~1.JPG", Assert.Single(RecoveryService.ScanFileSystem(new StreamDevice(img), true), f => f.IsDeleted).Name);
    }

    [Fact]
    public void Ntfs_DeletedFileFoundAndExtractedIntact()
    {
        using var tmp = new TempDir();
        var img = new MemoryStream();
        img.SetLength(32 << 20);
        using (var fs = NtfsFileSystem.Format(img, "PROVA", Geometry.FromCapacity(img.Length), 0, img.Length / 512))
        {
            Write(fs, "Documenti");
            // Windows toglie al record MFT solo il flag "in uso", DiscUtils lo svuota: lo si rimette.
            var raw = img.ToArray();
            var at = Enumerable.Range(0, raw.Length / 512).Select(i => i * 512).Last(i => raw.AsSpan(i, 4).SequenceEqual("FILE"u8)
                && raw.AsSpan(i, 1024).IndexOf(Encoding.Unicode.GetBytes("foto persa.jpg")) >= 0);
            fs.DeleteFile("Documenti\\foto persa.jpg");
            raw[at + 22] &= 0xFE;
            img.Position = at;
            img.Write(raw, at, 1024);
        }
        FindAndExtract(new StreamDevice(img), tmp, "Documenti");
    }

    private static void Write(DiscFileSystem fs, string folder)
    {
        fs.CreateDirectory(folder);
        using (var f = fs.OpenFile(folder + "\\foto persa.jpg", FileMode.Create)) f.Write(Lost);
        using (var f = fs.OpenFile("nota.txt", FileMode.Create)) f.Write(Kept);
    }

    private static void FindAndExtract(BlockDevice device, TempDir tmp, string folder)
    {
        var files = RecoveryService.ScanFileSystem(device, includeDeleted: true);
        var lost = Assert.Single(files, f => f.IsDeleted && !f.IsDirectory);
        Assert.Equal(("foto persa.jpg", folder, RecoveryChance.Good, 20000L), (lost.Name, lost.Folder, lost.Chance, lost.Size));
        Assert.DoesNotContain(RecoveryService.ScanFileSystem(device), f => f.IsDeleted);

        Assert.Equal(new ExtractResult(2, 0), RecoveryService.Extract(device, [lost, files.Single(f => f.Name == "nota.txt")], tmp.Sub("out")));
        Assert.Equal(Lost, File.ReadAllBytes(tmp.Sub("out", folder, "foto persa.jpg")));
        Assert.Equal(Kept, File.ReadAllBytes(tmp.Sub("out", "nota.txt")));
    }
}
