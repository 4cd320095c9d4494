// Stand-in for Windows' write-protection state (read-only attributes, removable-storage policy,
// IOCTL_DISK_IS_WRITABLE) and for chkdsk, on the machine folder.
using Torvizo.Core.Recovery;

namespace Torvizo.Core.Disks
{
    public sealed partial class DiskManager
    {
        internal WriteProtectionState GetWriteProtection(int disk)
        {
            var m = Machine.Load();
            var d = m.Disk(disk);
            return new(d.Offline, d.Removable, d.ReadOnly, d.Partitions.Where(p => p.ReadOnly).Select(p => p.Letter is { } l ? $"{l}:" : $"n. {p.Number}").ToList(),
                m.RemovableWriteDenied, !(d.ReadOnly || d.WriteProtectSwitch || d.Removable && m.RemovableWriteDenied));
        }

        internal void ClearReadOnly(int disk)
        {
            var m = Machine.Load();
            var d = m.Disk(disk);
            d.ReadOnly = false;
            d.Partitions.ForEach(p => p.ReadOnly = false);
            m.Save();
        }

        internal void ClearRemovableWritePolicy()
        {
            var m = Machine.Load();
            m.RemovableWriteDenied = false;
            m.Save();
        }
    }

    public static class FileSystemRepair
    {
        public static Task<ChkdskResult> RunChkdskAsync(char letter, bool fix, bool sectors, Action<string> output, CancellationToken ct) => Task.Run(() =>
        {
            var (d, p) = Machine.Load().Disks.Where(d => !d.Offline).SelectMany(d => d.Partitions.Select(p => (d, p)))
                .FirstOrDefault(x => x.p.Letter == char.ToUpperInvariant(letter));
            if (p is null) throw new InvalidOperationException($"Nessun volume {letter}: collegato.");
            output($"Il tipo di file system è {p.FileSystem}. Etichetta del volume: {p.Label}.");
            var errors = new List<string>();
            try { output($"{Directory.EnumerateFileSystemEntries(Machine.FolderOf(p), "*", SearchOption.AllDirectories).Count()} file e cartelle elaborati."); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { errors.Add(e.Message); }
            using var raw = RawDevice.OpenPhysicalDisk(d.Number);
            var volume = new SubDevice(raw, p.Offset, p.Size, $"{letter}:");
            if (PartitionTable.DetectFileSystem(PartitionTable.Bytes(volume, 0, 512)) != FileSystemType.Unknown)
                try { output($"Struttura del file system: {RecoveryService.ScanFileSystem(volume, false, ct).Count} voci."); }
                catch (InvalidDataException e) { errors.Add(e.Message); }
            if (sectors && DiskImager.Copy(volume, null, null, ct, 1, int.MaxValue).BadSectorOffsets.Count is > 0 and var bad)
                errors.Add($"{bad} settori danneggiati.");
            errors.ForEach(e => output("Errore: " + e));
            // The fix flag only changes the closing message and nothing on the volume is repaired,
            // unlike chkdsk /f, which corrects the errors it finds.
            return errors.Count == 0 ? new ChkdskResult("Windows ha analizzato il file system senza trovare problemi.", false)
                : new ChkdskResult($"Trovati {errors.Count} problemi" + (fix ? " non correggibili: salva subito i dati (Recupero dati)." : ": riesegui con la correzione."), true);
        }, ct);
    }
}
