using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Imaging;
using Torvizo.Core.Recovery;
using Torvizo.Core.Remote;
using Torvizo.Phone;

namespace Torvizo.App.ViewModels;

public sealed partial class RestoreViewModel : PageViewModel
{
    private BackupLocation? _location;
    private RestoreService? _service;
    private string? _password;
    private BackupJob? _job;
    private ImageDevice? _image;

    public ObservableCollection<RestoreSource> Sources { get; } = new();
    public ObservableCollection<RestorePoint> Points { get; } = new();
    public ObservableCollection<FileNode> Tree { get; } = new();
    public ObservableCollection<DiskChoice> DiskTargets { get; } = new();

    public IReadOnlyList<ConflictOption> ConflictOptions { get; } =
    [
        new(ConflictPolicy.ReplaceIfDifferent, "Sostituisci solo se diverso"),
        new(ConflictPolicy.Keep, "Mantieni entrambi (aggiunge un suffisso)"),
        new(ConflictPolicy.ReplaceAlways, "Sostituisci sempre"),
        new(ConflictPolicy.Skip, "Non sostituire i file esistenti")
    ];

    [ObservableProperty] private RestoreSource? _selectedSource;
    [ObservableProperty] private RestorePoint? _selectedPoint;

    [ObservableProperty] private bool _toOriginal = true;
    [ObservableProperty] private string _targetFolder = "";
    [ObservableProperty] private ConflictOption _conflict;

    [ObservableProperty] private string _pointInfo = "";
    [ObservableProperty] private bool _canRestoreToOriginal = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilePoint))]
    private bool _isImagePoint;
    public bool IsFilePoint => !IsImagePoint;
    [ObservableProperty] private bool _imageExplored;
    private readonly List<BlockDevice> _imageParts = [];
    /// <summary>
    /// Keys are full tree paths, compared case-insensitively like the selection matching.
    /// </summary>
    private readonly Dictionary<string, (BlockDevice dev, RecoverableFile file)> _imageFiles =
        new(StringComparer.OrdinalIgnoreCase);
    [ObservableProperty] private DiskChoice? _selectedDiskTarget;

    public RestoreViewModel()
    {
        // The default is the first option, "replace only if different".
        Conflict = ConflictOptions[0];
        LoadSources();
        ShowsDisks(ShowDiskTargets);
    }

    public override string Title => "Ripristino";
    public override double MinPageHeight => 660;

    public override void OnShown()
    {
        // Skipped while an operation runs, since reloading clears and rebuilds Sources.
        if (!IsBusy) LoadSources();
    }

    /// <summary>Seleziona la sorgente del backup indicato.</summary>
    public void SelectJob(Guid jobId)
    {
        // Reload first so a job created since the last load can be found.
        LoadSources();
        SelectedSource = Sources.FirstOrDefault(s => s.Job?.Id == jobId);
    }

    private void LoadSources()
    {
        // Sources are recreated, so the selection is restored by its display text. Setting it
        // reloads that source.
        var keep = SelectedSource?.Display;
        Sources.Clear();
        // Payload and Clone jobs are not listed on this page.
        foreach (var job in App.Jobs.Jobs.Where(j =>
                     j.Mode is not (BackupMode.Payload or BackupMode.Clone)))
        {
            // I backup a cloud/rete non ci sono finché restano nello staging locale:
            // la sorgente scarica prima il punto scelto dal server.
            if (job.Destination.Kind == DestinationKind.Remote)
                Sources.Add(new RestoreSource($"{job.Name}  →  {job.Destination}",
                    () => RemoteMirror.StagingLocation(App.Paths, job), job));
            else
                Sources.Add(new RestoreSource($"{job.Name}  →  {job.Destination}",
                    () =>
                    {
                        var dest = App.Engine.Resolver.TryResolve(job.Destination);
                        return dest is null ? null : new BackupLocation(Path.Combine(dest.RootPath, job.DestinationFolderName));
                    }, job));
        }

        // I backup del telefono (sorgente fissa):
        var phoneDest = App.ResolvePhoneDestination();
        if (phoneDest is not null)
        {
            var phoneRoot = Path.Combine(phoneDest.RootPath, PhoneServer.PhonesDir);
            foreach (var (loc, info) in BackupLocation.Discover(phoneRoot))
            {
                Sources.Add(new RestoreSource(
                    $"{info.JobName}  →  {loc.JobFolder}", () => loc, null));
            }
        }

        if (keep is not null) SelectedSource = Sources.FirstOrDefault(s => s.Display == keep);

        // Nel disco di soccorso i backup possono trovarsi in cartelle su altre unità: cerchiamo.
        if (App.IsRescue)
            _ = DiscoverOnDrivesAsync();
    }

    /// <summary>Nella unità di soccorso cerca i backup presenti su tutte le unità collegate.</summary>
    private async Task DiscoverOnDrivesAsync()
    {
        var found = await Task.Run(() => BackupLocation.DiscoverOnFixedDrives());
        Log.Info($"Backup trovati sulle unità: {found.Count}");
        foreach (var (loc, info) in found)
        {
            var display = $"{info.JobName}  →  {loc.JobFolder}";
            // Skip locations already listed under the same display text.
            if (Sources.Any(s => s.Display == display)) continue;
            Sources.Add(new RestoreSource(display, () => loc, null));
        }
        if (SelectedSource is null && Sources.Count > 0) SelectedSource = Sources[0];
    }

    private async Task LoadSourceAsync(RestoreSource? value)
    {
        // Reset all per-source state before any await, so no command can use a previous source's
        // service, location or password while this one loads.
        Points.Clear();
        ClearPoint();
        _location = null;
        _service = null;
        _password = null;
        _job = value?.Job;
        if (value is null) return;

        var loc = value.Resolve();
        if (loc is null)
        {
            Status = "La destinazione di questo backup non è collegata: collega il disco e premi Aggiorna.";
            return;
        }

        // Backup a cloud/rete: il punto scelto si scarica nello staging solo al bisogno.
        if (value.IsRemote)
        {
            var ready = false;
            await RunBusyAsync("Collegamento al server remoto…", ct =>
            {
                Directory.CreateDirectory(loc.JobFolder);
                using var remote = RemoteStores.Create(value.Job!.Destination.Remote!);
                RemoteMirror.PrepareStaging(remote, loc, value.Job, ct);
                ready = true;
                return Task.CompletedTask;
            }, true);
            // The remote preparation awaits, so the user may have picked another source meanwhile.
            // Stop if staging did not finish or the selection moved on, so this stale load does
            // not overwrite the newer one.
            if (!ready || SelectedSource != value) return;
        }

        try
        {
            _service = new RestoreService(loc);
            _location = loc;
            var protectedPassword = value.Job?.Archive.ProtectedPassword;
            // Only sources tied to a job carry a stored password. The others prompt later in
            // EnsurePassword.
            if (protectedPassword is not null) _password = Secrets.Unprotect(protectedPassword);

            // The order from ListPoints is reversed. SelectedPoint then takes the first item,
            // which is the last one ListPoints returned.
            foreach (var p in _service.ListPoints().AsEnumerable().Reverse()) Points.Add(p);
            Status = Points.Count == 0
                ? "Nessun punto di ripristino: il backup non è ancora stato eseguito."
                : $"{Points.Count} punti di ripristino.";
            CanRestoreToOriginal = _service.Info.Sources.Count > 0;
            // Without recorded original sources, restoring to a target folder is the only option.
            if (!CanRestoreToOriginal) ToOriginal = false;
            SelectedPoint = Points.FirstOrDefault();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Status = ex.Message;
        }
    }

    private void ClearPoint()
    {
        Tree.Clear();
        PointInfo = "";
        ImageExplored = false;
        _imageFiles.Clear();
        // Partition views are disposed before the image they read from.
        foreach (var d in _imageParts) d.Dispose();
        _imageParts.Clear();
        _image?.Dispose();
        _image = null;
    }

    private void BuildTree(Manifest m)
    {
        var dirs = new Dictionary<string, FileNode>(StringComparer.OrdinalIgnoreCase);

        FileNode GetDir(string rel)
        {
            if (dirs.TryGetValue(rel, out var existing)) return existing;
            var slash = rel.LastIndexOf('\\');
            // Parent folders are created recursively. A path with no backslash is a top-level
            // folder and goes straight into Tree.
            var parent = slash < 0 ? null : GetDir(rel[..slash]);
            var name = slash < 0 ? rel : rel[(slash + 1)..];
            // Per le cartelle salvate tramite una giunzione mostriamo il percorso reale:
            // senza di questo sembrano cartelle aggiuntive del backup.
            if (slash < 0 && m.Sources.TryGetValue(rel, out var junction))
                name = $"{rel}   ({junction})";
            var node = new FileNode(name, rel, isDir: true, parent);
            (parent?.Children ?? Tree).Add(node);
            dirs[rel] = node;
            return node;
        }

        // Directories go in first, so empty folders also appear in the tree.
        foreach (var d in m.Directories) GetDir(d);

        foreach (var entry in m.Files)
        {
            var slash = entry.Path.LastIndexOf('\\');
            var parent = slash < 0 ? null : GetDir(entry.Path[..slash]);
            var node = new FileNode(entry.Path[(slash + 1)..], entry.Path, false, parent)
            {
                Size = entry.Size,
                Modified = entry.MtimeUtc.ToLocalTime()
            };
            (parent?.Children ?? Tree).Add(node);
        }

        // A single root is expanded to spare a click.
        if (Tree.Count == 1) Tree[0].IsExpanded = true;
    }

    [RelayCommand]
    private void Refresh() => LoadSources();

    [RelayCommand]
    private void OpenBackupFolder()
    {
        var folder = Pickers.Folder("Cartella che contiene un backup Torvizo (anche un disco intero)");
        if (folder is null) return;
        var found = BackupLocation.Discover(folder);
        if (found.Count == 0)
        {
            Dialogs.Info("Nessun backup trovato", "In questa cartella (e nelle sottocartelle fino a 3 livelli) non ci sono backup di Torvizo.");
            return;
        }
        RestoreSource? first = null;
        foreach (var (loc, info) in found)
        {
            var source = new RestoreSource($"{info.JobName}  →  {loc.JobFolder}", () => loc, null);
            Sources.Add(source);
            // The first discovered backup becomes the selection.
            first ??= source;
        }
        SelectedSource = first;
    }

    [RelayCommand]
    private void BrowseTarget()
    {
        var folder = Pickers.Folder("Cartella in cui ripristinare");
        if (folder is null) return;
        TargetFolder = folder;
        // Choosing a folder switches to target folder mode.
        ToOriginal = false;
    }

    private bool EnsurePassword()
    {
        // Asks only for encrypted backups, and only while no password is known. A cancelled or
        // empty entry stops the operation.
        if (_service?.Info.Encrypted != true || !string.IsNullOrEmpty(_password)) return true;
        _password = Dialogs.Input("Backup cifrato", "Inserisci la password del backup:",
            secret: true);
        return !string.IsNullOrEmpty(_password);
    }

    /// <summary>
    /// Per i backup a cloud/rete: scarica dal server i dati del punto scelto.
    /// </summary>
    private void Hydrate(string stamp, CancellationToken ct)
    {
        // Does nothing for local backups.
        if (SelectedSource?.IsRemote != true || _job is null || _location is null) return;
        // Hydrate runs inside the busy work, so the status update goes through OnUi.
        OnUi(() => Status = "Scaricamento dei dati dal server…");
        using var remote = RemoteStores.Create(_job.Destination.Remote!);
        RemoteMirror.HydrateForPoint(remote, _location, _job, stamp, ct);
    }

    [RelayCommand]
    private async Task Restore()
    {
        if (_service is null || SelectedPoint is null) return;
        var selection = new List<string>();
        foreach (var n in Tree) n.CollectSelection(selection);
        if (selection.Count == 0)
        {
            Dialogs.Info("Nessun file selezionato", "Seleziona i file o le cartelle da ripristinare.");
            return;
        }

        // Only true counts here, so a partly checked root makes the restore selective. When
        // everything is checked, Selection is null.
        var all = Tree.All(n => n.IsChecked == true);

        // Image points have no original location, so extraction always needs a target folder.
        if (!ToOriginal || IsImagePoint)
        {
            if (string.IsNullOrWhiteSpace(TargetFolder))
            {
                Dialogs.Info("Scegli dove ripristinare", "Seleziona una cartella di destinazione.");
                return;
            }
        }

        // Image extraction reads files found by ExploreImage, which has already asked for the
        // password.
        if (IsImagePoint)
        {
            await ExtractFromImage(selection, all);
            return;
        }

        if (!EnsurePassword()) return;

        var where = ToOriginal ? "nelle posizioni originali" : $"in {TargetFolder}";
        if (!Dialogs.Confirm("Ripristinare?",
                $"Verranno ripristinati i file selezionati del {SelectedPoint.Display} {where}.\n" +
                $"File già presenti: {Conflict.Text.ToLowerInvariant()}.",
                "Ripristina", destructive: false, cancel: "Annulla")) return;

        // The stamp is captured before the background work, so changing the selected point during
        // the run has no effect.
        var stamp = SelectedPoint.Stamp;
        var options = new RestoreOptions
        {
            TargetFolder = ToOriginal ? null : TargetFolder,
            Conflict = Conflict.Policy,
            Selection = all ? null : selection,
            Password = _password
        };
        RestoreResult? result = null;
        await RunBusyAsync("Ripristino in corso…", ct =>
        {
            Hydrate(stamp, ct);
            var progress = new Progress<BackupProgress>(p => ReportProgress(
                p.BytesTotal > 0 ? 100.0 * p.BytesDone / p.BytesTotal : 0,
                $"Ripristino: {p.FilesDone:N0} di {p.FilesTotal:N0} file"));
            result = _service.Restore(stamp, options, new SyncProgress(progress), ct);
            return Task.CompletedTask;
        });
        // No result means the work did not complete.
        if (result is null) return;
        Status = $"Ripristinati {result.Restored:N0} file ({Fmt.Bytes(result.Bytes)}), saltati {result.Skipped:N0}, " +
                 $"errori {result.Failed:N0}.";
        if (result.Failed > 0)
            Dialogs.Error("Ripristino completato con errori",
                string.Join("\n", result.Errors.Take(15)) + (result.Errors.Count > 15 ? $"\n… e altri {result.Errors.Count - 15}" : ""));
        else
            Dialogs.Info("Ripristino completato", Status);
    }

    [RelayCommand]
    private async Task Verify()
    {
        if (_service is null || SelectedPoint is null) return;
        if (!EnsurePassword()) return;
        var stamp = SelectedPoint.Stamp;
        if (IsImagePoint)
        {
            List<string>? problems = null;
            await RunBusyAsync("Verifica dell'immagine…", ct =>
            {
                Hydrate(stamp, ct);
                using var img = new ImageDevice(_location!, stamp, _password);
                // Math.Max(1, …) keeps the division defined when the total is 0.
                problems = img.Verify(new Progress<(long, long)>(p => ReportProgress(
                    100.0 * p.Item1 / Math.Max(1, p.Item2), "Verifica dei blocchi…")), ct);
                return Task.CompletedTask;
            });
            if (problems is null) return;
            if (problems.Count == 0) Dialogs.Info("Immagine integra", "Tutti i blocchi corrispondono ai checksum.");
            else Dialogs.Error("Problemi nell'immagine", string.Join("\n", problems.Take(20)));
            return;
        }

        VerifyResult? result = null;
        await RunBusyAsync("Verifica dell'integrità…", ct =>
        {
            Hydrate(stamp, ct);
            var progress = new Progress<BackupProgress>(p => ReportProgress(
                p.BytesTotal > 0 ? 100.0 * p.BytesDone / p.BytesTotal : 0,
                $"Verifica: {p.FilesDone:N0} di {p.FilesTotal:N0} file"));
            result = _service.Verify(stamp, _password, new SyncProgress(progress), ct);
            return Task.CompletedTask;
        });
        if (result is null) return;
        Status = result.IsOk ? $"Verifica superata: {result.Checked:N0} file integri."
            : $"{result.Problems.Count} problemi su {result.Checked:N0} file.";
        if (result.IsOk) Dialogs.Info("Backup integro", Status);
        else Dialogs.Error("Problemi nel backup", string.Join("\n", result.Problems.Take(20)));
    }

    /// <summary>
    /// Fire-and-forget: LoadSourceAsync guards itself against being overtaken by a newer selection
    /// after its await.
    /// </summary>
    partial void OnSelectedSourceChanged(RestoreSource? value) => _ = LoadSourceAsync(value);

    partial void OnSelectedPointChanged(RestorePoint? value)
    {
        ClearPoint();
        if (value is null || _service is null) return;

        IsImagePoint = value.Mode == BackupMode.DiskImage;
        // Image points can never be restored to their original place.
        CanRestoreToOriginal = !IsImagePoint && _service.Info.Sources.Count > 0;
        if (IsImagePoint)
        {
            PointInfo = "Immagine disco: puoi esplorarne i file, ripristinarla su un disco o verificarla.";
            ToOriginal = false;
            // Disks are listed only once per page, on the first image point.
            if (DiskTargets.Count == 0) LoadDisksQuietlyAsync();
            return;
        }

        // Scegliere un punto è solo visualizzazione: niente scarichi dal server.
        // Ripristinare o verificare scarica i dati di quel punto (Hydrate).
        var m = _service.LoadManifest(value.Stamp);
        PointInfo = $"{m.Files.Count:N0} file, {Fmt.Bytes(m.Files.Sum(f => f.Size))}" +
                    (value.Available ? "" : " — ATTENZIONE: dati di questo punto non più completi");
        BuildTree(m);
    }

    private void ShowDiskTargets(List<DiskInfo> disks)
    {
        var keep = SelectedDiskTarget?.Target;
        DiskTargets.Clear();
        // Protected disks and disks hosting Windows are never offered as targets.
        foreach (var d in disks.Where(d => !d.IsProtected && !DiskManager.HostsWindows(d)))
        {
            DiskTargets.Add(new DiskChoice(
                $"Disco intero {d.Number}: {d.FriendlyName} ({Fmt.Bytes(d.Size)})",
                Torvizo.Core.Disks.DiskTargets.FromDisk(d)));
            foreach (var p in d.Partitions)
                DiskTargets.Add(new DiskChoice(
                    $"    Partizione {p.PartitionNumber} {(p.DriveLetter is { } letter ? letter + ":" : "")} {p.Volume?.Label} ({Fmt.Bytes(p.Size)}) del disco {d.Number}",
                    Torvizo.Core.Disks.DiskTargets.FromPartition(d, p)));
        }

        // The choices are rebuilt as new objects, so the previous selection is found again through
        // DiskChoice.Same.
        if (keep is not null)
            SelectedDiskTarget = DiskTargets.FirstOrDefault(c => DiskChoice.Same(c.Target, keep));
    }

    [RelayCommand]
    private async Task ExploreImage()
    {
        if (_location is null || SelectedPoint is null) return;
        if (!EnsurePassword()) return;
        var stamp = SelectedPoint.Stamp;

        // Disposes the previously opened image and its partition views before a new image is
        // opened.
        ClearPoint();

        var found = new List<(string root, BlockDevice dev, List<RecoverableFile> files)>();
        await RunBusyAsync("Lettura dei file contenuti nell'immagine…", ct =>
        {
            Hydrate(stamp, ct);
            var img = new ImageDevice(_location, stamp, _password);
            // _image is assigned inside the work, so ClearPoint can dispose it later. If opening
            // the image fails, it stays null and the tree is not built.
            _image = img;
            // A volume image has no partition table. It is treated as a single partition covering
            // the whole image, with its file system detected from the first 512 bytes.
            var parts = img.Header.Kind == "volume"
                ? [new PartitionInfo(1, 0, img.Length, "volume", "Volume",
                    PartitionTable.DetectFileSystem(img.ReadBytes(0, 512)))]
                : PartitionTable.Read(img);
            // Partitions with an unknown file system are skipped. Each SubDevice is kept in
            // _imageParts so ClearPoint disposes it.
            foreach (var part in parts.Where(p => p.FileSystem != FileSystemType.Unknown))
            {
                var sub = new SubDevice(img, part.Offset, part.Length, part.ToString());
                _imageParts.Add(sub);
                try
                {
                    var files = RecoveryService.ScanFileSystem(sub, includeDeleted: true, ct: ct)
                        .Where(f => !f.IsDeleted).ToList();
                    found.Add(($"Partizione {part.Index} ({part.FileSystem}, {Fmt.Bytes(part.Length)})", sub, files));
                }
                catch (InvalidDataException ex)
                {
                    Log.Warn($"Partizione {part.Index} dell'immagine non leggibile: {ex.Message}");
                }
            }
            return Task.CompletedTask;
        }, true);
        // A null image means opening failed or the work did not complete, so the tree stays empty.
        if (_image is null) return;

        foreach (var (root, dev, files) in found)
        {
            var rootNode = new FileNode(root, root, isDir: true, null);
            Tree.Add(rootNode);
            // The empty relative path maps to the partition node, so top-level files and folders
            // attach directly under it.
            var dirs = new Dictionary<string, FileNode>(StringComparer.OrdinalIgnoreCase) { [""] = rootNode };
            FileNode GetDir(string rel)
            {
                if (dirs.TryGetValue(rel, out var d)) return d;
                var slash = rel.LastIndexOf('\\');
                // Recursion creates any missing parent folders, ending at the "" root entry.
                var parent = GetDir(slash < 0 ? "" : rel[..slash]);
                // Folder paths use the same "root\\rel" form as the file keys stored in
                // _imageFiles, so the prefix matching in ExtractFromImage works.
                var node = new FileNode(slash < 0 ? rel : rel[(slash + 1)..], root + "\\" + rel, true, parent);
                parent.Children.Add(node);
                dirs[rel] = node;
                return node;
            }
            foreach (var f in files.Where(f => !f.IsDirectory).OrderBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase))
            {
                var parent = GetDir(f.Folder);
                var full = root + "\\" + f.FullPath;
                var node = new FileNode(f.Name, full, false, parent) { Size = f.Size, Modified = f.Modified };
                parent.Children.Add(node);
                _imageFiles[full] = (dev, f);
            }
            // Partition roots start unchecked.
            rootNode.IsChecked = false;
        }
        ImageExplored = Tree.Count > 0;
        Status = ImageExplored
            ? "Seleziona i file da estrarre e la cartella di destinazione, poi premi Ripristina."
            : "Nessun file system leggibile nell'immagine.";
    }

    private async Task ExtractFromImage(List<string> selection, bool all)
    {
        // A selected path matches itself or anything below it. The "\\" is required so that
        // "Partizione 1\\Doc" does not also pull in "Partizione 1\\Documenti". Grouping by device
        // extracts each partition in a single call.
        var chosen = _imageFiles.Where(kv => all || selection.Any(s =>
                kv.Key.Equals(s, StringComparison.OrdinalIgnoreCase) ||
                kv.Key.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase)))
            .GroupBy(kv => kv.Value.dev)
            .ToList();
        var target = TargetFolder;
        var saved = 0;
        var failed = 0;
        var done = false;
        await RunBusyAsync("Estrazione dei file dall'immagine…", ct =>
        {
            foreach (var part in chosen)
            {
                var r = RecoveryService.Extract(part.Key, part.Select(kv => kv.Value.file), target, ct: ct);
                saved += r.Saved;
                failed += r.Failed;
            }
            done = true;
            return Task.CompletedTask;
        }, true);
        if (!done) return;
        Status = $"Estratti {saved:N0} file in {target}" + (failed > 0 ? $", {failed} errori." : ".");
        Dialogs.Info("Estrazione completata", Status);
    }

    [RelayCommand]
    private async Task RestoreImageToDisk()
    {
        if (_location is null || SelectedPoint is null || SelectedDiskTarget is null)
        {
            Dialogs.Info("Scegli la destinazione", "Seleziona il disco o la partizione su cui ripristinare l'immagine.");
            return;
        }
        // Writing to a disk needs administrator rights. Both checks run before the typed
        // confirmation.
        if (!RequireAdmin() || !EnsurePassword()) return;
        var target = SelectedDiskTarget;
        if (!Dialogs.ConfirmTyped("Ripristino dell'immagine",
                $"Il contenuto di \"{target.Display.Trim()}\" verrà sostituito da quello dell'immagine del " +
                $"{SelectedPoint.Display}. I dati attuali andranno persi.", "RIPRISTINA")) return;

        var stamp = SelectedPoint.Stamp;
        var done = false;
        await RunBusyAsync("Ripristino dell'immagine…", ct =>
        {
            Hydrate(stamp, ct);
            var (disk, part) = Torvizo.Core.Disks.DiskTargets.Resolve(App.Disks, target.Target);
            using var img = new ImageDevice(_location, stamp, _password);
            // A "disk" image needs a whole-disk target (no partition); any other kind needs a
            // partition.
            if ((img.Header.Kind == "disk") != (part is null))
                throw new InvalidOperationException(part is null
                    ? "L'immagine è di una partizione: scegli una partizione come destinazione."
                    : "L'immagine è di un disco intero: scegli un disco intero come destinazione.");
            using var writer = part is null
                ? DiskTargetWriter.OpenDisk(App.Disks, disk.Number)
                : DiskTargetWriter.OpenPartition(App.Disks, disk.Number, part.PartitionNumber);
            ImageRestorer.Restore(img, writer,
                new Progress<(long, long)>(p => ReportProgress(
                    100.0 * p.Item1 / Math.Max(1, p.Item2), "Scrittura " + Fmt.Bytes(p.Item1) + " di " + Fmt.Bytes(p.Item2))), ct);
            done = true;
            return Task.CompletedTask;
        });
        if (!done) return;
        Status = "Immagine ripristinata.";
        Dialogs.Info("Immagine ripristinata",
            "Il ripristino è terminato. Se hai ripristinato il disco di avvio, puoi avviare il PC da quel disco.");
    }
}
