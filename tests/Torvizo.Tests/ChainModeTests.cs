using System.IO.Compression;
using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Security;

namespace Torvizo.Tests;

public class ChainModeTests
{
    /// <summary>
    /// Drives ChainMode directly in a folder, bypassing the engine and JobStore; returns the stamp
    /// the point was written under.
    /// </summary>
    private static string Run(BackupJob job, string folder)
    {
        var ctx = new RunContext
        {
            Job = job, JobFolder = folder, Stamp = BackupLayout.NewStamp(folder), Log = new RunLog(null), Progress = new Progress<BackupProgress>(),
        };
        ChainMode.Run(ctx);
        return ctx.Stamp;
    }

    private static void Write(TempDir t, string name, string text, int day)
    {
        File.WriteAllText(t.Sub("src", name), text);
        // The modification time depends only on day, so a write with a later day is always seen as
        // changed, and one with the same day is not.
        File.SetLastWriteTimeUtc(t.Sub("src", name), new DateTime(2024, 1, day, 0, 0, 0, DateTimeKind.Utc));
    }

    /// <summary>
    /// Lists file names in the set folder of stamp (callers pass "&lt;stamp&gt;/src"), sorted, so
    /// the asserts do not depend on enumeration order.
    /// </summary>
    private static string[] SetFiles(TempDir t, string stamp) =>
        Directory.GetFiles(t.Sub("dst", "Set", stamp)).Select(Path.GetFileName).Order().ToArray()!;

    private static string Read(string folder, Manifest point, string rel)
    {
        using var sets = new Torvizo.Core.Storage.OpenSets();
        using var s = ChainStore.Reader(folder, point, null, sets)(point.Files.Single(f => f.Path == rel));
        return new StreamReader(s).ReadToEnd();
    }

    [Fact]
    public void FullThenIncrementalThenDifferential()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(t.Sub("src"));
        Write(t, "a.txt", "a1", 1); Write(t, "b.txt", "b1", 1); Write(t, "d.txt", "d1", 1);
        var job = new BackupJob { Mode = BackupMode.Incremental, Sources = [t.Sub("src")] };
        job.Archive.Format = StorageFormat.Folder;
        var dst = t.Sub("dst");
        var s1 = Run(job, dst);
        Assert.Equal(["a.txt", "b.txt", "d.txt"], SetFiles(t, Path.Combine(s1, "src")));

        Write(t, "a.txt", "a2", 2); Write(t, "c.txt", "c2", 2); File.Delete(t.Sub("src", "b.txt"));
        var s2 = Run(job, dst);
        // The incremental set holds only what changed since s1: a changed, c new; deleted b and
        // unchanged d are not stored.
        Assert.Equal(["a.txt", "c.txt"], SetFiles(t, Path.Combine(s2, "src")));
        var p2 = BackupLayout.ReadManifest(dst, s2);
        Assert.Equal(ChainSetType.Incremental, p2.SetType);
        Assert.Equal(s1, p2.BaseStamp);
        // The manifest lists every live file with the set that holds its data: d still comes from
        // s1 and b is gone.
        Assert.Equal(["src\\a.txt:" + s2, "src\\c.txt:" + s2, "src\\d.txt:" + s1], p2.Files.Select(f => f.Path + ":" + f.Set).Order());
        Assert.Equal("a2", Read(dst, p2, "src\\a.txt"));
        Assert.Equal("d1", Read(dst, p2, "src\\d.txt"));

        job.Mode = BackupMode.Differential;
        Write(t, "d.txt", "d3", 3);
        // Differential is taken against the last full set (s1), not s2, so it stores a and c again
        // along with the changed d.
        var s3 = Run(job, dst);
        Assert.Equal(["a.txt", "c.txt", "d.txt"], SetFiles(t, Path.Combine(s3, "src")));
        var p3 = BackupLayout.ReadManifest(dst, s3);
        Assert.Equal(ChainSetType.Differential, p3.SetType);
        Assert.Equal(s1, p3.BaseStamp);
        Assert.Equal("d3", Read(dst, p3, "src\\d.txt"));
    }

    private sealed class InlineProgress(Action<BackupProgress> report) : IProgress<BackupProgress>
    {
        public void Report(BackupProgress p) => report(p);
    }

    [Fact]
    public void ZipChainRestoresToItsSourcesFromOneOpenArchive()
    {
        using var e = new EngineEnv();
        string[] names = ["a.txt", "b.txt"];
        foreach (var n in names) EngineEnv.Write(e.Src(n), n);
        var job = e.Job(BackupMode.Full);
        e.Run(job);
        var service = new RestoreService(new BackupLocation(e.Folder(job)));
        Assert.Equal(e.Src(), service.Info.Sources["src"]);
        var stamp = service.ListPoints()[0].Stamp;
        var zip = Path.Combine(e.Folder(job), "Set", stamp + ".zip");
        foreach (var n in names) File.Delete(e.Src(n));
        // Tolto (su Windows: bloccato) dopo il primo file, l'archivio già aperto dà ancora il secondo.
        var r = service.Restore(stamp, new RestoreOptions(), new InlineProgress(p => { if (p.FilesDone == 1) try { File.Delete(zip); } catch (IOException) { } }), default);
        Assert.Equal(2, r.Restored);
    }

    [Fact]
    public void EncryptedZipNeedsTheRightPassword()
    {
        using var e = new EngineEnv();
        // About 100,000 characters (20 × 5000) of one repeated phrase, so a plain copy would
        // surely show the word.
        var secret = string.Concat(Enumerable.Repeat("contenuto riservato ", 5000));
        EngineEnv.Write(e.Src("x.txt"), secret);
        var job = e.Job(BackupMode.Full);
        job.Archive.Encrypt = true;
        job.Archive.ProtectedPassword = Secrets.Protect("password-giusta");
        e.Jobs.Save(job);
        Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);

        var dst = e.Folder(job);
        var service = new RestoreService(new BackupLocation(dst));
        Assert.True(service.Info.Encrypted);
        var stamp = service.ListPoints().Single().Stamp;
        using (var zip = ZipFile.OpenRead(Path.Combine(dst, "Set", stamp + ".zip")))
        using (var raw = new StreamReader(zip.GetEntry("src/x.txt")!.Open()))
            Assert.DoesNotContain("riservato", raw.ReadToEnd());

        var none = new Progress<BackupProgress>();
        RestoreOptions To(string? pw) => new() { TargetFolder = e.T.Sub("out"), Password = pw };
        Assert.Equal("Serve la password", Assert.Throws<InvalidOperationException>(() => service.Verify(stamp, null, none, default)).Message);
        Assert.Equal("Password errata", Assert.Throws<InvalidOperationException>(() => service.Restore(stamp, To("sbagliata"), none, default)).Message);
        Assert.True(service.Verify(stamp, "password-giusta", none, default).IsOk);
        Assert.Equal(1, service.Restore(stamp, To("password-giusta"), none, default).Restored);
        Assert.Equal(secret, File.ReadAllText(e.T.Sub("out", "src", "x.txt")));

        job.Archive.ProtectedPassword = Secrets.Protect("un'altra");
        e.Jobs.Save(job);
        // Running again with a different password into the same encrypted destination must fail
        // rather than mix keys.
        Assert.StartsWith("Password errata", e.Run(job).Message);

        // Un dato cifrato troncato (qui dell'ultimo blocco) è riconosciuto come danneggiato.
        var key = PasswordKey.Derive("password-giusta", BackupLayout.ReadInfo(dst)!.KeySalt!);
        var ms = new MemoryStream();
        using (var enc = new EncryptStream(ms, key)) enc.Write(new byte[70000]);
        // Keeps the 4 + 8 byte head and the first chunk with its tag and drops the rest of the
        // 70000 bytes; decrypting must throw rather than return a short stream.
        var cut = new MemoryStream(ms.ToArray()[..(4 + 8 + Gcm.Chunk + Gcm.Tag)]);
        Assert.Throws<InvalidDataException>(() => new DecryptStream(cut, key).CopyTo(Stream.Null));
    }

    [Fact]
    public void KeepCountPrunesWholeChainsOnly()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(t.Sub("src"));
        Write(t, "a.txt", "a1", 1); Write(t, "b.txt", "b1", 1);
        var job = new BackupJob { Mode = BackupMode.Incremental, Sources = [t.Sub("src")] };
        job.Archive.Format = StorageFormat.Folder;
        // Every 2 runs start a new full set, so days 1–4 form the chains [1,2] and [3,4];
        // KeepCount counts chains, not points.
        job.Archive.FullEveryRuns = 2;
        job.Retention.KeepCount = 1;
        var dst = t.Sub("dst");
        var stamps = new List<string>();
        for (var day = 1; day <= 4; day++)
        {
            Write(t, "a.txt", "a" + day, day);
            stamps.Add(Run(job, dst));
        }
        // Catene [1,2] e [3,4]: resta solo l'ultima, con il set completo da cui il punto 4 legge b.txt.
        Assert.Equal(stamps[2..], BackupLayout.Stamps(dst));
        Assert.Equal(stamps[2..], Directory.GetDirectories(t.Sub("dst", "Set")).Select(Path.GetFileName).Order());
        var p4 = BackupLayout.ReadManifest(dst, stamps[3]);
        Assert.True(ChainStore.HasData(dst, p4));
        // b.txt is unchanged since day 1, so point 4 reads it from the full set of day 3, which is
        // why a chain is kept whole.
        Assert.Equal("b1", Read(dst, p4, "src\\b.txt"));
        Assert.Equal("a4", Read(dst, p4, "src\\a.txt"));
    }
}
