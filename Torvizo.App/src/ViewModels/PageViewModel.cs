using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Common;
using Torvizo.Core.Disks;

namespace Torvizo.App.ViewModels;

/// <summary>Base di ogni pagina: titolo, stato e operazioni lunghe fuori dal thread dell'interfaccia.</summary>
public abstract partial class PageViewModel : ObservableObject
{
    private const string ReadingDisks = "Lettura dei dischi…";
    private CancellationTokenSource? _cts;
    private Action<List<DiskInfo>>? _showDisks;
    private bool _disksListed;
    private int _diskLoads;
    private static int _awake;
    private string _status = "";

    protected AppServices App => AppServices.Current;

    public virtual string Title => "";
    public virtual double MinPageHeight => 400;
    public virtual void OnShown() { }

    [ObservableProperty] private bool _isActive;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isBusy;
    [ObservableProperty] private bool _progressIndeterminate;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "";

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value ?? "");
    }

    /// <summary>Runs work on a worker thread and never throws; success clears the status unless kept or changed by the work.</summary>
    protected async Task RunBusyAsync(string status, Func<CancellationToken, Task> work, bool indeterminate = false,
        bool keepStatus = false, bool keepScreenAwake = true)
    {
        using var cts = new CancellationTokenSource();
        _cts = cts;
        Status = status;
        Progress = 0;
        ProgressText = "";
        ProgressIndeterminate = indeterminate;
        IsBusy = true;
        if (keepScreenAwake) KeepAwake(true);
        try
        {
            await Task.Run(() => work(cts.Token));
            if (!keepStatus && Status == status) Status = "";
        }
        catch (OperationCanceledException)
        {
            Log.Info(status.TrimEnd('…') + ": annullato");
            Status = "Operazione annullata";
        }
        catch (Exception ex)
        {
            Log.Error(status.TrimEnd('…') + ": non riuscito", ex);
            Status = "Errore: " + ex.Message;
        }
        finally
        {
            if (keepScreenAwake) KeepAwake(false);
            _cts = null;
            IsBusy = false;
            ProgressIndeterminate = false;
            Progress = 0;
            ProgressText = "";
        }
    }

    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>Callable from any thread; dropped once the operation has ended.</summary>
    public void ReportProgress(double pct, string? text = null) => OnUi(() =>
    {
        if (!IsBusy) return;
        ProgressIndeterminate = false;
        Progress = Math.Clamp(pct, 0, 100);
        if (text is not null) ProgressText = text;
    });

    protected static void OnUi(Action action) => AppServices.OnUi(action);

    protected bool RequireAdmin()
    {
        if (App.IsElevated) return true;
        Dialogs.Error("Servono i privilegi di amministratore",
            "Questa operazione richiede i privilegi di amministratore: riavvia Torvizo come amministratore.");
        return false;
    }

    public static string FormatEta(TimeSpan t) =>
        t.TotalMinutes < 1 ? "meno di 1 min"
        : t.TotalHours < 1 ? $"circa {Math.Ceiling(t.TotalMinutes):0} min"
        : $"circa {(int)t.TotalHours} h {t.Minutes} min";

    /// <summary>Where the disk list goes; re-read on device changes once listed or while shown, unless busy.</summary>
    protected void ShowsDisks(Action<List<DiskInfo>> show)
    {
        _showDisks = show;
        App.Devices.Changed += () =>
        {
            if (!IsBusy && (IsActive || _disksListed)) _ = LoadDisksQuietlyAsync();
        };
    }

    protected Task LoadDisksQuietlyAsync() => LoadDisksAsync(true);

    protected async Task LoadDisksAsync(bool quiet = false)
    {
        // A slower earlier listing finishing after a newer one is discarded.
        var load = ++_diskLoads;
        if (!quiet) Status = ReadingDisks;
        try
        {
            var disks = await Task.Run(() => App.Disks.ListDisks());
            _disksListed = true;
            if (load == _diskLoads) _showDisks?.Invoke(disks);
            if (!quiet && Status == ReadingDisks) Status = "";
        }
        catch (Exception ex)
        {
            Log.Warn("Elenco dei dischi non riuscito: " + ex.Message);
            if (!quiet) Status = "Errore: " + ex.Message;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>Keeps the PC and screen awake while any operation runs (UI thread).</summary>
    private static void KeepAwake(bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        _awake += on ? 1 : -1;
        // ES_CONTINUOUS, plus ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED while any operation runs.
        SetThreadExecutionState(_awake > 0 ? 0x80000003u : 0x80000000u);
    }
}
