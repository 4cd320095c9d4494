using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Licensing;
using Torvizo.Core.Remote;

namespace Torvizo.Core.Backup;

/// <summary>Dove si trova ora la destinazione di un lavoro.</summary>
public sealed record ResolvedDestination(string RootPath);

/// <summary>Trova la cartella di una destinazione, se è collegata.</summary>
public sealed class DestinationResolver
{
    private readonly AppPaths _paths;

    public DestinationResolver(AppPaths paths) => _paths = paths;

    /// <summary>Folder: la cartella; External: il volume con quel seriale più Path; Remote: l'appoggio locale di jobId.</summary>
    public ResolvedDestination? TryResolve(DestinationSpec spec, Guid? jobId = null)
    {
        switch (spec.Kind)
        {
            case DestinationKind.Folder:
                if (spec.Path.Length == 0) return null;
                if (!Directory.Exists(spec.Path))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(spec.Path)))) return null;
                    Directory.CreateDirectory(spec.Path);
                }
                return new ResolvedDestination(spec.Path);
            case DestinationKind.External:
                var volume = VolumeList.Get().FirstOrDefault(v => v.Serial == spec.VolumeSerial);
                return volume is null ? null
                    : new ResolvedDestination(Path.Combine(volume.Root, BackupLayout.ToDisk(spec.Path.TrimStart('\\', '/'))));
            default:
                return jobId is { } id ? new ResolvedDestination(Path.Combine(_paths.Root, "Staging", id.ToString("N"))) : null;
        }
    }
}

/// <summary>Esegue i lavori: destinazione, cartella del lavoro, registro, modalità, esito.</summary>
public sealed class BackupEngine
{
    private readonly JobStore _jobs;
    private readonly AppPaths _paths;
    private readonly IBackupInteraction? _interaction;
    private readonly Func<Module, bool> _isEnabled;
    private readonly HashSet<Guid> _running = [];
    private const string CancelledText = "Interrotto dall'utente.";

    public BackupEngine(JobStore jobs, AppPaths paths, IBackupInteraction? interaction, Func<Module, bool> isEnabled)
    {
        _jobs = jobs;
        _paths = paths;
        _interaction = interaction;
        _isEnabled = isEnabled;
        Resolver = new DestinationResolver(paths);
    }

    public DestinationResolver Resolver { get; }

    /// <summary>Dal thread dell'esecuzione.</summary>
    public event Action<Guid, BackupProgress>? Progress;
    public event Action<Guid, RunRecord>? Completed;

    public bool IsRunning(Guid jobId) { lock (_running) return _running.Contains(jobId); }

    /// <summary>Il modulo della licenza richiesto dalla modalità e non attivo.</summary>
    public Module? MissingModule(BackupJob job)
    {
        var m = job.Mode switch
        {
            BackupMode.Sync => Module.Sync,
            BackupMode.DiskImage => Module.Image,
            BackupMode.Clone => Module.Clone,
            _ => Module.Backup,
        };
        return _isEnabled(m) ? null : m;
    }

    public async Task<RunRecord> RunAsync(Guid jobId, CancellationToken ct)
    {
        var job = _jobs.Get(jobId) ?? throw new InvalidOperationException("Il backup non esiste più.");
        lock (_running)
            if (!_running.Add(jobId)) throw new InvalidOperationException($"Il backup \"{job.Name}\" è già in corso.");
        var run = new RunRecord { JobId = jobId, StartedUtc = DateTime.UtcNow };
        try
        {
            Progress?.Invoke(jobId, new BackupProgress("Preparazione", 0, 0, 0, 0));
            if (MissingModule(job) is { } need)
                (run.Outcome, run.Message) = (RunOutcome.Failed, $"La funzione \"{ModuleInfo.Name(need)}\" non è inclusa nella licenza attiva.");
            else if ((job.Mode == BackupMode.Clone ? null : await ResolveAsync(job, ct)) is var dest && dest is null && job.Mode != BackupMode.Clone)
                (run.Outcome, run.Message) = (RunOutcome.Skipped, "Destinazione non collegata: backup saltato.");
            else await Task.Run(() => Execute(job, dest, run, ct), CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            (run.Outcome, run.Message) = (RunOutcome.Cancelled, CancelledText);
        }
        catch (Exception e)
        {
            (run.Outcome, run.Message) = (RunOutcome.Failed, e.Message);
        }
        finally
        {
            lock (_running) _running.Remove(jobId);
        }
        run.FinishedUtc = DateTime.UtcNow;
        Log.Info($"Backup \"{job.Name}\": {run.Outcome}, {run.Message}");
        _jobs.AddRun(run);
        Completed?.Invoke(jobId, run);
        return run;
    }

    /// <summary>Se manca avvia una volta il programma che la sblocca, poi la chiede o la attende; null: si salta.</summary>
    private async Task<ResolvedDestination?> ResolveAsync(BackupJob job, CancellationToken ct)
    {
        var dest = Resolver.TryResolve(job.Destination, job.Id);
        if (dest is null && job.Destination is { AutoLaunchUnlocker: true, UnlockerPath: { } unlocker })
        {
            try { using var p = Process.Start(unlocker); await p.WaitForExitAsync(ct); }
            catch (Win32Exception e) { Log.Warn($"Avvio di {unlocker}: {e.Message}"); }
            dest = Resolver.TryResolve(job.Destination, job.Id);
        }
        if (dest is not null || _interaction is null) return dest;
        if (job.PromptIfDestinationMissing)
        {
            while (dest is null && await _interaction.AskInsertDestinationAsync(job, ct))
                dest = Resolver.TryResolve(job.Destination, job.Id);
            return dest;
        }
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _interaction.ShowWaiting(job, $"In attesa della destinazione {job.Destination}: collegala per avviare il backup.", wait);
        try
        {
            while ((dest = Resolver.TryResolve(job.Destination, job.Id)) is null) await Task.Delay(2000, wait.Token);
            return dest;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        finally { _interaction.HideWaiting(job); }
    }

    /// <summary>dest null: Clone, senza cartella del lavoro.</summary>
    private void Execute(BackupJob job, ResolvedDestination? dest, RunRecord run, CancellationToken ct)
    {
        // Remota: l'appoggio riceve prima ciò che manca dei metadati del server, i dati nuovi vanno sul server dopo la modalità.
        using var remote = dest is not null && job.Destination.IsRemote ? RemoteStores.Create(job.Destination.Remote) : null;
        var jobFolder = dest is null ? "" : Prepare(job, dest, remote, ct);
        if (remote is not null)
        {
            if (_jobs.Get(job.Id) is { } saved && saved.Destination.Remote.HostKeyFingerprint != job.Destination.Remote.HostKeyFingerprint)
            {
                saved.Destination.Remote.HostKeyFingerprint = job.Destination.Remote.HostKeyFingerprint;
                _jobs.Save(saved);
            }
            RemoteMirror.PrepareStaging(remote, new BackupLocation(jobFolder), job, ct);
        }
        var before = remote is null ? null : RemoteMirror.Entries(jobFolder);
        BackupInfo? info = null;
        if (dest is not null)
        {
            info = BackupLayout.ReadInfo(jobFolder) ?? new BackupInfo();
            info.JobId = job.Id;
            info.JobName = job.Name;
            info.Mode = job.Mode;
            info.Encrypted = job.Archive.Encrypt && (BackupModes.IsChain(job.Mode) || job.Mode == BackupMode.DiskImage);
            BackupLayout.WriteInfo(jobFolder, info);
        }
        var stamp = dest is null ? DateTime.UtcNow.ToString(BackupLayout.StampFormat, CultureInfo.InvariantCulture) : BackupLayout.NewStamp(jobFolder);
        var log = new RunLog(Path.Combine(_paths.LogsDir, $"{Fmt.SafeFileName(job.Name)} {stamp} {job.Id.ToString("N")[..8]}.log"));
        run.LogFile = log.File;
        try
        {
            log.Info($"Backup \"{job.Name}\" ({BackupModes.Name(job.Mode)}) " + (dest is null ? "su " + job.CloneTarget : "in " + jobFolder));
            using var shadow = job.UseShadowCopy ? ShadowCopy.Create() : null;
            var ctx = new RunContext
            {
                Job = job, JobFolder = jobFolder, Stamp = stamp, Log = log, Ct = ct,
                Progress = new ProgressTo(p => Progress?.Invoke(job.Id, p)),
                Password = info is { Encrypted: true } && job.Archive.ProtectedPassword is { } pw ? Secrets.Unprotect(pw) : null,
                ReadRoot = shadow is null ? null : shadow.Map,
            };
            var summary = RunMode(ctx);
            if (remote is not null)
            {
                Progress?.Invoke(job.Id, new BackupProgress("Invio al server", 0, 0, 0, 0));
                RemoteMirror.Push(remote, jobFolder, job.DestinationFolderName, before!, ct);
                log.Info($"Inviato a {job.Destination.Remote}");
            }
            (run.Outcome, run.Message) = log.Warnings > 0
                ? (RunOutcome.Warnings, $"{summary} ({log.Warnings} avvisi)") : (RunOutcome.Success, summary);
            log.Info("Esito: " + run.Message);
        }
        catch (Exception e)
        {
            log.Info("Esito: " + (e is OperationCanceledException ? CancelledText : e.Message));
            throw;
        }
        finally { log.Close(); }
    }

    /// <summary>Alla prima esecuzione sceglie una cartella che non sia di un altro lavoro, anche sul server.</summary>
    private string Prepare(BackupJob job, ResolvedDestination dest, IRemoteStore? remote, CancellationToken ct)
    {
        if (job.DestinationFolderName.Length == 0)
        {
            var name = Fmt.SafeFileName(job.Name);
            var folder = name;
            var onServer = remote?.List("", ct).Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            for (var i = 2; onServer.Contains(folder) || Directory.Exists(Path.Combine(dest.RootPath, folder))
                && BackupLayout.ReadInfo(Path.Combine(dest.RootPath, folder))?.JobId != job.Id; i++) folder = $"{name} ({i})";
            job.DestinationFolderName = folder;
            if (_jobs.Get(job.Id) is { } saved) { saved.DestinationFolderName = folder; _jobs.Save(saved); }
        }
        var jobFolder = Path.Combine(dest.RootPath, job.DestinationFolderName);
        Directory.CreateDirectory(jobFolder);
        return jobFolder;
    }

    /// <summary>La modalità del lavoro.</summary>
    private static string RunMode(RunContext ctx) => ctx.Job.Mode switch
    {
        BackupMode.Current => CurrentMode.Run(ctx),
        BackupMode.Mirror => MirrorMode.Run(ctx),
        BackupMode.Snapshot => SnapshotMode.Run(ctx),
        BackupMode.Sync => SyncMode.Run(ctx),
        BackupMode.Full or BackupMode.Incremental or BackupMode.Differential => ChainMode.Run(ctx),
        BackupMode.DiskImage => ImageMode.Run(ctx),
        BackupMode.Clone => CloneMode.Run(ctx),
        _ => throw new InvalidOperationException("Modalità non supportata: " + BackupModes.Name(ctx.Job.Mode)),
    };

    private sealed class ProgressTo(Action<BackupProgress> report) : IProgress<BackupProgress>
    {
        public void Report(BackupProgress value) => report(value);
    }
}
