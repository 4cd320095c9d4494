/*
 * Drives a data-recovery page: it lists whole disks and their volumes as sources, scans a chosen
 * source's file systems for existing and deleted files, and saves ticked files to a folder. A scan
 * opens the source device and keeps it in _openDevice until the next scan, because Recover later
 * reads each file through the device recorded for it in _deviceOf. _all holds every scanned row,
 * and Rows is the filtered view that ApplyFilter rebuilds whenever the deleted-only flag or the
 * category changes. Scan, Recover and CreateImage do their work inside RunBusyAsync and report
 * through Status and dialogs afterwards.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Recovery;

namespace Torvizo.App.ViewModels;

/// <summary>Recupero dati: scansione di un volume o disco, file esistenti ed eliminati, salvataggio altrove.</summary>
public sealed partial class RecoveryViewModel : PageViewModel
{
    public override string Title => "Recupero dati";
    public override double MinPageHeight => 600;

    public ObservableCollection<RecoverySource> Sources { get; } = [];
    public ObservableCollection<RecoverableRow> Rows { get; } = [];
    public IReadOnlyList<string> Categories { get; } = ["Tutti", "Immagini", "Documenti", "Video", "Audio", "Archivi", "Altro"];

    [ObservableProperty] private RecoverySource? _selectedSource;
    [ObservableProperty] private bool _includeDeleted = true;
    [ObservableProperty] private bool _onlyDeleted;
    [ObservableProperty] private string _category = "Tutti";

    private readonly List<RecoverableRow> _all = [];
    private readonly Dictionary<RecoverableFile, BlockDevice> _deviceOf = [];
    private BlockDevice? _openDevice;

    /// <summary>
    /// Registers ShowSources to receive disk lists, which it turns into recovery sources.
    /// </summary>
    public RecoveryViewModel() => ShowsDisks(ShowSources);

    public override void OnShown()
    {
        // Disks are loaded automatically only on the first show, when no source exists yet and
        // nothing is running; later reloads go through Refresh.
        if (Sources.Count == 0 && !IsBusy) _ = LoadDisksAsync();
    }

    /// <summary>
    /// The leading dot is trimmed and case is ignored, so ".JPG" and "jpg" both give "Immagini"; an
    /// unknown or empty extension gives "Altro". The names returned must match entries of
    /// Categories for the category filter to pick them.
    /// </summary>
    public static string CategoryOf(string extension) => extension.TrimStart('.').ToLowerInvariant() switch
    {
        "jpg" or "jpeg" or "png" or "gif" or "bmp" or "tif" or "tiff" or "heic" or "webp" or "raw" or "cr2" or "nef" => "Immagini",
        "doc" or "docx" or "xls" or "xlsx" or "ppt" or "pptx" or "pdf" or "txt" or "odt" or "ods" or "rtf" or "csv" => "Documenti",
        "mp4" or "mov" or "avi" or "mkv" or "wmv" or "m4v" or "3gp" => "Video",
        "mp3" or "wav" or "flac" or "m4a" or "aac" or "ogg" or "wma" => "Audio",
        "zip" or "rar" or "7z" or "gz" or "tar" => "Archivi",
        _ => "Altro",
    };

    private void ShowSources(List<DiskInfo> disks)
    {
        // Remembers the selected entry by its display text so it is reselected after the rebuild;
        // otherwise the first source is chosen, or null when there are no disks.
        var keep = SelectedSource?.Display;
        Sources.Clear();
        foreach (var d in disks)
        {
            // Copied to a local so each lambda captures its own disk number.
            var n = d.Number;
            Sources.Add(new RecoverySource($"Disco intero {n}: {d.FriendlyName} ({Fmt.Bytes(d.Size)})", () => RawDevice.OpenPhysicalDisk(n), n, true));
            foreach (var p in d.Partitions.Where(p => p.Volume is not null))
            {
                var display = $"    Volume {(p.DriveLetter is { } l ? l + ": " : "")}{p.Volume!.Label} ({p.Volume.FileSystem}, {Fmt.Bytes(p.Size)}) del disco {n}";
                // Offset and size are copied out so the open lambda does not hold the partition
                // object; each open creates a new physical-disk handle limited to that byte range.
                var (offset, size) = (p.Offset, p.Size);
                Sources.Add(new RecoverySource(display, () => new OwningSubDevice(RawDevice.OpenPhysicalDisk(n), offset, size, display.Trim()), n, false));
            }
        }
        SelectedSource = Sources.FirstOrDefault(s => s.Display == keep) ?? Sources.FirstOrDefault();
    }

    partial void OnOnlyDeletedChanged(bool value) => ApplyFilter();
    partial void OnCategoryChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        Rows.Clear();
        // For example, with OnlyDeleted on and Category "Video", only deleted rows whose category
        // is "Video" remain.
        foreach (var r in _all.Where(r => (!OnlyDeleted || r.File.IsDeleted) && (Category == "Tutti" || r.Category == Category)))
            Rows.Add(r);
    }

    [RelayCommand]
    private Task Refresh() => LoadDisksAsync();

    [RelayCommand]
    private async Task Scan()
    {
        if (!RequireAdmin() || SelectedSource is not { } source) return;
        // The device from the previous scan is released here, together with the rows and device
        // map that referred to it.
        _openDevice?.Dispose();
        _openDevice = null;
        _deviceOf.Clear();
        _all.Clear();
        Rows.Clear();
        // Read once so the scan uses the value from when it started.
        var includeDeleted = IncludeDeleted;
        var found = new List<(BlockDevice dev, RecoverableFile file)>();
        await RunBusyAsync("Scansione in corso…", ct =>
        {
            // Not disposed at the end of the scan, because Recover reads the files back through
            // this device.
            var dev = _openDevice = source.Open();
            // A whole disk is split by its partition table into sub-devices over the same handle,
            // skipping unknown file systems; a volume source is scanned as it is.
            var parts = source.IsWholeDisk
                ? PartitionTable.Read(dev).Where(p => p.FileSystem != FileSystemType.Unknown)
                    .Select(p => (BlockDevice)new SubDevice(dev, p.Offset, p.Length, p.ToString())).ToList()
                : [dev];
            foreach (var part in parts)
            {
                // A partition with invalid data is logged and skipped, so the remaining partitions
                // are still scanned.
                try
                {
                    foreach (var f in RecoveryService.ScanFileSystem(part, includeDeleted: includeDeleted, ct: ct))
                        if (!f.IsDirectory) found.Add((part, f));
                }
                catch (InvalidDataException ex) { Log.Warn($"{part.Description}: {ex.Message}"); }
            }
            return Task.CompletedTask;
        }, indeterminate: true, keepScreenAwake: false);
        // Each file is mapped to the partition device it came from, so Recover knows where to read
        // it.
        foreach (var (dev, f) in found)
        {
            _deviceOf[f] = dev;
            _all.Add(new RecoverableRow(f));
        }
        ApplyFilter();
        // The summary is written only while Status is still empty, so a message left during
        // RunBusyAsync is not overwritten.
        if (Status == "")
            Status = $"{_all.Count:N0} file trovati, {_all.Count(r => r.File.IsDeleted):N0} eliminati.";
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Toggles: if every visible row is ticked, all are cleared; otherwise all are ticked. Rows
        // hidden by the filter are not changed.
        var value = !Rows.All(r => r.IsSelected);
        foreach (var r in Rows) r.IsSelected = value;
    }

    [RelayCommand]
    private async Task Recover()
    {
        // Taken from _all, so ticked rows hidden by the current filter are still recovered.
        var chosen = _all.Where(r => r.IsSelected).Select(r => r.File).ToList();
        if (chosen.Count == 0) { Dialogs.Info("Nessun file selezionato", "Spunta i file da recuperare."); return; }
        var target = Pickers.Folder("Cartella in cui salvare i file recuperati (su un altro disco)");
        if (target is null) return;
        var saved = 0;
        var failed = 0;
        var done = false;
        await RunBusyAsync("Recupero dei file…", ct =>
        {
            // Grouped by source device so that each Extract call reads from a single device; the
            // counts are summed.
            foreach (var group in chosen.GroupBy(f => _deviceOf[f]))
            {
                var r = RecoveryService.Extract(group.Key, group, target, ct: ct);
                saved += r.Saved;
                failed += r.Failed;
            }
            done = true;
            return Task.CompletedTask;
        }, indeterminate: true);
        // done is set only when every group has been processed, so a cancelled or failed run shows
        // no summary.
        if (!done) return;
        Status = $"Recuperati {saved:N0} file in {target}" + (failed > 0 ? $", {failed} non recuperabili." : ".");
        Dialogs.Info("Recupero completato", Status);
    }

    /// <summary>Copia settore per settore della sorgente in un file, prima di insistere su un disco che si sta guastando.</summary>
    [RelayCommand]
    private async Task CreateImage()
    {
        if (!RequireAdmin() || SelectedSource is not { } source) return;
        var path = Pickers.Save("Salva l'immagine", "Immagine disco (*.img)|*.img", "Recupero.img");
        if (path is null) return;
        ImagingResult? result = null;
        await RunBusyAsync("Creazione immagine…", ct =>
        {
            // Unlike the scan device, this one is disposed as soon as the image is written.
            using var dev = source.Open();
            // Math.Max guards against a zero total; for example, 512 MiB done of 2 GiB reports 25
            // percent.
            result = DiskImager.CreateImage(dev, path, new Progress<ImagingProgress>(p => ReportProgress(100.0 * p.Done / Math.Max(1, p.Total),
                $"Copia {Fmt.Bytes(p.Done)} di {Fmt.Bytes(p.Total)} — settori illeggibili: {p.BadSectors}")), ct);
            return Task.CompletedTask;
        }, keepScreenAwake: false);
        // The confirmation appears only when a result exists and the copy was not cancelled.
        if (result is { Cancelled: false })
            Dialogs.Info("Immagine creata", $"{path}\n{Fmt.Bytes(result.BytesRead)} copiati, {result.BadSectorOffsets.Count} settori illeggibili.");
    }
}
