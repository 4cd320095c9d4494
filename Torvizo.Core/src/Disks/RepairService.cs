using Torvizo.Core.Recovery;

namespace Torvizo.Core.Disks;

public enum FindingSeverity { Success, Warning, Blocking }

public enum WipeMode { Quick, Full }

public sealed record RepairFinding(FindingSeverity Severity, string Message);

public sealed record WriteProtectionDiagnosis(IReadOnlyList<RepairFinding> Findings, bool MediaWritable);

public sealed record ChkdskResult(string Summary, bool ErrorsFound);

internal sealed record WriteProtectionState(bool IsOffline, bool IsRemovable, bool DiskReadOnly, IReadOnlyList<string> ReadOnlyVolumes,
    bool RemovableWritePolicy, bool MediaWritable);

public sealed class RepairService(DiskManager disks)
{
    public WriteProtectionDiagnosis Diagnose(int disk)
    {
        var s = disks.GetWriteProtection(disk);
        var findings = new List<RepairFinding>();
        if (s.IsOffline) findings.Add(new(FindingSeverity.Warning, "Il disco è offline (pagina Dischi)."));
        if (s.DiskReadOnly) findings.Add(new(FindingSeverity.Blocking, "Il disco ha l'attributo di sola lettura."));
        foreach (var v in s.ReadOnlyVolumes) findings.Add(new(FindingSeverity.Blocking, $"Il volume {v} ha l'attributo di sola lettura."));
        if (s.RemovableWritePolicy)
            findings.Add(new(s.IsRemovable ? FindingSeverity.Blocking : FindingSeverity.Warning, "Un criterio di Windows impedisce la scrittura sui dispositivi rimovibili."));
        if (!s.MediaWritable && !findings.Any(f => f.Severity == FindingSeverity.Blocking))
            findings.Add(new(FindingSeverity.Blocking, "Il dispositivo rifiuta la scrittura: levetta di protezione o controller bloccato."));
        if (findings.Count == 0) findings.Add(new(FindingSeverity.Success, "Nessuna protezione dalla scrittura trovata."));
        return new(findings, s.MediaWritable);
    }

    public WriteProtectionDiagnosis RemoveSoftwareProtection(int disk)
    {
        var s = disks.GetWriteProtection(disk);
        if (s.DiskReadOnly || s.ReadOnlyVolumes.Count > 0) disks.ClearReadOnly(disk);
        if (s.RemovableWritePolicy && s.IsRemovable) disks.ClearRemovableWritePolicy();
        return Diagnose(disk);
    }

    /// <summary>Quick: primo e ultimo MiB; Full: tutto.</summary>
    public void Wipe(int disk, WipeMode mode, IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        var info = disks.GetDisk(disk);
        if (info.IsProtected || DiskManager.HostsWindows(info)) throw new InvalidOperationException("Il disco di sistema non si può azzerare.");
        using var w = DiskTargetWriter.OpenDisk(disks, disk);
        const long Edge = 1 << 20;
        (long From, long To)[] ranges = mode == WipeMode.Full || w.Length <= 2 * Edge ? [(0, w.Length)] : [(0, Edge), (w.Length - Edge, w.Length)];
        var zeros = new byte[4 << 20];
        long total = ranges.Sum(r => r.To - r.From), done = 0;
        foreach (var (from, to) in ranges)
            for (var pos = from; pos < to; pos += zeros.Length)
            {
                ct.ThrowIfCancellationRequested();
                var n = (int)Math.Min(zeros.Length, to - pos);
                w.Write(pos, zeros.AsSpan(0, n));
                progress?.Report((done += n, total));
            }
    }

    public char? PrepareForUse(int disk, string fileSystem, string label)
    {
        Wipe(disk, WipeMode.Quick, null, CancellationToken.None);
        disks.InitializeDisk(disk, disks.GetDisk(disk).Size > 2L << 40 ? PartitionStyle.Gpt : PartitionStyle.Mbr);
        var part = disks.CreatePartition(disk, null, null, true, false);
        if (fileSystem == "FAT32" && disks.GetDisk(disk).Partitions.First(p => p.PartitionNumber == part).Size > 32L << 30)
            Fat32Formatter.FormatPartition(disks, disk, part, label, null, null);
        else disks.Format(disk, part, fileSystem, label, true);
        return disks.GetDisk(disk).Partitions.First(p => p.PartitionNumber == part).DriveLetter;
    }
}
