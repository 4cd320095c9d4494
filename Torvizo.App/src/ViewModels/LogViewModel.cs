using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Common;

namespace Torvizo.App.ViewModels;

/// <summary>
/// Registro in tempo reale degli eventi dell'applicazione e storico delle esecuzioni dei backup.
/// </summary>
public sealed partial class LogViewModel : PageViewModel
{
    /// <summary>
    /// Caps the live view: once 2000 lines are held, each new line drops the oldest, so memory
    /// stays bounded however long the app runs.
    /// </summary>
    private const int MaxLines = 2000;

    public ObservableCollection<string> Lines { get; } = [];
    public ObservableCollection<RunRecordRow> Runs { get; } = [];

    [ObservableProperty] private RunRecordRow? _selectedRun;

    public LogViewModel()
    {
        // Ogni riga del registro nasce su un thread qualunque (quello del backup o del lavoro automatico): l'aggiunta alla
        // raccolta osservabile deve avvenire sulla UI, altrimenti WPF segnala il thread di accesso errato.
        Log.Written += entry => OnUi(() =>
        {
            // Debug entries never reach the screen, so the live view can show fewer lines than the
            // log file holds.
            if (entry.Level == LogLevel.Debug) { return; }    // di diagnostica: si legge nel file, non nello schermo
            Lines.Add(Log.Format(entry));
            while (Lines.Count > MaxLines) { Lines.RemoveAt(0); }
        });
        // Runs after the subscription, so an entry written during the file read can show before
        // the older file lines.
        LoadFile();
    }

    public override string Title => "Registro";

    public override void OnShown()
    {
        // Rebuilt on every visit so runs finished since the last visit appear; nothing is kept
        // between visits.
        Runs.Clear();
        // Le esecuzioni più recenti per prime.
        foreach (var r in App.Jobs.History.AsEnumerable().Reverse())
        {
            // A run whose job no longer exists still shows, under a placeholder name.
            Runs.Add(new RunRecordRow(r, App.Jobs.Get(r.JobId)?.Name ?? "(eliminato)"));
        }
    }

    private void LoadFile()
    {
        try
        {
            if (!File.Exists(App.Paths.AppLogFile)) { return; }
            // ReadWrite sharing lets the file open while the logger still holds it for writing.
            using var fs = new FileStream(App.Paths.AppLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            var text = reader.ReadToEnd();
            // Only the last 500 non-empty lines are loaded; blank lines are lost in the split.
            foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).TakeLast(500))
            {
                Lines.Add(line);
            }
        }
        catch (IOException) { /* registro non leggibile in questo momento */ }
    }

    [RelayCommand]
    private void OpenRunLog()
    {
        var file = SelectedRun?.LogFile;
        if (file is not null && File.Exists(file))
        {
            // The path is quoted so a folder with spaces reaches the editor as one argument.
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{file}\"") { UseShellExecute = true });
        }
        else
        {
            Dialogs.Info("Registro non disponibile", "Questa esecuzione non ha un registro dettagliato (es. backup saltato).");
        }
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{App.Paths.LogsDir}\"") { UseShellExecute = true });
    }
}
