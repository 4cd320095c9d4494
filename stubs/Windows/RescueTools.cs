// Stand-in for drvload (an .inf with [Version] loads), BitLocker unlock (the secret's SHA-256 against
// machine.json's hashes) and offline SAM editing (<volume>/Windows/System32/config/SAM.json, a list of
// { Name, Enabled, PasswordHash }).
using System.Security.Cryptography;
using System.Text;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.Core.Rescue;

public static class DriverTools
{
    public static List<DriverLoadResult> LoadDrivers(string dir, Action<string>? output, CancellationToken ct)
    {
        var m = Machine.Load();
        var results = new List<DriverLoadResult>();
        foreach (var inf in Directory.EnumerateFiles(dir, "*.inf", SearchOption.AllDirectories).Order())
        {
            ct.ThrowIfCancellationRequested();
            var version = VersionSection(inf);
            // Any .inf with a [Version] section counts as loaded and no driver is put into the
            // running system, unlike drvload, which loads the driver.
            var r = version is null ? new DriverLoadResult(false, inf, "Sezione [Version] mancante: non è un driver.")
                : new DriverLoadResult(true, inf, $"Caricato (classe {version.GetValueOrDefault("Class") ?? "sconosciuta"}).");
            if (r.Ok && !m.DriversLoaded.Contains(inf)) m.DriversLoaded.Add(inf);
            output?.Invoke($"{Path.GetFileName(inf)}: {r.Message}");
            results.Add(r);
        }
        m.Save();
        return results;
    }

    private static Dictionary<string, string>? VersionSection(string inf)
    {
        Dictionary<string, string>? section = null;
        foreach (var raw in File.ReadLines(inf))
        {
            var line = raw.Split(';')[0].Trim();
            if (line.StartsWith('['))
            {
                if (section is not null) break;
                if (line.Equals("[Version]", StringComparison.OrdinalIgnoreCase)) section = new(StringComparer.OrdinalIgnoreCase);
            }
            else if (section is not null && line.Split('=', 2) is [var key, var value])
                section[key.Trim()] = value.Trim().Trim('"');
        }
        return section;
    }
}

public static class BitLockerTools
{
    public static List<BitLockerVolume> List() =>
        [.. from d in Machine.Load().Disks where !d.Offline
            from p in d.Partitions where p.BitLocker.Length > 0
            select new BitLockerVolume(p.VolumeGuidPath, p.Letter is { } l ? $"{l}:" : "", p.Label, p.Size, p.BitLocker == "Locked")];

    /// <summary>secret: la password, o la chiave di ripristino di 48 cifre.</summary>
    public static void Unlock(string deviceId, string secret)
    {
        var m = Machine.Load();
        var p = m.Disks.SelectMany(d => d.Partitions).FirstOrDefault(p => p.VolumeGuidPath == deviceId && p.BitLocker.Length > 0)
            ?? throw new InvalidOperationException("Volume BitLocker non trovato.");
        if (p.BitLocker != "Locked") return;
        var digits = new string(secret.Where(char.IsAsciiDigit).ToArray());
        var isKey = digits.Length == 48 && secret.All(c => char.IsAsciiDigit(c) || c is '-' or ' ');
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(isKey ? digits : secret)));
        if (!hash.Equals(isKey ? p.BitLockerRecoveryKeyHash : p.BitLockerPasswordHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(isKey ? "Chiave di ripristino errata." : "Password errata.");
        p.BitLocker = "Unlocked";
        m.Save();
    }
}

public static class AccountReset
{
    private sealed record SamAccount(string Name, bool Enabled, string? PasswordHash);

    public static List<LocalAccount> List(string windowsDrive) =>
        [.. Read(windowsDrive, out _).Select(a => new LocalAccount(a.Name, a.Enabled, a.PasswordHash is not null))];

    /// <summary>Al prossimo accesso non la chiede.</summary>
    public static void ClearPassword(string windowsDrive, string account)
    {
        var list = Read(windowsDrive, out var path);
        var i = list.FindIndex(a => a.Name.Equals(account, StringComparison.OrdinalIgnoreCase));
        if (i < 0) throw new InvalidOperationException($"L'account {account} non esiste in {windowsDrive}.");
        list[i] = list[i] with { PasswordHash = null };
        JsonFile.Write(path, list);
    }

    private static List<SamAccount> Read(string drive, out string path)
    {
        path = Path.Combine(RescueHost.Root(drive), "Windows", "System32", "config", "SAM.json");
        if (!File.Exists(path)) throw new InvalidOperationException($"Database degli account (SAM) non trovato in {drive}\\Windows\\System32\\config.");
        return JsonFile.Read<List<SamAccount>>(path, () => []);
    }
}
