using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Remote;

namespace Torvizo.Tests;

/// <summary>Against the SFTP server that .ci/servers.sh starts.</summary>
public class RemoteMirrorTests
{
    [Fact]
    public void ChainJobBacksUpToSftpAndRestoresThroughAFreshStaging()
    {
        using var e = new EngineEnv();
        var job = e.Job(BackupMode.Incremental);
        job.Destination.Kind = DestinationKind.Remote;
        job.Destination.Remote = new RemoteSpec
        {
            Protocol = RemoteProtocol.Sftp, Host = "127.0.0.1", Port = 24022, User = "torvizo",
            ProtectedPassword = Secrets.Protect("torvizo-test"), RemotePath = "torvizo-tests/" + Guid.NewGuid().ToString("N"),
        };
        (job.Archive.Format, job.Archive.FullEveryRuns, job.Retention.KeepCount) = (StorageFormat.Zip, 2, 1);
        e.Jobs.Save(job);
        // Runs: 1 full, 2 incremental, 3 full (retention drops 1 and 2), 4 incremental on 3.
        for (var i = 1; i <= 4; i++)
        {
            EngineEnv.Write(e.Src($"f{i}.txt"), $"testo {i}", i);
            Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);
        }
        job = e.Jobs.Get(job.Id)!;
        Assert.StartsWith("SHA256:", job.Destination.Remote.HostKeyFingerprint);
        var ct = CancellationToken.None;
        using var store = RemoteStores.Create(job.Destination.Remote);
        string[] Stems(string dir) => store.List(job.DestinationFolderName + "/" + dir, ct).Select(x => x.Name.Split('.')[0]).Order().ToArray();
        var kept = Stems("punti");
        Assert.Equal(2, kept.Length);
        Assert.Equal(kept, Stems("Set"));

        var loc = RemoteMirror.StagingLocation(new AppPaths(e.T.Sub("data2")), job);
        Directory.CreateDirectory(loc.JobFolder);
        RemoteMirror.PrepareStaging(store, loc, job, ct);
        var service = new RestoreService(loc);
        Assert.Equal(kept, service.ListPoints().Where(p => p.Available).Select(p => p.Stamp));
        RemoteMirror.HydrateForPoint(store, loc, job, kept[1], ct);
        var r = service.Restore(kept[1], new RestoreOptions { TargetFolder = e.T.Sub("out") }, new Progress<BackupProgress>(), ct);
        Assert.Equal(4, r.Restored);
        for (var i = 1; i <= 4; i++) Assert.Equal($"testo {i}", File.ReadAllText(e.T.Sub("out", "src", $"f{i}.txt")));
        store.Delete("", ct);
    }
}
