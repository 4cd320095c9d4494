using Torvizo.Core.Common;

namespace Torvizo.Core.Disks;

/// <summary>Segnala quando l'insieme dei volumi collegati cambia.</summary>
public sealed class DeviceWatcher : IDisposable
{
    private Timer? _timer;
    private string _last = "";

    /// <summary>Dal thread del controllo.</summary>
    public event Action? Changed;

    public void Start()
    {
        if (_timer is not null) return;
        _last = Snapshot();
        _timer = new Timer(_ => Poll(), null, 3000, 3000);
    }

    private void Poll()
    {
        try
        {
            var now = Snapshot();
            if (now == _last) return;
            _last = now;
            Changed?.Invoke();
        }
        catch (Exception e) { Log.Warn("Controllo dei volumi: " + e.Message); }
    }

    private static string Snapshot() => string.Join("|", VolumeList.Get().Select(v => v.Root + "*" + v.Serial).Order(StringComparer.Ordinal));

    public void Dispose() => _timer?.Dispose();
}
