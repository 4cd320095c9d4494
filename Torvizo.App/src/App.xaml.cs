using System.Windows;
using System.Windows.Threading;
using Torvizo.App.Services;
using Torvizo.App.ViewModels;
using Torvizo.App.Views;
using Torvizo.App.Views.Rescue;
using Torvizo.Core.Common;
using Torvizo.Core.Rescue;

namespace Torvizo.App;

/// <summary>
/// Entry point. A single named mutex guarantees one application instance: any further
/// launch (including the background one from the autostart entry) just asks the running
/// instance to show up through a named event. With close-to-tray on, closing the window
/// keeps the process running in the notification area with the scheduler alive.
/// </summary>
public partial class App : Application
{
    private const string MutexName = @"Local\TorvizoBackupSuite.Instance";
    private const string ShowEventName = @"Local\TorvizoBackupSuite.Show";
    private Mutex? _mutex;
    private EventWaitHandle? _showEvent;
    private AppServices? _services;
    private Window? _window;
    private bool _exiting;
    private DispatcherTimer? _usageTimer;

    /// <summary>
    /// async void is the framework override; any await below resumes on the UI thread, so setup
    /// must not depend on it finishing before other startup code runs.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Informa Windows che Torvizo e i popup ridimensionabili devono adattarsi da soli
        // se l'altezza utile dello schermo è insufficiente (risoluzioni basse, zoom alto).
        WindowFit.Register();

        // --setup/--cleanup: configura il computer (avvio automatico e regole del firewall)
        // e chiudi, senza interfaccia né istanza singola (il processo va avviato elevato).
        if (e.Args.Contains("--setup") || e.Args.Contains("--cleanup"))
        {
            // Exit code 0 on success, 1 if any setup or cleanup step threw; the first failure
            // skips the remaining steps.
            var code = 0;
            try
            {
                if (e.Args.Contains("--setup"))
                {
                    Autostart.Enable();
                    Firewall.EnsureRules(47820, 47821, 47819, false);
                }
                else
                {
                    // Rimuovi l'avvio automatico (equivalente al toggle dell'Impostazioni).
                    if (Autostart.IsEnabled()) Autostart.Disable();
                    Firewall.RemoveRules();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Configurazione di sistema", ex);
                code = 1;
            }
            Shutdown(code);
            return;
        }

        var startedByWindows = e.Args.Contains("--autostart");
        var wait = e.Args.Contains("--wait-previous");
        if (e.Args.Contains("--rescue")) Environment.SetEnvironmentVariable("TORVIZO_FORCE_RESCUE", "1");

        // Requests initial ownership; createdNew is false when another process already holds the
        // name, and then this thread does not own it.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        // Only with --wait-previous does a second launch wait up to 15 seconds for the old
        // instance to exit instead of handing off to it at once.
        if (!createdNew && wait)
        {
            // L'istanza precedente potrebbe ancora star chiudendo, quindi attendi che
            // rilasci il singleton.
            try { createdNew = _mutex.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { createdNew = true; }
        }
        if (!createdNew)
        {
            // Wake the running instance so it shows its window; if it has not created the event
            // yet there is nothing to signal, and this launch just exits.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            Shutdown();
            return;
        }

        // Auto-reset: each Set wakes the listener once, so repeated launches each produce one show
        // request.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() =>
        {
            // ExitApp sets _exiting before signalling this event, which lets the loop end instead
            // of blocking forever.
            while (_showEvent.WaitOne())
            {
                if (_exiting) break;
                // The listener runs off the UI thread, so window work must be marshalled to the
                // dispatcher.
                Dispatcher.BeginInvoke(ShowMainWindow);
            }
        }) { IsBackground = true, Name = "Torvizo.ShowListener" }.Start();

        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            Log.Error("Errore non gestito", ex.ExceptionObject as Exception ?? new Exception(ex.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Log.Error("Attività non osservata", ex.Exception);
            ex.SetObserved();
        };

        var di = Array.IndexOf(e.Args, "--data");
        // --data indica una cartella dati specifica, che va usata così com'è.
        var paths = di >= 0 && di + 1 < e.Args.Length
            ? new AppPaths(Path.GetFullPath(e.Args[di + 1]))
            : RescueEnvironment.IsWinPE ? RescueSession.CreatePaths() : null;
        _services = AppServices.Create(Dispatcher, paths);

        if (_services.IsRescue)
        {
            // Modalità supporto di emergenza (Windows PE): niente tray/autostart né servizi
            // pianificati — finestra guidata indipendente.
            Log.Info("Torvizo avviato in modalità supporto di emergenza (Windows PE)");
            RescueSession.Start(_services, Dispatcher);
            var rescue = new RescueWindow();
            _window = rescue;
            MainWindow = rescue;
            // Closing the rescue window ends the process; ExitApp is skipped when the close comes
            // from ExitApp itself.
            rescue.Closed += (_, _) => { if (!_exiting) ExitApp(); };
            rescue.Show();
            return;
        }

        Log.Info($"Torvizo avviato (amministratore: {_services.IsElevated}, avvio automatico: {startedByWindows})");

        // Without a tray icon, close-to-tray is disabled below, so closing the window exits
        // instead of hiding it unreachably.
        try { _services.Tray = new TrayIcon(ShowMainWindow, RunAll, ExitApp); }
        catch (Exception ex) { Log.Warn("Area di notifica non disponibile: " + ex.Message); }

        _window = new MainWindow();
        MainWindow = _window;
        _window.Closing += (_, args) =>
        {
            // Uscita voluta (area di notifica/arresto di sistema): lascia procedere.
            if (_exiting) return;
            args.Cancel = true;
            // Without close-to-tray, ExitApp (after this handler) asks about a running backup and closes the window only on exit.
            if (!_services.Settings.CloseToTray || _services.Tray is null) { Dispatcher.BeginInvoke(ExitApp); return; }
            _window.Hide();
            if (_services.Settings.Notifications)
                _services.Tray?.ShowBalloon("Torvizo è ancora attivo", "I backup pianificati continuano. Fai doppio clic sull'icona per riaprire.", false);
        };
        _window.Closed += (_, _) => { if (!_exiting) ExitApp(); };

        // A Windows-started launch with StartMinimized stays hidden in the tray; a manual launch
        // always shows the window.
        if (!startedByWindows || !_services.Settings.StartMinimized) _window.Show();
        StartUsageMeter();
        _services.Scheduler.Start(startedByWindows);

        // Server per i telefoni: si avvia solo se attivato dall'utente e isolato da ogni
        // errore, così non può mai impedire l'avvio normale di Torvizo.
        if (_services.PhoneStore.Settings.Enabled)
        {
            try { await _services.StartPhoneServerAsync(); }
            catch (Exception ex) { Log.Error("Avvio del server telefoni", ex); }
        }
    }

    private void ShowMainWindow()
    {
        if (_window is null) return;
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        // Toggling Topmost brings the window to the front over other applications without leaving
        // it pinned on top.
        _window.Topmost = true;
        _window.Topmost = false;
    }

    /// <summary>Manual run of every enabled job, from the notification-area menu.</summary>
    private void RunAll()
    {
        if (_services is null) return;
        foreach (var job in _services.Jobs.Jobs.Where(j => j.Enabled))
            _ = _services.Scheduler.RunNowAsync(job.Id);
    }

    private void StartUsageMeter()
    {
        var tick = 0;
        _usageTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _usageTimer.Tick += async (_, _) =>
        {
            // Ticks fire every minute; usage accrues only while the window is on screen and the
            // license is a trial.
            if (_services is null || _window is null) return;
            if (_window.IsVisible && _window.WindowState != WindowState.Minimized
                && _services.License.Status.Kind == Core.Licensing.LicenseKind.Trial)
                _services.LicenseUsage.Add(_usageTimer!.Interval);
            // Every fifth tick, about every five minutes, pending usage is sent with a 30-second
            // limit.
            if (++tick % 5 == 0) await FlushUsageAsync(TimeSpan.FromSeconds(30));
        };
        _usageTimer.Start();
    }

    /// <summary>Send any pending usage accrual to the license server, bounded by a timeout.</summary>
    private async Task FlushUsageAsync(TimeSpan timeout)
    {
        if (_services is null || _services.LicenseUsage.PendingSeconds == 0) return;
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            await _services.LicenseUsage.FlushAsync(_services.License.CurrentKey, new Core.Licensing.LicenseServer(), Updater.CurrentText, cts.Token);
        }
        catch (Exception ex) { Log.Warn("Invio del registro di utilizzo non riuscito: " + ex.Message); }
    }

    /// <summary>Full shutdown: stops backups, notifies the license server one last time, closes the tray.</summary>
    private async void ExitApp()
    {
        if (_exiting) return;
        // A running backup needs confirmation; declining leaves _exiting false so the app keeps
        // running.
        if (_services?.Scheduler.CurrentJobId != null &&
            !Dialogs.Confirm("Backup in corso", "Un backup è in corso: uscendo verrà interrotto (i dati già salvati restano coerenti). Uscire?", "Esci")) return;
        _exiting = true;

        _usageTimer?.Stop();
        // The final flush gets only 3 seconds so a slow server cannot hold up exit.
        await FlushUsageAsync(TimeSpan.FromSeconds(3));
        _services?.Scheduler.CurrentRunCancellation?.Cancel();
        _services?.Tray?.Dispose();
        if (_services is not null) await _services.DisposeAsync();
        Log.Info("Torvizo chiuso");
        // Releases the show-listener thread so it sees _exiting and stops.
        _showEvent?.Set();
        _window?.Close();
        Shutdown();
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Errore dell'interfaccia", e.Exception);
        Dialogs.Error("Errore imprevisto", e.Exception.Message);
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws ApplicationException when this thread does not own the mutex, as in
        // a second instance that exits at once.
        try { _mutex?.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
