using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.App.ViewModels.Phone;
using Torvizo.Core.Common;
using Torvizo.Core.Licensing;

namespace Torvizo.App.ViewModels;

/// <summary>
/// Stato del riquadro laterale: le voci e la pagina corrente. La navigazione è volutamente leggera: le pagine
/// sono oggetti già istanziati, e si passa dall'una all'altra senza finestre aggiuntive.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    public MainViewModel()
    {
        Dashboard = new DashboardViewModel();
        Jobs = new JobsViewModel(this);
        Restore = new RestoreViewModel();
        Phone = new PhoneViewModel();
        Disks = new DisksViewModel();
        Repair = new RepairViewModel();
        Recovery = new RecoveryViewModel();
        RescueMedia = new Torvizo.App.ViewModels.Rescue.RescueMediaViewModel();
        LogPage = new LogViewModel();
        Settings = new SettingsViewModel();
        License = new LicenseViewModel();
        Updates = new UpdatesViewModel();

        // Setting Current triggers OnCurrentChanged, which activates the dashboard and calls its
        // OnShown.
        Current = Dashboard;
        // Fire-and-forget: failures are logged inside, so the discarded task never faults
        // unobserved.
        _ = CheckForUpdatesBadgeAsync();   // segnapagina sulla voce "Aggiornamenti" se ce n'è uno, all'avvio
        _ = RenewLicenseAsync();           // se il server ha un rinnovo, si allinea in silenzio
        // Attivazione/rimozione licenza: si aggiornano titolo e finestra senza toccare la pagina corrente.
        AppServices.Current.LicenseChanged += () =>
        {
            // An empty property name tells WPF every binding changed, refreshing all the padlock
            // labels and the licence label at once.
            OnPropertyChanged(string.Empty);
            // The gate is re-evaluated against the new licence: an open module page locks or
            // unlocks without the user navigating away.
            Navigate(_currentKey);        // riapplica il lucchetto alla pagina aperta (limiti cambiati)
        };
    }

    public DashboardViewModel Dashboard { get; }
    public JobsViewModel Jobs { get; }
    public RestoreViewModel Restore { get; }
    public PhoneViewModel Phone { get; }
    public DisksViewModel Disks { get; }
    public RepairViewModel Repair { get; }
    public RecoveryViewModel Recovery { get; }
    public Torvizo.App.ViewModels.Rescue.RescueMediaViewModel RescueMedia { get; }
    public LogViewModel LogPage { get; }
    public SettingsViewModel Settings { get; }
    public LicenseViewModel License { get; }
    public UpdatesViewModel Updates { get; }

    /// <summary>Etichetta della voce "Aggiornamenti": segnalata se c'è una versione più nuova.</summary>
    public string UpdatesNav => _updateBadge ? "Aggiornamenti  ●" : "Aggiornamenti";
    private bool _updateBadge;

    private async Task CheckForUpdatesBadgeAsync()
    {
        // The flag is set off the UI thread, but only the change notification needs the
        // dispatcher.
        try { if (await Updater.CheckAsync() is not null) { _updateBadge = true; OnUi(() => OnPropertyChanged(nameof(UpdatesNav))); } }
        catch (Exception e) { Log.Warn($"Controllo aggiornamenti all'avvio non riuscito: {e.Message}"); }
    }

    /// <summary>Se il server ha un rinnovo (più scadenza o più tetto), lo applica in silenzio a questo PC.</summary>
    private static async Task RenewLicenseAsync()
    {
        var key = AppServices.Current.License.CurrentKey;
        // No key means no server call, so unlicensed installs make no network request here.
        if (key is null) { return; }   // nessuna chiave di licenza: nulla da aggiornare, si salta il controllo
        try
        {
            var info = await new Core.Licensing.LicenseServer().LatestAsync(key);
            // Revocation is checked before the newer key, so a revoked response never reactivates
            // anything.
            if (info?.Revoked == true)                       // rimborso o revoca: la licenza si toglie
            {
                // Deactivate runs on the UI thread because it raises LicenseChanged, whose handler
                // updates bindings.
                OnUi(() =>
                {
                    AppServices.Current.License.Deactivate();
                    Log.Warn("Licenza revocata dal server (rimborso o revoca): rimossa da questo PC.");
                    Dialogs.Info("Licenza revocata", "La licenza di questo PC è stata revocata (ad esempio dopo un rimborso). Torvizo torna all'edizione gratuita.");
                });
                return;
            }
            var newer = info?.Key;
            if (newer is null) { return; }                   // già allineata, o nessuna licenza emessa
            OnUi(() =>
            {
                try
                {
                    // A key the licence service rejects with InvalidOperationException only logs a
                    // warning; the current licence stays.
                    AppServices.Current.License.Activate(newer);
                    Log.Info("Licenza aggiornata dal server (rinnovo).");
                }
                catch (InvalidOperationException e) { Log.Warn($"Chiave rinnovata non applicata: {e.Message}"); }
            });
        }
        catch (Exception e) { Log.Warn($"Controllo del rinnovo della licenza non riuscito: {e.Message}"); }
    }

    /// <summary>I callback del server arrivano da thread di sottofondo: ogni aggiornamento della UI deve passare di qui.</summary>
    private static void OnUi(Action a) => System.Windows.Application.Current.Dispatcher.BeginInvoke(a);

    /// <summary>Mostrata quando Torvizo gira senza privilegi: alcuni backup richiedono l'amministratore.</summary>
    public bool ShowAdminBanner => !AppServices.Current.IsElevated;

    /// <summary>
    /// The padlock is only a label; access is enforced separately by Gate in Navigate.
    /// </summary>
    private static string Nav(string text, Module m) => AppServices.Current.IsEnabled(m) ? text : $"{text}  🔒";

    public string PhoneNav => Nav("Telefono", Module.Phone);
    public string DisksNav => Nav("Dischi e partizioni", Module.Disks);
    public string RecoveryNav => Nav("Recupero dati", Module.Recovery);
    public string RepairNav => Nav("Riparazione", Module.Repair);
    public string RescueNav => Nav("Supporto di emergenza", Module.Rescue);

    public string LicenseNav
    {
        get
        {
            var st = AppServices.Current.License.Status;
            return st.Kind == LicenseKind.Trial ? $"Licenza (prova: {st.DaysLeft} gg)" : "Licenza";
        }
    }

    private string _currentKey = "dashboard";

    [RelayCommand]
    private void Navigate(string page)
    {
        // An unknown key keeps the current page but still overwrites _currentKey, so the
        // highlighted item can differ from the page shown.
        PageViewModel target = page switch
        {
            "dashboard" => Dashboard,
            "jobs" => Jobs,
            "restore" => Restore,
            "phone" => Gate(Module.Phone, Phone),
            "disks" => Gate(Module.Disks, Disks),
            "repair" => Gate(Module.Repair, Repair),
            "recovery" => Gate(Module.Recovery, Recovery),
            "rescue" => Gate(Module.Rescue, RescueMedia),
            "log" => LogPage,
            "license" => License,
            "updates" => Updates,
            "settings" => Settings,
            _ => Current
        };
        // The requested key is stored even when a locked page is shown, so a later licence change
        // reopens the real module in place.
        _currentKey = page;
        Current = target;
    }

    /// <summary>Se il modulo richiesto non è attivo, si mostra una pagina bloccata al posto della funzione.</summary>
    private PageViewModel Gate(Module m, PageViewModel page) =>
        AppServices.Current.IsEnabled(m)
            ? page
            : new LockedViewModel(m, page.Title, () => Navigate("license"));

    /// <summary>Apre il ripristino con un backup già selezionato (scorciatoia dai backup del telefono).</summary>
    public void OpenRestore(Guid jobId)
    {
        // The key is set before Current, because OnCurrentChanged reads CurrentKey for the sidebar
        // highlight.
        _currentKey = "restore";
        Current = Restore;
        // SelectJob runs after OnShown from the page change, so the selection is applied after the
        // page loads.
        Restore.SelectJob(jobId);
    }

    /// <summary>Chiave della pagina attualmente mostrata, per evidenziare la voce di navigazione.</summary>
    public string CurrentKey => _currentKey;

    /// <summary>Riavvia Torvizo con i privilegi di amministratore.</summary>
    [RelayCommand]
    private void RestartElevated()
    {
        if (Elevation.RestartElevated())
        {
            // The app shuts down only if the elevated instance started; otherwise the current one
            // keeps running.
            System.Windows.Application.Current.Shutdown();
        }
    }

    [ObservableProperty]
    private PageViewModel _current;

    partial void OnCurrentChanged(PageViewModel oldValue, PageViewModel newValue)
    {
        OnPropertyChanged(nameof(CurrentKey));    // serve alla barra laterale per evidenziare la voce corrente
        // oldValue is null on the first assignment, in the constructor.
        if (oldValue is not null) { oldValue.IsActive = false; }
        newValue.IsActive = true;
        newValue.OnShown();
    }
}
