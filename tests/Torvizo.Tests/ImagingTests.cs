using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Imaging;
using Torvizo.Core.Recovery;

namespace Torvizo.Tests;

[Collection("Machine")]
public class ImagingTests
{
    /// <summary>Dischi 1 (MBR + FAT32) e 2 da 40 MiB, 3 da 32 MiB; un lavoro mode sul disco 1.</summary>
    private static (DiskManager, BackupJob) Setup(EngineEnv e, BackupMode mode)
    {
        Environment.SetEnvironmentVariable("TORVIZO_MACHINE", e.T.Sub("machine"));
        var m = new Machine();
        foreach (var n in new[] { 1, 2, 3 }) m.Disks.Add(new MachineDisk { Number = n, Name = "D" + n, Serial = "S" + n, Size = (n == 3 ? 32L : 40) << 20 });
        m.Save();
        var dm = new DiskManager();
        dm.InitializeDisk(1, PartitionStyle.Mbr);
        dm.CreatePartition(1, null, null, false, false);
        dm.Format(1, 1, "FAT32", "DATI", true);
        var job = e.Job(mode);
        job.DiskSource = DiskTargets.FromDisk(dm.GetDisk(1));
        return (dm, job);
    }

    private static void Same(byte[] a, byte[] b) => Assert.True(a.AsSpan().SequenceEqual(b));

    [Fact]
    public void DiskImage_IncrementalChain_ReadBack_Verify_Password_Restore()
    {
        using var e = new EngineEnv();
        var (dm, job) = Setup(e, BackupMode.DiskImage);
        job.Archive.Encrypt = true;
        job.Archive.ProtectedPassword = Secrets.Protect("pw");
        e.Jobs.Save(job);
        var disk = Machine.DiskImagePath(1);
        var v1 = File.ReadAllBytes(disk);
        Assert.Equal(RunOutcome.Success, e.Run(job).Outcome);
        using (var f = File.OpenWrite(disk)) { f.Position = 5 << 20; f.Write(new byte[3000].Select(_ => (byte)7).ToArray()); f.Position = 30 << 20; f.WriteByte(1); }
        var v2 = File.ReadAllBytes(disk);
        Assert.StartsWith("Immagine incrementale: 2 blocchi", e.Run(job).Message);

        var loc = new BackupLocation(e.Folder(job));
        var points = new RestoreService(loc).ListPoints();
        Assert.All(points, p => Assert.Equal((BackupMode.DiskImage, true), (p.Mode, p.Available)));
        foreach (var (p, bytes) in points.Zip([v1, v2]))
        {
            using var img = new ImageDevice(loc, p.Stamp, "pw");
            Same(bytes, img.ReadBytes(0, bytes.Length));
            Assert.Empty(img.Verify(new Progress<(long, long)>(), default));
        }
        Assert.Equal("Password errata", Assert.Throws<InvalidOperationException>(() => new ImageDevice(loc, points[1].Stamp, "altra")).Message);

        using (var img = new ImageDevice(loc, points[1].Stamp, "pw"))
        {
            Assert.Equal(FileSystemType.Fat32, Assert.Single(PartitionTable.Read(img)).FileSystem);
            using var w = DiskTargetWriter.OpenDisk(dm, 2);
            ImageRestorer.Restore(img, w, new Progress<(long, long)>(), default);
        }
        Same(v2, File.ReadAllBytes(Machine.DiskImagePath(2)));
        Assert.Equal("FAT32", dm.GetDisk(2).Partitions[0].Volume!.FileSystem);

        var set = ImageStore.PathOf(loc.JobFolder, points[1].Stamp);
        var raw = File.ReadAllBytes(set);
        raw[8 + BitConverter.ToInt32(raw, 4) + 5] ^= 1;
        File.WriteAllBytes(set, raw);
        using (var img = new ImageDevice(loc, points[1].Stamp, "pw"))
            Assert.StartsWith("Blocco 5 ", Assert.Single(img.Verify(new Progress<(long, long)>(), default)));
        File.Delete(ImageStore.PathOf(loc.JobFolder, points[0].Stamp));
        Assert.All(new RestoreService(loc).ListPoints(), p => Assert.False(p.Available));
    }

    [Fact]
    public void Clone_CopiesDisk_RefusesSmallerTargetAndSourceDisk()
    {
        using var e = new EngineEnv();
        var (dm, job) = Setup(e, BackupMode.Clone);
        var d1 = dm.GetDisk(1);
        foreach (var (target, text) in new[] { (dm.GetDisk(3), "più piccola"), (null, "stesso disco"), (dm.GetDisk(2), "Clonati") })
        {
            job.CloneTarget = target is null ? DiskTargets.FromPartition(d1, d1.Partitions[0]) : DiskTargets.FromDisk(target);
            e.Jobs.Save(job);
            Assert.Contains(text, e.Run(job).Message);
        }
        Same(File.ReadAllBytes(Machine.DiskImagePath(1)), File.ReadAllBytes(Machine.DiskImagePath(2)));
        Assert.False(Directory.Exists(e.T.Sub("dest")));
    }
}
