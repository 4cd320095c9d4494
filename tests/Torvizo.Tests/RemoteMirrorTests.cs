using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Remote;

namespace Torvizo.Tests;

/// <summary>Against the SFTP and FTP servers that .ci/servers.sh starts.</summary>
public class RemoteMirrorTests
{
    [Theory]
    [InlineData(RemoteProtocol.Sftp, StorageFormat.Zip)]
    [InlineData(RemoteProtocol.Ftp, StorageFormat.Folder)]
    public void ChainJobBacksUpAndRestoresThroughAFreshStaging(RemoteProtocol protocol, StorageFormat format)
    {
        using var e = new EngineEnv();
        var job = e.Job(BackupMode.Incremental);
        job.Destination.Kind = DestinationKind.Remote;
        job.Destination.Remote = new RemoteSpec
        {
            Protocol = protocol, Host = "127.0.0.1", Port = protocol == RemoteProtocol.Ftp ? 24021 : 24022, User = "torvizo",
            ProtectedPassword = Secrets.Protect("torvizo-test"), RemotePath = "torvizo-tests/" + Guid.NewGuid().ToString("N"),
        };
        (job.Archive.Format, job.Archive.FullEveryRuns, job.Retention.KeepCount) = (format, 2, 1);
        e.Jobs.Save(job);
        // Runs: 1 full, 2 incremental, 3 full (retention drops 1 and 2), 4 incremental on 3.
        for (var i = 1; i <= 4; i++)
        {
            EngineEnv.Write(e.Src($"perché {i}.txt"), $"testo {i}", i);
            Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);
        }
        // Reload, because the runs store the pinned host key fingerprint in the saved job.
        job = e.Jobs.Get(job.Id)!;
        if (protocol == RemoteProtocol.Sftp) Assert.StartsWith("SHA256:", job.Destination.Remote.HostKeyFingerprint);
        var ct = CancellationToken.None;
        using var store = RemoteStores.Create(job.Destination.Remote);
        // Stems cut each name at its first dot and sort, so "punti" and "Set" entries compare by
        // stamp alone, whatever their extensions.
        string[] Stems(string dir) => store.List(job.DestinationFolderName + "/" + dir, ct).Select(x => x.Name.Split('.')[0]).Order().ToArray();
        var kept = Stems("punti");
        // FullEveryRuns 2 and KeepCount 1 leave two stamps: the full of run 3 and the incremental
        // of run 4.
        Assert.Equal(2, kept.Length);
        Assert.Equal(kept, Stems("Set"));

        // A separate AppPaths root gives a staging area that shares nothing with the local state
        // the runs left behind.
        var loc = RemoteMirror.StagingLocation(new AppPaths(e.T.Sub("data2")), job);
        Directory.CreateDirectory(loc.JobFolder);
        RemoteMirror.PrepareStaging(store, loc, job, ct);
        var service = new RestoreService(loc);
        Assert.Equal(kept, service.ListPoints().Where(p => p.Available).Select(p => p.Stamp));
        // kept[1] is the later, incremental stamp. Its chain holds all four files: three from the
        // run 3 full, one from run 4.
        RemoteMirror.HydrateForPoint(store, loc, job, kept[1], ct);
        var r = service.Restore(kept[1], new RestoreOptions { TargetFolder = e.T.Sub("out") }, new Progress<BackupProgress>(), ct);
        Assert.Equal(4, r.Restored);
        for (var i = 1; i <= 4; i++) Assert.Equal($"testo {i}", File.ReadAllText(e.T.Sub("out", "src", $"perché {i}.txt")));

        // Un altro lavoro con lo stesso nome e lo stesso percorso sul server non ne usa la cartella.
        var twin = e.Job(BackupMode.Full);
        // Same Destination object, so same host and RemotePath. The name "Prova" is already taken
        // on the server, hence "Prova (2)".
        twin.Destination = job.Destination;
        e.Jobs.Save(twin);
        e.Run(twin);
        Assert.Equal("Prova (2)", e.Jobs.Get(twin.Id)!.DestinationFolderName);
        // The GUID path is private to this test, so deleting the root removes everything it wrote.
        store.Delete("", ct);
    }
}
