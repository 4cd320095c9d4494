using Torvizo.Core.Common;

namespace Torvizo.Core.Licensing;

/// <summary>Tempo d'uso della prova: resta in &lt;Root&gt;/usage.json finché il server non lo accetta.</summary>
public sealed class LicenseUsage
{
    private sealed record UsageFile(long PendingSeconds);

    private readonly string _file;
    private readonly object _sync = new();
    private long _pending;

    public LicenseUsage(AppPaths paths)
    {
        _file = Path.Combine(paths.Root, "usage.json");
        _pending = JsonFile.Read(_file, () => new UsageFile(0)).PendingSeconds;
    }

    public long PendingSeconds { get { lock (_sync) return _pending; } }

    public void Add(TimeSpan time)
    {
        lock (_sync) Save(_pending += (long)time.TotalSeconds);
    }

    public async Task FlushAsync(string? key, LicenseServer server, string appVersion, CancellationToken ct)
    {
        var sent = PendingSeconds;
        if (sent == 0) return;
        await server.ReportUsageAsync(key, LicenseCodec.CurrentMachineId(), sent, appVersion, ct);
        lock (_sync) Save(_pending -= sent);
    }

    private void Save(long pending)
    {
        try { JsonFile.Write(_file, new UsageFile(pending)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("Registro di utilizzo non salvato: " + e.Message); }
    }
}
