/*
 * Holds one backup job's card. Update copies a BackupJob's settings into display strings and reads
 * its last-run state and running flag from AppServices.Current. ApplyProgress refreshes the
 * progress bar, percentage and text during a run. DescribeSchedule and its helpers format the
 * schedule and the next occurrence. The ETA fields carry state between successive ApplyProgress
 * calls, so each call builds on the previous sample.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Torvizo.App.Services;
using Torvizo.Core.Backup;
using Torvizo.Core.Common;

namespace Torvizo.App.ViewModels;

/// <summary>La scheda di un lavoro nella pagina Backup.</summary>
public sealed partial class JobCardViewModel : ObservableObject
{
    /// <summary>
    /// The constructor fills the card through Update, so first display and later refreshes share
    /// one path.
    /// </summary>
    public JobCardViewModel(BackupJob job) => Update(job);

    public Guid Id { get; private set; }

    /// <summary>Ricopia i dati del lavoro e il suo stato nella scheda.</summary>
    public void Update(BackupJob job)
    {
        Id = job.Id;
        Name = job.Name;
        Enabled = job.Enabled;
        // A chain mode with ZIP format, encryption and a remote destination yields the mode name
        // plus " (ZIP), cifrato, remoto"; the encryption note appears only for chain modes or
        // DiskImage.
        ModeText = BackupModes.Name(job.Mode)
            + (BackupModes.IsChain(job.Mode) ? job.Archive.Format == StorageFormat.Zip ? " (ZIP)" : " (cartella)" : "")
            + (job.Archive.Encrypt && (BackupModes.IsChain(job.Mode) || job.Mode == BackupMode.DiskImage) ? ", cifrato" : "")
            + (job.Destination.Kind == DestinationKind.Remote && job.Mode != BackupMode.Clone ? ", remoto" : "");
        // Clone shows CloneTarget rather than Destination, and ModeText leaves out "remoto" for
        // it.
        DestinationText = job.Mode == BackupMode.Clone ? job.CloneTarget.ToString()! : job.Destination.ToString();
        // File-level modes list their sources joined by bullets; other modes show the single disk
        // source.
        SourcesText = BackupModes.IsFileLevel(job.Mode) ? string.Join("  •  ", job.Sources) : job.DiskSource.ToString();
        ScheduleText = DescribeSchedule(job);

        var st = AppServices.Current.Jobs.GetState(job.Id);
        // A null LastAttemptUtc means the job never ran, which also selects the neutral brush and
        // icon below.
        LastRunText = st.LastAttemptUtc is { } last
            ? last.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " — " + st.LastMessage : "Mai eseguito";
        (StatusBrush, StatusIcon) = st.LastOutcome switch
        {
            _ when st.LastAttemptUtc is null => ((Brush)Application.Current.Resources["TextSecondary"], "\uE9CE"),
            RunOutcome.Success => ((Brush)Application.Current.Resources["Success"], "\uE930"),
            RunOutcome.Warnings => ((Brush)Application.Current.Resources["Warning"], "\uE7BA"),
            RunOutcome.Failed  => ((Brush)Application.Current.Resources["Danger"], "\uEA39"),
            _ => ((Brush)Application.Current.Resources["TextSecondary"], "\uE9CE"),
        };
        // Running state comes from the engine here, while ApplyProgress forces it to true as
        // samples arrive.
        IsRunning = AppServices.Current.Engine.IsRunning(job.Id);
    }

    public static string DescribeSchedule(BackupJob job)
    {
        var s = job.Schedule;
        // Disabled jobs return before any next-run lookup.
        if (!job.Enabled) return "Disattivato";
        string text = s.Kind switch
        {
            ScheduleKind.Manual => "Solo manuale",
            ScheduleKind.AtLogon => "All'accesso a Windows",
            ScheduleKind.Daily => $"Ogni giorno alle {s.Time:HH\\:mm}",
            ScheduleKind.Weekly => $"Ogni settimana ({string.Join(", ", s.Days.Select(DayName))}) alle {s.Time:HH\\:mm}",
            ScheduleKind.Interval => "Ogni " + FormatInterval(s.IntervalMinutes),
            ScheduleKind.WhenDeviceConnected => $"Quando il disco viene collegato (al massimo ogni {s.MinHoursBetweenRuns} ore)",
            _ => "",
        };
        var st = AppServices.Current.Jobs.GetState(job.Id);
        // The next occurrence is counted from the last attempt, or from creation if there was
        // none. A time already past is reported as a missed run to be recovered.
        var next = ScheduleCalculator.NextOccurrence(s, (st.LastAttemptUtc ?? job.CreatedUtc).ToLocalTime());
        if (next is not null)
            text += next < DateTime.Now ? " — esecuzione persa, verrà recuperata" : $" — prossimo: {next:dd/MM HH:mm}";
        return text;
    }

    public static string DayName(DayOfWeek d) =>
        System.Globalization.CultureInfo.GetCultureInfo("it-IT").DateTimeFormat.GetAbbreviatedDayName(d);

    /// <summary>
    /// 2880 gives "2 giorni", 120 gives "2 ore", 90 gives "90 minuti".
    /// </summary>
    private static string FormatInterval(int minutes) =>
        minutes % 1440 == 0 ? $"{minutes / 1440} giorni" :
        minutes % 60 == 0 ? $"{minutes / 60} ore" : $"{minutes} minuti";

    /// <summary>Aggiorna la barra di progresso mentre il lavoro è in corso.</summary>
    public void ApplyProgress(BackupProgress p)
    {
        IsRunning = true;
        // Bytes take priority over file counts. With neither total known the percentage is 0.
        double pct = p.BytesTotal > 0 ? 100.0 * p.BytesDone / p.BytesTotal
            : p.FilesTotal > 0 ? 100.0 * p.FilesDone / p.FilesTotal : 0;
        // Tempo rimanente: a partire dal primo campione vero della fase.
        // Reiniziato a ogni fase nuova, così la
        // fase lunga ("Verifico") non lo somma all'ETA della fase breve.
        var now = DateTime.Now;
        // The baseline restarts on the first sample, on a phase change, or when the percentage
        // drops more than half a point, such as a new pass.
        if (_etaFrom is null || _etaPhase != p.Phase || pct < ProgressPercent - 0.5)
        {
            _etaFrom = now; _etaFromValue = pct; _etaPhase = p.Phase; _eta = "";
        }
        else if (now - _etaFrom.Value >= TimeSpan.FromSeconds(3) && pct - _etaFromValue >= 0.2)
        {
            // Linear extrapolation from the baseline: 10% at start and 25% after 30 s gives 30 ×
            // 75 / 15 = 150 s. It needs at least 3 s and 0.2 points of progress.
            _eta = PageViewModel.FormatEta(TimeSpan.FromSeconds((now - _etaFrom.Value).TotalSeconds * (100 - pct) / (pct - _etaFromValue)));
        }
        ProgressPercent = pct;
        // With no totals the percent label stays empty, not "0.0%".
        PercentText = p.BytesTotal > 0 || p.FilesTotal > 0 ? pct.ToString("0.0") + "%" : "";
        ProgressText = (p.FilesTotal > 0
            ? $"{p.Phase}: {p.FilesDone:N0} di {p.FilesTotal:N0} file ({Fmt.Bytes(p.BytesDone)} di {Fmt.Bytes(p.BytesTotal)})"
            : p.Phase + "…") + (_eta.Length > 0 ? " · " + _eta : "");
    }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _modeText = "";
    [ObservableProperty] private string _destinationText = "";
    [ObservableProperty] private string _sourcesText = "";
    [ObservableProperty] private string _scheduleText = "";
    [ObservableProperty] private string _lastRunText = "";
    [ObservableProperty] private Brush _statusBrush = Brushes.Gray;
    [ObservableProperty] private string _statusIcon = "\uE9CE";
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _percentText = "";
    // ETA della barra di progresso (calcolato da ApplyProgress).
    private DateTime? _etaFrom;
    /// <summary>
    /// _etaFromValue and _etaPhase record the percentage and phase at the baseline time _etaFrom.
    /// </summary>
    private double _etaFromValue;
    private string _etaPhase = "";
    private string _eta = "";
}
