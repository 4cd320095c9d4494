using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Common;
using Torvizo.Core.Rescue;

namespace Torvizo.App.ViewModels.Rescue;

/// <summary>Copia di emergenza: cartelle scelte da un volume copiate su un altro (per esempio una chiavetta).</summary>
public sealed partial class FileRescueViewModel : PageViewModel
{
    public override string Title => "Copia dei file";

    public ObservableCollection<string> Folders { get; } = [];
    [ObservableProperty] private string? _selectedFolder;
    [ObservableProperty] private string _target = "";

    [RelayCommand]
    private void AddFolders()
    {
        foreach (var f in Pickers.Folders("Cartelle da copiare", multiselect: true) ?? [])
            if (!Folders.Contains(f, StringComparer.OrdinalIgnoreCase)) Folders.Add(f);
    }

    [RelayCommand]
    private void RemoveFolder()
    {
        if (SelectedFolder is not null) Folders.Remove(SelectedFolder);
    }

    [RelayCommand]
    private void BrowseTarget()
    {
        if (Pickers.Folder("Dove copiare i file (un altro disco o una chiavetta)") is { } t) Target = t;
    }

    [RelayCommand]
    private async Task Copy()
    {
        if (Folders.Count == 0 || Target.Length == 0)
        {
            Dialogs.Info("Scegli cosa copiare", "Aggiungi le cartelle da copiare e scegli dove copiarle.");
            return;
        }
        var folders = Folders.ToList();
        var target = Target;
        FileRescueResult? r = null;
        await RunBusyAsync("Copia dei file…", ct =>
        {
            r = FileRescue.Copy(folders, target, new Progress<(long Done, long Total)>(p =>
                ReportProgress(100.0 * p.Done / Math.Max(1, p.Total), $"Copia {Fmt.Bytes(p.Done)} di {Fmt.Bytes(p.Total)}")), ct);
            return Task.CompletedTask;
        });
        if (r is null) return;
        Status = $"Copiati {r.Copied:N0} file ({Fmt.Bytes(r.Bytes)}) in {target}" + (r.Failed > 0 ? $", {r.Failed} non leggibili." : ".");
        if (r.Failed > 0) Dialogs.Error("Copia completata con errori", string.Join("\n", r.Errors.Take(15)));
        else Dialogs.Info("Copia completata", Status);
    }
}
