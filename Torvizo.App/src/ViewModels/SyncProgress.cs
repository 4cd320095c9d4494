using System.Threading;

using Torvizo.Core.Backup;

namespace Torvizo.App.ViewModels;

// Rate-limits progress reports coming from the sync engine: the UI gets at most one update
// every ~150 ms, and reports arriving sooner than that are dropped.
internal sealed class SyncProgress : IProgress<BackupProgress>
{
    private readonly IProgress<BackupProgress> _inner;
    private long _last;

    public SyncProgress(IProgress<BackupProgress> inner)
    {
        this._inner = inner;
    }

    public void Report(BackupProgress value)
    {
        // TickCount64 counts milliseconds since system start and does not wrap, so the difference
        // below stays non-negative.
        long now = Environment.TickCount64;
        // A report 100 ms after the last forwarded one is dropped, while one at 150 ms or later is
        // passed on.
        if (now - Interlocked.Read(ref _last) < 150)
        {
            return;
        }
        Interlocked.Exchange(ref _last, now);
        _inner.Report(value);
    }
}
