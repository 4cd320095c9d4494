/*
 * Builds the dashboard's state from the job store, scheduler and phone objects exposed on App. The
 * constructor subscribes to job-change, progress, completion and phone events, then fills
 * everything once. Reload reconciles the job cards in place, rebuilds the recent-run list from
 * history and recomputes the summary line. UpdatePhone recomputes the phone status text. Commands
 * start, cancel or launch job runs through App.Scheduler, and RunJob reloads once its run returns.
 * RunRecordRow wraps one history record with display strings for the run list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Backup;

namespace Torvizo.App.ViewModels;

/// <summary>Pagina panoramica: stato dei backup e accesso rapido.</summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    public override string Title => "Panoramica";

    /// <summary>
    /// Cards are matched to jobs by Id; Reload updates a matching card instead of replacing it, so
    /// bound UI and per-card progress survive a refresh.
    /// </summary>
    public ObservableCollection<JobCardViewModel> Jobs { get; } = new();
    public ObservableCollection<RunRecordRow> RecentRuns { get; } = new();

    [ObservableProperty] private bool _hasJobs;
    [ObservableProperty] private string _phoneStatus = "";
    [ObservableProperty] private string _summary = "";

    public DashboardViewModel()
    {
        // Store-change and phone events are routed through OnUi, while the progress and completion
        // handlers act directly.
        App.Jobs.Changed += () => OnUi(Reload);
        App.JobProgress += (id, p) =>
        {
            // Progress goes only to the card with the matching Id; if no card exists yet for that
            // job, the update is dropped.
            var card = Jobs.FirstOrDefault(j => j.Id == id);
            card?.ApplyProgress(p);
        };
        App.JobCompleted += (id, r) => Reload();
        App.PhoneServerChanged += () => OnUi(UpdatePhone);
        App.PhoneStore.Changed += () => OnUi(UpdatePhone);
        Reload();
        UpdatePhone();
    }

    public override void OnShown() => Reload();

    public void Reload()
    {
        var jobs = App.Jobs.Jobs;

        // Tieni le schede esistenti se possibile (aggiorna senza ricreare).
        foreach (var card in Jobs.Where(c => jobs.All(j => j.Id != c.Id)).ToList()) Jobs.Remove(card);

        // Each job updates its existing card, otherwise a new card is appended, so new jobs land
        // after the surviving cards rather than at their store position: cards [A,B] with store
        // [C,A,B] end as [A,B,C].
        foreach (var j in jobs)
        {
            var existing = Jobs.FirstOrDefault(c => c.Id == j.Id);
            if (existing is null) Jobs.Add(new JobCardViewModel(j));
            else existing.Update(j);
        }
        HasJobs = Jobs.Count > 0;

        // Esecuzioni recenti (anche tra i job già cancellati).
        RecentRuns.Clear();
        // History is read oldest-first, so reversing and taking 12 yields the 12 newest runs,
        // newest first; runs of jobs no longer in the store are still listed, named "(eliminato)".
        foreach (var r in App.Jobs.History.AsEnumerable().Reverse().Take(12))
            RecentRuns.Add(new RunRecordRow(r, App.Jobs.Get(r.JobId)?.Name ?? "(eliminato)"));

        // Only each job's last outcome counts, and Warnings or Cancelled fall in neither total: 5
        // jobs with 3 successes, 1 failure and 1 warning read "5 backup configurati — 3 riusciti
        // all'ultima esecuzione, 1 non riusciti".
        var states = jobs.Select(j => App.Jobs.GetState(j.Id)).ToList();
        var ok = states.Count(s => s.LastOutcome == RunOutcome.Success);
        var failing = states.Count(s => s.LastOutcome == RunOutcome.Failed);
        Summary = jobs.Count == 0
            ? "Nessun backup configurato: crea il primo dalla sezione Backup."
            : $"{jobs.Count} backup configurati — {ok} riusciti all'ultima esecuzione"
              + (failing > 0 ? $", {failing} non riusciti" : "");
    }

    private void UpdatePhone()
    {
        var s = App.PhoneStore.Settings;
        var devices = App.PhoneStore.Devices;
        // Three cases: a running server shows its port and the paired-device count; a stopped
        // server with the setting enabled shows "not started"; otherwise the feature is shown as
        // disabled.
        PhoneStatus = App.Phone is { IsRunning: true } p
            ? $"Server attivo sulla porta {p.Port} — {devices.Count} telefoni associati"
            : s.Enabled ? "Server telefoni non avviato" : "Backup dei telefoni disattivato";
    }

    [RelayCommand]
    private async Task RunJob(JobCardViewModel card)
    {
        if (card is null) return;
        // The card shows feedback before the await; Reload afterwards refreshes it from the store
        // once RunNowAsync has returned.
        card.IsRunning = true;
        card.ProgressText = "In coda…";
        await App.Scheduler.RunNowAsync(card.Id);
        Reload();
    }

    [RelayCommand]
    private void CancelJob(JobCardViewModel card)
    {
        // Cancelling applies only to the job the scheduler is currently running; cards for other
        // jobs are ignored, and declining the dialog leaves the run going.
        if (card is null || App.Scheduler.CurrentJobId != card.Id) return;
        if (!Dialogs.Confirm("Interrompere il backup?",
                $"Il backup \"{card.Name}\" verrà interrotto. I file già salvati restano validi; "
                + $"quelli mancanti verranno copiati alla prossima esecuzione.",
                "Interrompi", destructive: false, cancel: "Continua il backup"))
            return;
        App.Scheduler.CurrentRunCancellation?.Cancel();
    }

    [RelayCommand]
    private async Task RunAll()
    {
        // Runs of enabled jobs are started without being awaited, so all are handed to the
        // scheduler back to back and the command returns at once; disabled jobs are skipped.
        foreach (var j in App.Jobs.Jobs.Where(j => j.Enabled))
            _ = App.Scheduler.RunNowAsync(j.Id);
        await Task.CompletedTask;
    }
}

/// <summary>
/// JobName is resolved by the caller, so a row can carry a name for a job that no longer exists.
/// </summary>
public sealed record RunRecordRow(RunRecord Record, string JobName)
{
    /// <summary>
    /// Start time is converted from UTC to local and shown as day/month/year with a 24-hour clock.
    /// </summary>
    public string When => Record.StartedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    /// <summary>
    /// Any outcome other than the four listed shows as "Saltato".
    /// </summary>
    public string Outcome => Record.Outcome switch
    {
        RunOutcome.Success => "Riuscito",
        RunOutcome.Warnings => "Con avvisi",
        RunOutcome.Failed => "Non riuscito",
        RunOutcome.Cancelled => "Annullato",
        _ => "Saltato"
    };
    /// <summary>
    /// Elapsed time is finish minus start, formatted by Fmt.Duration.
    /// </summary>
    public string Duration => Core.Common.Fmt.Duration(Record.FinishedUtc - Record.StartedUtc);
    public string Message => Record.Message;
    public string LogFile => Record.LogFile;
}
