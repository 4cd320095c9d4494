using Torvizo.Core.Backup;

namespace Torvizo.Tests;

public class RestoreTests
{
    /// <summary>
    /// Progress reports are discarded.
    /// </summary>
    private static readonly IProgress<BackupProgress> None = new Progress<BackupProgress>();

    [Theory]
    [InlineData(BackupMode.Current)]
    [InlineData(BackupMode.Snapshot)]
    [InlineData(BackupMode.Incremental)]
    public void AnOlderPointRestoresTheFilesAsTheyWere(BackupMode mode)
    {
        using var e = new EngineEnv();
        EngineEnv.Write(e.Src("a.txt"), "uno");
        EngineEnv.Write(e.Src("sub/b.txt"), "due");
        var job = e.Job(mode);
        e.Run(job);
        EngineEnv.Write(e.Src("a.txt"), "uno cambiato", 1);
        File.Delete(e.Src("sub/b.txt"));
        e.Run(job);
        EngineEnv.Write(e.Src("a.txt"), "ancora diverso", 2);
        e.Run(job);

        var service = new RestoreService(new BackupLocation(e.Folder(job)));
        var points = service.ListPoints();
        Assert.Equal(3, points.Count);
        Assert.All(points, p => Assert.True(p.Available));
        // points[0] is the first run: b.txt still exists there and a.txt is "uno", so 2 files come
        // back.
        var r = service.Restore(points[0].Stamp, new RestoreOptions { TargetFolder = e.T.Sub("out") }, None, default);
        Assert.Equal((2, 0), (r.Restored, r.Failed));
        Assert.Equal("uno", File.ReadAllText(e.T.Sub("out", "src", "a.txt")));
        Assert.Equal("due", File.ReadAllText(e.T.Sub("out", "src", "sub", "b.txt")));

        if (mode != BackupMode.Current) return;
        // 0 = storico per sempre: i punti precedenti restano completi.
        job = e.Jobs.Get(job.Id)!;
        job.Retention.KeepHistoryDays = 0;
        e.Jobs.Save(job);
        e.Run(job);
        Assert.All(service.ListPoints(), p => Assert.True(p.Available));
    }

    [Fact]
    public void ConflictPoliciesDecideAboutFilesAlreadyThere()
    {
        using var e = new EngineEnv();
        EngineEnv.Write(e.Src("a.txt"), "uno");
        EngineEnv.Write(e.Src("b.txt"), "due");
        var job = e.Job(BackupMode.Mirror);
        e.Run(job);
        var service = new RestoreService(new BackupLocation(e.Folder(job)));
        var stamp = service.ListPoints()[0].Stamp;
        (int, int) Restore(ConflictPolicy p, List<string>? selection = null)
        {
            File.WriteAllText(e.Src("a.txt"), "modificato");
            // No TargetFolder, so files go back to their source paths.
            var r = service.Restore(stamp, new RestoreOptions { Conflict = p, Selection = selection }, None, default);
            return (r.Restored, r.Skipped);
        }

        // Skip: both files exist, nothing restored.
        Assert.Equal((0, 2), Restore(ConflictPolicy.Skip));
        Assert.Equal("modificato", File.ReadAllText(e.Src("a.txt")));
        // ReplaceIfDifferent: only a.txt differs.
        Assert.Equal((1, 1), Restore(ConflictPolicy.ReplaceIfDifferent));
        Assert.Equal("uno", File.ReadAllText(e.Src("a.txt")));
        // Keep writes both backups beside the existing files as "(2)" copies.
        Assert.Equal((2, 0), Restore(ConflictPolicy.Keep));
        Assert.Equal("uno", File.ReadAllText(e.Src("a (2).txt")));
        Assert.Equal("modificato", File.ReadAllText(e.Src("a.txt")));
        Assert.True(File.Exists(e.Src("b (2).txt")));
        // Selection paths are relative to the point, with backslashes, and limit the restore to
        // that file.
        Assert.Equal((1, 0), Restore(ConflictPolicy.ReplaceAlways, ["src\\a.txt"]));
        Assert.Equal("uno", File.ReadAllText(e.Src("a.txt")));
    }

    [Fact]
    public void VerifyListsDamagedAndMissingFiles()
    {
        using var e = new EngineEnv();
        foreach (var n in new[] { "a.txt", "b.txt", "c.txt" }) EngineEnv.Write(e.Src(n), n);
        var job = e.Job(BackupMode.Mirror);
        e.Run(job);
        // Mirror mode keeps its files under "Specchio".
        var data = Path.Combine(e.Folder(job), "Specchio", "src");
        File.WriteAllText(Path.Combine(data, "a.txt"), "xxxxx");
        File.Delete(Path.Combine(data, "b.txt"));
        var service = new RestoreService(new BackupLocation(e.Folder(job)));
        var v = service.Verify(service.ListPoints()[0].Stamp, null, None, default);
        Assert.False(v.IsOk);
        // Checked counts all three files, the missing one included. Only c.txt is intact.
        Assert.Equal(3, v.Checked);
        Assert.Equal(["Contenuto danneggiato: src\\a.txt", "File mancante: src\\b.txt"], v.Problems);
    }

    [Fact]
    public void DiscoverFindsABackupTwoFoldersDown()
    {
        using var e = new EngineEnv();
        EngineEnv.Write(e.Src("a.txt"), "uno");
        Directory.CreateDirectory(e.T.Sub("disk"));
        // The job folder is disk\Backup\Prova, two levels below the folder Discover is given.
        e.Run(e.Job(BackupMode.Mirror, e.T.Sub("disk", "Backup")));
        var (location, info) = Assert.Single(BackupLocation.Discover(e.T.Sub("disk")));
        Assert.Equal(e.T.Sub("disk", "Backup", "Prova"), location.JobFolder);
        Assert.Equal("Prova", info.JobName);
    }
}
