using System.Security.Cryptography;
using System.Text;
using DiscUtils.Iso9660;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Rescue;

namespace Torvizo.Tests;

/// <summary>
/// The constructor sets TORVIZO_MACHINE and Dispose clears it. The shared collection stops these
/// tests overlapping with RepairTests.
/// </summary>
[Collection("Machine")]
public sealed class RescueTests : IDisposable
{
    private readonly TempDir _t = new();
    private readonly AppPaths _paths;
    private readonly RescueMediaService _svc;
    private readonly RescueOptions _o = new() { Source = WinPeSourceKind.Local, LicenseKey = "K-1" };
    private static readonly string AppDll = Path.Combine(AppContext.BaseDirectory, "Torvizo.Core.dll");

    public RescueTests()
    {
        Environment.SetEnvironmentVariable("TORVIZO_MACHINE", _t.Sub("m"));
        new Machine
        {
            // Two removable USB disks of 8 GiB and 4 GiB. Only disk 1 is expected as a candidate
            // (264).
            Disks = [new MachineDisk { Number = 1, Name = "Chiavetta", Bus = "USB", Removable = true, Size = 8L << 30 },
                new MachineDisk { Number = 2, Name = "Piccola", Bus = "USB", Removable = true, Size = 4L << 30 }],
        }.Save();
        Directory.CreateDirectory(_t.Sub("m", "winre", "sources"));
        // boot.wim under winre\sources of the machine folder is expected on the medium beside the
        // Torvizo folder (270) and in the ISO (285).
        File.WriteAllText(_t.Sub("m", "winre", "sources", "boot.wim"), "wim");
        _paths = new AppPaths(_t.Sub("data"));
        // A jobs file has to exist, because it is copied to data\jobs.json on the medium (271).
        File.WriteAllText(_paths.JobsFile, "[]");
        _svc = new RescueMediaService(new DiskManager(), _paths);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TORVIZO_MACHINE", null);
        _t.Dispose();
    }

    /// <summary>
    /// Both progress callbacks are ignored.
    /// </summary>
    private Task<RescueBuild> Prepare(RescueOptions o) => _svc.PrepareAsync(o, _ => { }, _ => { }, default);

    private async Task<RescueMediaInfo> WriteStick()
    {
        _svc.WriteUsb(1, _o, await Prepare(_o), _paths.JobsFile, _ => { }, _ => { }, default);
        // Exactly one medium must be found after writing one stick.
        return Assert.Single(RescueMediaService.FindConnectedMedia());
    }

    [Fact]
    public async Task WriteUsb_WritesMediumThatIsFoundWithItsVersion()
    {
        Assert.Equal([1], _svc.CandidateDisks().Select(d => d.Number));
        var m = await WriteStick();
        Assert.Equal(RescueMediaService.AppVersion, m.Version);
        Assert.False(m.NeedsRebuild);
        Assert.Equal(m.TorvizoDir, RescueEnvironment.MediaTorvizoDir);
        Assert.True(File.Exists(Path.Combine(m.TorvizoDir, "app", "Torvizo.Core.dll")));
        Assert.True(File.Exists(Path.Combine(m.TorvizoDir, "..", "sources", "boot.wim")));
        Assert.True(File.Exists(Path.Combine(m.TorvizoDir, "data", "jobs.json")));
        Assert.Equal("K-1", RescueEnvironment.ReadManifest(m.TorvizoDir)!.LicenseKey);
    }

    [Fact]
    public async Task WriteIso_HoldsWinPeAndAppFiles()
    {
        // senza la cartella di Windows PE scaricata la preparazione si ferma
        await Assert.ThrowsAsync<InvalidOperationException>(() => Prepare(new() { Source = WinPeSourceKind.Microsoft }));
        var iso = _t.Sub("rescue.iso");
        await _svc.WriteIsoAsync(iso, _o, await Prepare(_o), _paths.JobsFile, _ => { }, _ => { }, default);
        using var s = File.OpenRead(iso);
        using var cd = new CDReader(s, true);
        // A length equal to the running assembly's shows the app folder copy is complete.
        Assert.Equal(new FileInfo(AppDll).Length, cd.GetFileLength(@"Torvizo\app\Torvizo.Core.dll"));
        Assert.True(cd.FileExists(@"sources\boot.wim"));
        Assert.True(cd.FileExists(@"Torvizo\manifest.json"));
    }

    [Fact]
    public async Task UpdateMedia_ReplacesAppAndRefusesAnotherMajorVersion()
    {
        var m = await WriteStick();
        var dll = Path.Combine(m.TorvizoDir, "app", "Torvizo.Core.dll");
        File.WriteAllText(dll, "vecchia");
        File.WriteAllText(Path.Combine(m.TorvizoDir, "app", "vecchio.txt"), "");
        // Rewriting the dll and adding a stray file checks that UpdateMedia restores the current
        // copy and removes files it did not put there.
        _svc.UpdateMedia(m, _o, _paths.JobsFile, _ => { }, default);
        Assert.Equal(File.ReadAllBytes(AppDll), File.ReadAllBytes(dll));
        Assert.False(File.Exists(Path.Combine(m.TorvizoDir, "app", "vecchio.txt")));

        // One major version above the app's marks the medium as needing a rebuild, and UpdateMedia
        // must refuse it.
        var major = Version.Parse(RescueMediaService.AppVersion).Major + 1;
        JsonFile.Write(Path.Combine(m.TorvizoDir, "manifest.json"), RescueEnvironment.ReadManifest(m.TorvizoDir)! with { AppVersion = $"{major}.0.0" });
        var old = Assert.Single(RescueMediaService.FindConnectedMedia());
        Assert.True(old.NeedsRebuild);
        Assert.Throws<InvalidOperationException>(() => _svc.UpdateMedia(old, _o, _paths.JobsFile, _ => { }, default));
    }

    [Fact]
    public async Task BootMenuEntry_MediaIsFoundWhereTheEntryPutIt()
    {
        var m = Machine.Load();
        // A system disk 0 with a boot/system C partition and a BCD file under EFI\Microsoft\Boot
        // is what Install works against here.
        m.Disks.Add(new MachineDisk { Number = 0, System = true, Partitions = [new() { Number = 1, Letter = 'C', Boot = true, System = true }] });
        m.Save();
        Directory.CreateDirectory(_t.Sub("m", "volumes", "C", "EFI", "Microsoft", "Boot"));
        File.WriteAllText(_t.Sub("m", "volumes", "C", "EFI", "Microsoft", "Boot", "BCD"), "{}");
        new BootMenuEntry(_paths).Install(_svc, _o, await Prepare(_o), _paths.JobsFile, _ => { }, _ => { }, default);
        Assert.Equal(_t.Sub("m", "volumes", "C", "TorvizoRescue", "Torvizo"), RescueEnvironment.MediaTorvizoDir);
    }

    [Fact]
    public void BitLockerUnlock_TakesOnlyTheRightPasswordOrRecoveryKey()
    {
        // Hashes are upper-case hex SHA-256 of the UTF-8 text.
        static string H(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
        // Eight groups of six digits joined by dashes. The recovery key hash is taken over the 48
        // digits without dashes, so the dashed form must unlock.
        var key = string.Join("-", Enumerable.Repeat("111111", 8));
        var m = Machine.Load();
        // Disks[0] is the "Chiavetta" disk saved by the constructor.
        m.Disks[0].Partitions.Add(new() { Number = 1, Letter = 'D', VolumeGuidPath = "vol1", BitLocker = "Locked",
            BitLockerPasswordHash = H("segreto"), BitLockerRecoveryKeyHash = H(key.Replace("-", "")) });
        m.Save();
        Assert.Throws<InvalidOperationException>(() => BitLockerTools.Unlock("vol1", "sbagliata"));
        // Same format as the key but with every digit changed, so only the value is wrong.
        Assert.Throws<InvalidOperationException>(() => BitLockerTools.Unlock("vol1", key.Replace('1', '2')));
        Assert.True(Assert.Single(BitLockerTools.List()).IsLocked);
        BitLockerTools.Unlock("vol1", key);
        Assert.False(Assert.Single(BitLockerTools.List()).IsLocked);
    }
}
