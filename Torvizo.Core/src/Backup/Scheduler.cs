using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.Core.Backup;

/// <summary>Avvia i lavori attivi, uno alla volta.</summary>
public sealed class Scheduler : IDisposable
{
    private readonly JobStore _jobs;
    private readonly BackupEngine _engine;
    private readonly DeviceWatcher _devices;
    private readonly object _sync = new();
    /// <summary>
    /// One permit, so at most one backup runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<Guid, Task> _pending = [];
    private readonly List<FileSystemWatcher> _watchers = [];
    private string? _watchKey;
    private readonly Dictionary<Guid, DateTime> _changedAt = [];
    private readonly HashSet<Guid> _connected = [];
    private DateTime _startedLocal;
    private Timer? _timer;

    public Scheduler(JobStore jobs, BackupEngine engine, DeviceWatcher devices)
    {
        _jobs = jobs;
        _engine = engine;
        _devices = devices;
    }

    public Guid? CurrentJobId { get; private set; }
    public CancellationTokenSource? CurrentRunCancellation { get; private set; }

    public void Start(bool startedByWindows)
    {
        // The lower bound for due times when RunIfMissed is off.
        _startedLocal = DateTime.Now;
        _jobs.Changed += RefreshWatchers;
        _devices.Changed += CheckDevices;
        _devices.Start();
        RefreshWatchers();
        if (startedByWindows)
            foreach (var j in _jobs.Jobs.Where(j => j.Enabled && j.Schedule.Kind == ScheduleKind.AtLogon)) _ = RunNowAsync(j.Id);
        CheckDevices();
        _timer = new Timer(_ =>
        {
            // The task is not awaited. This catch sees only errors raised while building the due
            // list, and RunQueued logs run errors itself.
            try { _ = Tick(DateTime.Now); }
            catch (Exception e) { Log.Warn("Pianificazione: " + e.Message); }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>In coda (se non c'è già); termina con l'esecuzione.</summary>
    public Task RunNowAsync(Guid jobId)
    {
        lock (_sync)
        {
            // A job already queued or running returns its existing task, so repeated triggers
            // never queue a duplicate.
            if (_pending.TryGetValue(jobId, out var queued)) return queued;
            var task = Task.Run(() => RunQueued(jobId));
            _pending[jobId] = task;
            return task;
        }
    }

    private async Task RunQueued(Guid jobId)
    {
        await _gate.WaitAsync();
        try
        {
            CurrentRunCancellation = new CancellationTokenSource();
            CurrentJobId = jobId;
            await _engine.RunAsync(jobId, CurrentRunCancellation.Token);
        }
        catch (Exception e) { Log.Error("Esecuzione del backup", e); }
        finally
        {
            CurrentJobId = null;
            CurrentRunCancellation = null;
            // Removed from pending before the gate is released, so a later trigger starts a fresh
            // run.
            lock (_sync) _pending.Remove(jobId);
            _gate.Release();
        }
    }

    internal Task Tick(DateTime nowLocal) =>
        Task.WhenAll(_jobs.Jobs.Where(j => j.Enabled && IsDue(j, nowLocal)).Select(j => RunNowAsync(j.Id)).ToList());

    private bool IsDue(BackupJob job, DateTime now)
    {
        var s = job.Schedule;
        var st = _jobs.GetState(job.Id);
        switch (s.Kind)
        {
            case ScheduleKind.Daily or ScheduleKind.Weekly or ScheduleKind.Interval:
                // Counted from the last attempt, or from the job's creation if it was never
                // attempted.
                var from = (st.LastAttemptUtc ?? job.CreatedUtc).ToLocalTime();
                // Senza RunIfMissed le esecuzioni perse mentre Torvizo era chiuso non si recuperano.
                if (!s.RunIfMissed && from < _startedLocal) from = _startedLocal;
                return ScheduleCalculator.NextOccurrence(s, from) <= now;
            case ScheduleKind.Continuous:
                lock (_sync)
                {
                    // Due only after a change followed by a quiet period of at least max(5,
                    // ContinuousQuietSeconds) seconds, and ContinuousMinMinutes after the last
                    // attempt.
                    if (!_changedAt.TryGetValue(job.Id, out var at) || (now - at).TotalSeconds < Math.Max(5, s.ContinuousQuietSeconds)
                        || st.LastAttemptUtc is { } last && (now - last.ToLocalTime()).TotalMinutes < s.ContinuousMinMinutes) return false;
                    // The change mark is cleared so one burst of changes yields one run. Changes
                    // during that run set a new mark.
                    _changedAt.Remove(job.Id);
                    return true;
                }
            default:
                return false;
        }
    }

    private void CheckDevices()
    {
        foreach (var job in _jobs.Jobs.Where(j => j.Enabled && j.Schedule.Kind == ScheduleKind.WhenDeviceConnected))
        {
            var present = _engine.Resolver.TryResolve(job.Destination, job.Id) is not null;
            bool appeared;
            lock (_sync)
            {
                // True only on the transition from absent to present; a device that stays
                // connected does not trigger again.
                appeared = present && _connected.Add(job.Id);
                if (!present) _connected.Remove(job.Id);
            }
            if (appeared && _jobs.GetState(job.Id).LastAttemptUtc is var last
                && (last is null || DateTime.UtcNow - last >= TimeSpan.FromHours(job.Schedule.MinHoursBetweenRuns)))
                _ = RunNowAsync(job.Id);
        }
    }

    private void RefreshWatchers()
    {
        var jobs = _jobs.Jobs.Where(j => j.Enabled && j.Schedule.Kind == ScheduleKind.Continuous).ToList();
        // Watchers are rebuilt only when the set of continuous jobs or their sources changes.
        var key = string.Join("\n", jobs.Select(j => j.Id + string.Join("|", j.Sources)));
        lock (_sync)
        {
            if (key == _watchKey) return;
            _watchKey = key;
            _watchers.ForEach(w => w.Dispose());
            _watchers.Clear();
            foreach (var job in jobs)
            {
                var id = job.Id;
                // Le modifiche fatte mentre nessuno osservava si salvano alla prima occasione.
                _changedAt.TryAdd(id, DateTime.Now);
                foreach (var src in job.Sources)
                {
                    var isDir = Directory.Exists(src);
                    // A single-file source is watched through its parent folder, filtered by the
                    // file name.
                    var dir = isDir ? src : Path.GetDirectoryName(src);
                    // A missing source gets no watcher, and it is not retried until the key
                    // changes.
                    if (!Directory.Exists(dir)) continue;
                    var w = new FileSystemWatcher(dir, isDir ? "*" : Path.GetFileName(src)) { IncludeSubdirectories = isDir };
                    FileSystemEventHandler touch = (_, _) => { lock (_sync) _changedAt[id] = DateTime.Now; };
                    // Renamed uses a different delegate type, so it is wrapped.
                    w.Changed += touch; w.Created += touch; w.Deleted += touch; w.Renamed += (s, e) => touch(s, e);
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
            }
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _jobs.Changed -= RefreshWatchers;
        _devices.Changed -= CheckDevices;
        lock (_sync) _watchers.ForEach(w => w.Dispose());
    }
}
