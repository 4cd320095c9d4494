/*
 * Finds Windows installations through BootRepair, lets the user pick one and a firmware mode, and
 * runs either a boot file rebuild or a system file repair on its drive. Each action asks for
 * confirmation and clears Output. It then appends each line reported by the tool to Output through
 * OnUi, and puts the message the tool returns into Status. Load keeps the previously chosen drive
 * selected when it is still listed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Rescue;

namespace Torvizo.App.ViewModels.Rescue;

/// <summary>Ricostruzione dei file di avvio di Windows (boot manager, BCD ed EFI) e riparazione dei file di sistema,
/// per quando il PC non parte ma il disco non è danneggiato.</summary>
public sealed partial class BootRepairViewModel : PageViewModel
{
    public override string Title => "Riparazione dell'avvio";

    public ObservableCollection<WindowsInstallation> Installations { get; } = new();
    public IReadOnlyList<string> FirmwareModes { get; } = new[] { "Automatico", "UEFI", "BIOS (MBR)" };

    [ObservableProperty] private WindowsInstallation? _selected;
    [ObservableProperty] private string _firmwareMode = "Automatico";
    [ObservableProperty] private string _output = "";

    public override void OnShown() => Load();

    [RelayCommand]
    private async Task Load()
    {
        var keep = Selected?.Drive;
        var list = new List<WindowsInstallation>();
        await RunBusyAsync("Ricerca delle installazioni di Windows…", _ =>
        {
            list = BootRepair.FindWindows();
            return Task.CompletedTask;
        }, indeterminate: true);

        Installations.Clear();
        foreach (var w in list) Installations.Add(w);
        // If the earlier drive is gone, the first installation is used. With an empty list
        // Selected becomes null, and both actions return immediately.
        Selected = Installations.FirstOrDefault(w => w.Drive == keep) ?? Installations.FirstOrDefault();
        Status = Installations.Count == 0
            ? "Nessuna installazione di Windows trovata. Se il disco è cifrato, sbloccalo prima con BitLocker."
            : "Scegli l'installazione di Windows e avvia la ricostruzione dei file di avvio.";
    }

    /// <summary>
    /// Maps the picker text to the flag passed to RebuildBootFiles: "UEFI" gives true, "BIOS (MBR)"
    /// gives false, and "Automatico" or any other text gives null.
    /// </summary>
    private bool? Uefi => FirmwareMode switch { "UEFI" => true, "BIOS (MBR)" => false, _ => null };

    [RelayCommand]
    private async Task Rebuild()
    {
        if (Selected is null) return;
        // The drive and firmware flag are read before the dialog and the busy run, so changing the
        // selection later does not affect this rebuild.
        var drive = Selected.Drive;
        var uefi = Uefi;
        if (!Dialogs.Confirm(
                "Ricostruire i file di avvio?",
                $"Per {Selected.Display}: verranno ricreati boot manager, configurazione di avvio (BCD) e file EFI " +
                "nella partizione di sistema. Documenti, programmi e impostazioni non vengono toccati.",
                confirmText: "Ricostruisci", destructive: false)) return;

        Output = "";
        await RunBusyAsync("Ricostruzione dei file di avvio…", async ct =>
        {
            // Each line is appended with a trailing newline through OnUi, and the cancellation
            // token from RunBusyAsync is passed on to the rebuild.
            var msg = await BootRepair.RebuildBootFiles(drive, uefi,
                l => OnUi(() => Output += l + Environment.NewLine), ct);
            OnUi(() => Status = msg);
        }, indeterminate: true);
    }

    [RelayCommand]
    private async Task RepairSystemFiles()
    {
        if (Selected is null) return;
        var drive = Selected.Drive;
        if (!Dialogs.Confirm(
                "Riparare i file di sistema?",
                $"Verranno controllati i file di sistema di {Selected.Display} e sostituiti quelli danneggiati con copie " +
                "integre. Può richiedere molto tempo: non spegnere il computer. I tuoi documenti non vengono toccati.",
                confirmText: "Ripara", destructive: false)) return;

        Output = "";
        await RunBusyAsync("Riparazione dei file di sistema…", async ct =>
        {
            // This follows the same flow as the rebuild, but without a firmware flag, and the
            // returned message becomes Status.
            var msg = await BootRepair.RepairSystemFiles(drive,
                l => OnUi(() => Output += l + Environment.NewLine), ct);
            OnUi(() => Status = msg);
        }, indeterminate: true);
    }
}
