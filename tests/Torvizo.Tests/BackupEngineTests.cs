using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.Tests;

/// <summary>Un motore su cartelle temporanee: sorgente src/, destinazione dest/.</summary>
internal sealed class EngineEnv : IDisposable
{
    public readonly TempDir T = new();
    public readonly JobStore Jobs;
    public readonly BackupEngine Engine;

    public EngineEnv(IBackupInteraction? ui = null)
    {
        var paths = new AppPaths(T.Sub("data"));
        Jobs = new JobStore(paths);
        Engine = new BackupEngine(Jobs, paths, ui, _ => true);
    }

    /// <summary>
    /// With the default empty rel, Path.Combine gives the src folder itself, which is what jobs
    /// take as their source.
    /// </summary>
    public string Src(string rel = "") => Path.Combine(T.Sub("src"), rel);

    public BackupJob Job(BackupMode mode, string? dest = null)
    {
        var j = new BackupJob { Name = "Prova", Mode = mode, Sources = [Src()] };
        j.Destination.Path = dest ?? T.Sub("dest");
        Jobs.Save(j);
        return j;
    }

    public RunRecord Run(BackupJob j) => Engine.RunAsync(j.Id, CancellationToken.None).GetAwaiter().GetResult();
    public string Folder(BackupJob j) => Path.Combine(T.Sub("dest"), Jobs.Get(j.Id)!.DestinationFolderName);

    /// <summary>Un file con data di modifica (minuti - 60 da adesso).</summary>
    public static void Write(string path, string text, int minutes = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // Files are backdated by an hour so that a rewrite with minutes = 1 lands at 59 minutes
        // ago against 60 and is seen as newer, whatever the file system's time resolution.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(minutes - 60));
    }

    public void Dispose() => T.Dispose();
}

public class BackupEngineTests
{
    private static string Read(params string[] parts) => File.ReadAllText(Path.Combine(parts));

    /// <summary>
    /// After this, the first run saw a, sub/b and c, and the second saw a changed (one minute
    /// newer) and sub/b deleted; both runs must succeed.
    /// </summary>
    private static EngineEnv TwoRuns(BackupMode mode, out BackupJob job, Action<BackupJob>? set = null)
    {
        var e = new EngineEnv();
        EngineEnv.Write(e.Src("a.txt"), "uno");
        EngineEnv.Write(e.Src("sub/b.txt"), "due");
        EngineEnv.Write(e.Src("c.txt"), "tre");
        job = e.Job(mode);
        // The option is applied and saved before the first run, so it holds for both runs.
        set?.Invoke(job);
        e.Jobs.Save(job);
        Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);
        EngineEnv.Write(e.Src("a.txt"), "uno cambiato", 1);
        File.Delete(e.Src("sub/b.txt"));
        Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);
        return e;
    }

    [Fact]
    public void CurrentMovesReplacedAndDeletedFilesToTheRunsHistory()
    {
        using var e = TwoRuns(BackupMode.Current, out var job);
        var f = e.Folder(job);
        // Index 1 is the second run, as Stamps lists oldest first (the pruning check in the
        // snapshot test relies on the same order).
        var second = BackupLayout.Stamps(f)[1];
        Assert.Equal("uno cambiato", Read(f, "Corrente", "src", "a.txt"));
        Assert.False(File.Exists(Path.Combine(f, "Corrente", "src", "sub", "b.txt")));
        Assert.Equal("uno", Read(f, "Storico", second, "src", "a.txt"));
        Assert.Equal("due", Read(f, "Storico", second, "src", "sub", "b.txt"));
        // A source is recorded under its folder name, here "src".
        Assert.Equal(e.Src(), BackupLayout.ReadInfo(f)!.Sources["src"]);
    }

    [Fact]
    public void MirrorKeepsOnlyTheLatestState()
    {
        using var e = TwoRuns(BackupMode.Mirror, out var job);
        var f = e.Folder(job);
        Assert.Equal("uno cambiato", Read(f, "Specchio", "src", "a.txt"));
        Assert.False(File.Exists(Path.Combine(f, "Specchio", "src", "sub", "b.txt")));
        Assert.Single(BackupLayout.Stamps(f));
    }

    [Fact]
    public void SnapshotLinksUnchangedFilesAndKeepsTheLastOnes()
    {
        using var e = TwoRuns(BackupMode.Snapshot, out var job, j => j.Retention.KeepCount = 2);
        var f = e.Folder(job);
        var s = BackupLayout.Stamps(f);
        Assert.Equal("uno", Read(f, "Snapshot", s[0], "src", "a.txt"));
        Assert.Equal("uno cambiato", Read(f, "Snapshot", s[1], "src", "a.txt"));
        Assert.False(File.Exists(Path.Combine(f, "Snapshot", s[1], "src", "sub", "b.txt")));
        // Collegamento fisico: scrivere in una copia cambia anche l'altra.
        File.AppendAllText(Path.Combine(f, "Snapshot", s[1], "src", "c.txt"), "!");
        Assert.Equal("tre!", Read(f, "Snapshot", s[0], "src", "c.txt"));
        // A third run with KeepCount 2 drops the oldest snapshot, so the old second one becomes
        // the first and only two folders remain.
        e.Run(job);
        Assert.Equal(s.Skip(1), BackupLayout.Stamps(f).Take(1));
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(f, "Snapshot")).Length);
        job = e.Jobs.Get(job.Id)!;
        // KeepCount 0 keeps everything: after the fourth run there are the 2 kept snapshots plus
        // the new one, 3 in all.
        job.Retention.KeepCount = 0;
        e.Jobs.Save(job);
        e.Run(job);
        Assert.Equal(3, BackupLayout.Stamps(f).Count);
    }

    [Fact]
    public async Task ACancelledMirrorRunLeavesAPointThatVerifies()
    {
        using var e = new EngineEnv();
        EngineEnv.Write(e.Src("a.txt"), "uno");
        var job = e.Job(BackupMode.Mirror);
        e.Run(job);
        EngineEnv.Write(e.Src("a.txt"), "uno cambiato", 1);
        using var cts = new CancellationTokenSource();
        // Dopo 200 ms la prima copia segnala l'avanzamento: lì si annulla.
        e.Engine.Progress += (_, p) => { if (p.Phase == "Copia") cts.Cancel(); else if (p.Phase.StartsWith("Analisi")) Thread.Sleep(250); };
        Assert.Equal(RunOutcome.Cancelled, (await e.Engine.RunAsync(job.Id, cts.Token)).Outcome);
        var service = new RestoreService(new BackupLocation(e.Folder(job)));
        // The cancelled run must neither add a second point nor leave the existing one broken.
        Assert.True(service.Verify(Assert.Single(service.ListPoints()).Stamp, null, new Progress<BackupProgress>(), default).IsOk);
    }

    [Fact]
    public void SyncPropagatesNewerFilesAndDeletionsAndRefusesMassDeletion()
    {
        using var e = new EngineEnv();
        foreach (var n in new[] { "a.txt", "b.txt", "c.txt", "d.txt" }) EngineEnv.Write(e.Src(n), n);
        var job = e.Job(BackupMode.Sync);
        e.Run(job);
        var other = Path.Combine(e.Folder(job), "Sincronizzata", "src");
        // At 55 minutes ago this copy is newer than the source's 60, so the sync must bring it
        // back to the source.
        EngineEnv.Write(Path.Combine(other, "a.txt"), "dall'altra parte", 5);
        EngineEnv.Write(Path.Combine(other, "nuovo.txt"), "nuovo");
        File.Delete(e.Src("b.txt"));
        Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);
        Assert.Equal("dall'altra parte", File.ReadAllText(e.Src("a.txt")));
        Assert.Equal("nuovo", File.ReadAllText(e.Src("nuovo.txt")));
        Assert.False(File.Exists(Path.Combine(other, "b.txt")));
        // A deletion is not lost: the other side's copy goes to Cestino.
        Assert.Single(Directory.GetFiles(Path.Combine(e.Folder(job), "Cestino"), "b.txt", SearchOption.AllDirectories));

        // The source now holds a, c, d and nuovo; deleting 3 of the 4 (75%) is over the 50% limit,
        // so the run fails and the other side keeps its files.
        foreach (var n in new[] { "a.txt", "c.txt", "d.txt" }) File.Delete(e.Src(n));
        var refused = e.Run(job);
        Assert.Equal(RunOutcome.Failed, refused.Outcome);
        Assert.Contains("50%", refused.Message);
        Assert.True(File.Exists(Path.Combine(other, "c.txt")));
    }

    [Fact]
    public async Task RunNowLeavesARunRecordAndALogAndTheTimerCatchesUpMissedRuns()
    {
        using var e = new EngineEnv();
        EngineEnv.Write(e.Src("a.txt"), "uno");
        var job = e.Job(BackupMode.Mirror);
        using var scheduler = new Scheduler(e.Jobs, e.Engine, new DeviceWatcher());
        await scheduler.RunNowAsync(job.Id);
        var run = Assert.Single(e.Jobs.History);
        Assert.Equal(RunOutcome.Success, run.Outcome);
        // Log paths are relative to the job and use backslashes.
        Assert.Contains("Copiato src\\a.txt", File.ReadAllText(run.LogFile!));

        var missed = e.Job(BackupMode.Mirror, e.T.Sub("dest2"));
        var off = e.Job(BackupMode.Mirror, e.T.Sub("dest3"));
        // Both jobs are daily and were created two days ago, so each is overdue; only the enabled
        // one may be caught up on the tick.
        foreach (var j in new[] { missed, off })
        {
            j.Schedule.Kind = ScheduleKind.Daily;
            j.CreatedUtc = DateTime.UtcNow.AddDays(-2);
            j.Enabled = j == missed;
            e.Jobs.Save(j);
        }
        await scheduler.Tick(DateTime.Now);
        // History holds the run-now record first, then the caught-up one, and none for the
        // disabled job.
        Assert.Equal([job.Id, missed.Id], e.Jobs.History.Select(r => r.JobId));
    }

    [Fact]
    public async Task ACancelledRunEndsCancelled()
    {
        using var e = new EngineEnv();
        EngineEnv.Write(e.Src("a.txt"), "uno");
        var job = e.Job(BackupMode.Current);
        using var cts = new CancellationTokenSource();
        // Cancels at the very first progress report, whatever its phase.
        e.Engine.Progress += (_, _) => cts.Cancel();
        var run = await e.Engine.RunAsync(job.Id, cts.Token);
        Assert.Equal(RunOutcome.Cancelled, run.Outcome);
    }

    /// <summary>
    /// Counts every prompt; the answer comes from the given function at each call.
    /// </summary>
    private sealed class Insert(Func<bool> answer) : IBackupInteraction
    {
        public int Asked;
        public Task<bool> AskInsertDestinationAsync(BackupJob job, CancellationToken ct) { Asked++; return Task.FromResult(answer()); }
        public void ShowWaiting(BackupJob job, string message, CancellationTokenSource cancel) { }
        public void HideWaiting(BackupJob job) { }
    }

    [Fact]
    public void AMissingDestinationIsAskedForAndSkippedWhenNotInserted()
    {
        var insert = false;
        EngineEnv? env = null;
        // Saying yes also creates the disk folder, as inserting the drive would; env is assigned
        // below, before any run calls this.
        var ui = new Insert(() => { if (insert) Directory.CreateDirectory(env!.T.Sub("disk")); return insert; });
        using var e = env = new EngineEnv(ui);
        EngineEnv.Write(e.Src("a.txt"), "uno");
        var job = e.Job(BackupMode.Current, e.T.Sub("disk", "backup"));
        var skipped = e.Run(job);
        Assert.Equal(RunOutcome.Skipped, skipped.Outcome);
        Assert.Null(skipped.LogFile);
        insert = true;
        Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);
        // The prompt comes again on the second run, so a refusal is not remembered.
        Assert.Equal(2, ui.Asked);
    }

    [Fact]
    public void AMissingDestinationStartsItsUnlockerFirst()
    {
        // The answer is always no, so the run can only succeed if the unlocker creates the folder
        // before anyone is asked.
        using var e = new EngineEnv(new Insert(() => false));
        EngineEnv.Write(e.Src("a.txt"), "uno");
        var job = e.Job(BackupMode.Current, e.T.Sub("disk", "backup"));
        var unlocker = e.T.Sub("sblocca.sh");
        File.WriteAllText(unlocker, $"#!/bin/sh\nmkdir {e.T.Sub("disk")}\n");
        // Elsewhere than on Windows the script needs the execute bit to be started.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(unlocker, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        (job.Destination.AutoLaunchUnlocker, job.Destination.UnlockerPath) = (true, unlocker);
        e.Jobs.Save(job);
        Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);
    }
}
