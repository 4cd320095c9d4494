/*
 * Lists BitLocker volumes through BitLockerTools, keeps one selected, and unlocks it with the
 * typed password or recovery key. After the unlock runs, the code reads Status. If Status does not
 * start with "Errore", it clears the secret and reloads, so the list shows the new lock state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Rescue;

namespace Torvizo.App.ViewModels.Rescue;

/// <summary>Sblocco di un volume cifrato con BitLocker: il file system compare per ripristino e backup.</summary>
public sealed partial class BitLockerViewModel : PageViewModel
{
    public override string Title => "Sblocco BitLocker";

    public ObservableCollection<BitLockerVolume> Volumes { get; } = new();

    [ObservableProperty] private BitLockerVolume? _selected;
    [ObservableProperty] private string _secret = "";

    /// <summary>
    /// The task returned by Load is not awaited, so the scan starts and OnShown returns at once.
    /// </summary>
    public override void OnShown() => Load();

    [RelayCommand]
    private async Task Load()
    {
        var keep = Selected?.DeviceId;
        var list = new List<BitLockerVolume>();
        await RunBusyAsync("Ricerca dei volumi BitLocker…", _ =>
        {
            list = BitLockerTools.List();
            return Task.CompletedTask;
        }, indeterminate: true);

        Volumes.Clear();
        foreach (var v in list) Volumes.Add(v);
        // The preferred volume is the device selected before the reload, then the first locked
        // volume, then the first volume. For example, with no earlier selection and volumes
        // [unlocked, locked], the locked one is picked.
        Selected = Volumes.FirstOrDefault(v => v.DeviceId == keep)
                   ?? Volumes.FirstOrDefault(v => v.IsLocked)
                   ?? Volumes.FirstOrDefault();
        Status = Volumes.Count == 0
            ? "Nessun volume cifrato con BitLocker trovato."
            : Volumes.Any(v => v.IsLocked)
                ? "Seleziona il volume bloccato e inserisci la password o la chiave di ripristino."
                : "Tutti i volumi risultano già sbloccati.";
    }

    [RelayCommand]
    private async Task Unlock()
    {
        if (Selected is null) return;
        if (string.IsNullOrWhiteSpace(Secret))
        {
            Dialogs.Error("Dato mancante", "Inserisci la password di BitLocker o la chiave di ripristino di 48 cifre.");
            return;
        }
        // These values are copied to locals, so the unlock uses what was selected and typed when
        // the command started.
        var id = Selected.DeviceId;
        var secret = Secret;
        await RunBusyAsync("Sblocco del volume…", _ =>
        {
            BitLockerTools.Unlock(id, secret);
            return Task.CompletedTask;
        }, indeterminate: true);

        // Success is judged only by whether Status starts with "Errore" once the busy run ends.
        if (!Status.StartsWith("Errore"))
        {
            Secret = "";
            await Load();
            // This is set after Load, because Load overwrites Status with its own message.
            Status = "Volume sbloccato: ora è accessibile per ripristino, recupero e copia dei file.";
        }
    }
}
