using Torvizo.Core.Common;

namespace Torvizo.Core.Backup;

public sealed class RunRecord
{
    public Guid JobId { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    public RunOutcome Outcome { get; set; }
    public string Message { get; set; } = "";
    /// <summary>Nessuno per le esecuzioni saltate.</summary>
    public string? LogFile { get; set; }
}

public sealed class JobState
{
    public DateTime? LastAttemptUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public RunOutcome? LastOutcome { get; set; }
    public string LastMessage { get; set; } = "";
}

public sealed record BackupProgress(string Phase, int FilesDone, int FilesTotal, long BytesDone, long BytesTotal);

public interface IBackupInteraction
{
    /// <summary>True se l'utente dice di averla inserita.</summary>
    Task<bool> AskInsertDestinationAsync(BackupJob job, CancellationToken ct);
    void ShowWaiting(BackupJob job, string message, CancellationTokenSource cancel);
    void HideWaiting(BackupJob job);
}

/// <summary>Stato e storico in jobs-state.json; da qualunque thread; Get restituisce una copia.</summary>
public sealed class JobStore
{
    /// <summary>
    /// Once the history exceeds this many runs, the oldest entries are dropped.
    /// </summary>
    private const int MaxHistory = 500;
    private readonly object _sync = new();
    private readonly string _jobsFile, _stateFile;
    private readonly List<BackupJob> _jobs;
    private readonly StateFile _state;

    private sealed class StateFile
    {
        public Dictionary<Guid, JobState> States { get; set; } = [];
        public List<RunRecord> History { get; set; } = [];
    }

    public JobStore(AppPaths paths)
    {
        _jobsFile = paths.JobsFile;
        // The state file sits next to the jobs file.
        _stateFile = Path.Combine(Path.GetDirectoryName(_jobsFile)!, "jobs-state.json");
        _jobs = JsonFile.Read(_jobsFile, () => new List<BackupJob>());
        _state = JsonFile.Read(_stateFile, () => new StateFile());
    }

    public event Action? Changed;

    /// <summary>
    /// Callers get deep copies, so changing them never alters stored jobs.
    /// </summary>
    public IReadOnlyList<BackupJob> Jobs { get { lock (_sync) return _jobs.Select(Copy).ToList(); } }

    public BackupJob? Get(Guid id)
    {
        lock (_sync) { var j = _jobs.FirstOrDefault(x => x.Id == id); return j is null ? null : Copy(j); }
    }

    public void Save(BackupJob job)
    {
        Validate(job);
        lock (_sync)
        {
            var i = _jobs.FindIndex(x => x.Id == job.Id);
            // A copy is stored, so later changes to the caller's object do not reach the store.
            if (i >= 0) _jobs[i] = Copy(job); else _jobs.Add(Copy(job));
            JsonFile.Write(_jobsFile, _jobs);
        }
        // Changed is raised after the lock is released.
        Changed?.Invoke();
    }

    /// <summary>Lo storico resta.</summary>
    public void Delete(Guid id)
    {
        lock (_sync)
        {
            _jobs.RemoveAll(x => x.Id == id);
            _state.States.Remove(id);
            JsonFile.Write(_jobsFile, _jobs);
            JsonFile.Write(_stateFile, _state);
        }
        Changed?.Invoke();
    }

    public JobState GetState(Guid id)
    {
        lock (_sync) return _state.States.TryGetValue(id, out var s) ? Copy(s) : new JobState();
    }

    /// <summary>Dalla più vecchia, anche dei lavori eliminati.</summary>
    public IReadOnlyList<RunRecord> History { get { lock (_sync) return _state.History.Select(Copy).ToList(); } }

    public void AddRun(RunRecord run)
    {
        lock (_sync)
        {
            // A job's state entry is created on its first recorded run.
            var s = _state.States.TryGetValue(run.JobId, out var st) ? st : _state.States[run.JobId] = new JobState();
            s.LastAttemptUtc = run.StartedUtc;
            s.LastOutcome = run.Outcome;
            s.LastMessage = run.Message;
            // A run with warnings still counts as a success.
            if (run.Outcome is RunOutcome.Success or RunOutcome.Warnings) s.LastSuccessUtc = run.FinishedUtc;
            _state.History.Add(Copy(run));
            if (_state.History.Count > MaxHistory) _state.History.RemoveRange(0, _state.History.Count - MaxHistory);
            JsonFile.Write(_stateFile, _state);
        }
        Changed?.Invoke();
    }

    public static void Validate(BackupJob job)
    {
        if (string.IsNullOrWhiteSpace(job.Name)) throw new ArgumentException("Dai un nome al backup.");
        if (BackupModes.IsFileLevel(job.Mode) && job.Sources.Count == 0)
            throw new ArgumentException("Aggiungi almeno una cartella o un file da salvare.");
        if (job.Archive.Encrypt && job.Archive.ProtectedPassword is null) throw new ArgumentException("Indica la password di cifratura.");
        // Sync needs exactly one source, and that source must not be a file.
        if (job.Mode == BackupMode.Sync && (job.Sources.Count != 1 || File.Exists(job.Sources[0])))
            throw new ArgumentException("La sincronizzazione richiede una sola cartella sorgente.");
        // Clone does not use Destination, so its checks are skipped.
        if (job.Mode == BackupMode.Clone) return;
        var d = job.Destination;
        switch (d.Kind)
        {
            case DestinationKind.Folder when string.IsNullOrWhiteSpace(d.Path):
                throw new ArgumentException("Scegli la cartella di destinazione.");
            case DestinationKind.External when string.IsNullOrEmpty(d.VolumeSerial):
                throw new ArgumentException("Scegli il disco esterno di destinazione.");
            // S3 requires a bucket; other protocols require a host.
            case DestinationKind.Remote when d.Remote.Protocol == Remote.RemoteProtocol.S3 ? d.Remote.Bucket.Length == 0 : d.Remote.Host.Length == 0:
                throw new ArgumentException("Indica il server remoto (o il bucket S3).");
        }
    }

    /// <summary>
    /// The copy is a JSON round trip, so only members serialized with JsonFile.Options survive it.
    /// </summary>
    private static T Copy<T>(T o) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(o, JsonFile.Options), JsonFile.Options)!;
}
