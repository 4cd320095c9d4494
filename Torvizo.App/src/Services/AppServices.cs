using System.IO;
using System.Windows.Threading;
using Torvizo.Core.Backup;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;
using Torvizo.Core.Licensing;
using Torvizo.Core.Rescue;
using Torvizo.Phone;

namespace Torvizo.App.Services;

/// <summary>I servizi di Torvizo, condivisi da tutte le pagine; gli eventi arrivano sul thread dell'interfaccia.</summary>
public sealed class AppServices : IAsyncDisposable
{
    private readonly DeviceWatcher _watcher = new();
    private readonly string _settingsFile;

    public static AppServices Current { get; private set; } = null!;

    public static AppServices Create(Dispatcher dispatcher, AppPaths? paths) =>
        Current = new AppServices(dispatcher, paths ?? new AppPaths(AppPaths.DefaultRoot));

    private AppServices(Dispatcher dispatcher, AppPaths paths)
    {
        Paths = paths;
        _settingsFile = Path.Combine(paths.Root, "settings.json");
        Settings = JsonFile.Read(_settingsFile, () => new AppSettings());

        License = new LicenseService(paths);
        License.LicenseChanged += () => OnUi(() => LicenseChanged?.Invoke());
        LicenseUsage = new LicenseUsage(paths);

        Interaction = new UiInteraction(dispatcher);
        Jobs = new JobStore(paths);
        Engine = new BackupEngine(Jobs, paths, Interaction, IsEnabled);
        Engine.Progress += (id, p) => OnUi(() => JobProgress?.Invoke(id, p));
        Engine.Completed += (id, run) => OnUi(() => JobCompleted?.Invoke(id, run));

        _watcher.Changed += () => OnUi(Devices.Raise);
        Scheduler = new Scheduler(Jobs, Engine, _watcher);
        _watcher.Start();

        Repair = new RepairService(Disks);
        RescueMedia = new RescueMediaService(Disks, paths);
        BootMenu = new BootMenuEntry(paths);

        PhoneStore = new PhoneStore(Path.Combine(paths.Root, "Telefoni"));
    }

    public AppPaths Paths { get; }
    public bool IsElevated { get; } = Elevation.IsElevated;
    public bool IsRescue { get; } = RescueEnvironment.IsWinPE;
    public UiInteraction Interaction { get; }

    public AppSettings Settings { get; }
    public void SaveSettings() => JsonFile.Write(_settingsFile, Settings);

    public TrayIcon? Tray { get; set; }

    public void Notify(string title, string text, bool warning) =>
        OnUi(() => { if (Settings.Notifications) Tray?.ShowBalloon(title, text, warning); });

    public JobStore Jobs { get; }
    public BackupEngine Engine { get; }
    public Scheduler Scheduler { get; }
    public event Action<Guid, BackupProgress>? JobProgress;
    public event Action<Guid, RunRecord>? JobCompleted;

    public DeviceEvents Devices { get; } = new();
    public DiskManager Disks { get; } = new();
    public RepairService Repair { get; }
    public RescueMediaService RescueMedia { get; }
    public BootMenuEntry BootMenu { get; }

    public LicenseService License { get; }
    public LicenseUsage LicenseUsage { get; }
    public event Action? LicenseChanged;
    public bool IsEnabled(Module module) => License.IsEnabled(module);

    public PhoneStore PhoneStore { get; }
    public PhoneServer? Phone { get; private set; }
    public event Action? PhoneServerChanged;

    public ResolvedDestination? ResolvePhoneDestination() => Engine.Resolver.TryResolve(PhoneStore.Settings.Destination);

    public async Task StartPhoneServerAsync()
    {
        if (Phone is { IsRunning: true }) return;
        if (Phone is null)
        {
            var server = new PhoneServer(PhoneStore, () => ResolvePhoneDestination()?.RootPath, IsEnabled);
            server.PairingRequested += req => OnUi(() => Interaction.ShowPairing(req, server));
            Phone = server;
        }
        await Phone.StartAsync();
        Log.Info($"Server telefoni avviato sulla porta {Phone.Port}");
        OnUi(() => PhoneServerChanged?.Invoke());
    }

    public async Task StopPhoneServerAsync()
    {
        if (Phone is not { IsRunning: true } server) return;
        await server.StopAsync();
        Log.Info("Server telefoni fermato");
        OnUi(() => PhoneServerChanged?.Invoke());
    }

    public async ValueTask DisposeAsync()
    {
        Scheduler.Dispose();
        _watcher.Dispose();
        if (Phone is not null) await Phone.DisposeAsync();
    }

    internal static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}

/// <summary>Collegamento e rimozione di dischi e volumi, segnalati sul thread dell'interfaccia.</summary>
public sealed class DeviceEvents
{
    public event Action? Changed;
    internal void Raise() => Changed?.Invoke();
}
