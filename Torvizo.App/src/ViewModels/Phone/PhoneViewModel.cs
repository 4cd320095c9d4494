using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Backup;
using Torvizo.Phone;

namespace Torvizo.App.ViewModels.Phone;

/// <summary>Pagina Telefono: server per i telefoni, associazione, telefoni associati e backup via USB.</summary>
public sealed partial class PhoneViewModel : PageViewModel
{
    public override string Title => "Telefono";

    public ObservableCollection<DeviceRow> Devices { get; } = [];
    public ObservableCollection<UsbPhone> UsbPhones { get; } = [];
    public IReadOnlyList<UsbCategoryRow> Categories { get; } =
    [
        new(PhoneCategory.Photos, "Foto"), new(PhoneCategory.Videos, "Video"), new(PhoneCategory.Music, "Musica"),
        new(PhoneCategory.Documents, "Documenti"), new(PhoneCategory.Downloads, "Download"),
    ];
    public IReadOnlyList<UsbModeRow> Modes { get; } =
    [
        new(BackupMode.Current, "Copia aggiornata con storico", "Le versioni precedenti dei file restano nello storico."),
        new(BackupMode.Mirror, "Specchio", "Copia esatta: i file tolti dal telefono spariscono anche dal backup."),
    ];

    [ObservableProperty] private bool _serverEnabled;
    [ObservableProperty] private string _serverStatus = "";
    [ObservableProperty] private string _destinationPath = "";
    [ObservableProperty] private DeviceRow? _selectedDevice;
    [ObservableProperty] private UsbPhone? _selectedUsbPhone;
    [ObservableProperty] private UsbModeRow _selectedMode;
    [ObservableProperty] private string _usbResult = "";

    public PhoneViewModel()
    {
        _selectedMode = Modes[0];
        var s = App.PhoneStore.Settings;
        _serverEnabled = s.Enabled;
        _destinationPath = s.Destination.Path;
        App.PhoneStore.Changed += () => OnUi(LoadDevices);
        App.PhoneServerChanged += UpdateServer;
        LoadDevices();
        UpdateServer();
    }

    public override void OnShown()
    {
        LoadDevices();
        UpdateServer();
        RefreshUsb();
    }

    private void LoadDevices()
    {
        var keep = SelectedDevice?.Device.Id;
        Devices.Clear();
        foreach (var d in App.PhoneStore.Devices) Devices.Add(new DeviceRow(d));
        SelectedDevice = Devices.FirstOrDefault(d => d.Device.Id == keep);
    }

    private void UpdateServer() => ServerStatus = App.Phone is { IsRunning: true } p
        ? $"Server attivo sulla porta {p.Port}. Impronta del certificato: {p.Fingerprint}"
        : ServerEnabled ? "Server non avviato." : "Backup dei telefoni disattivato.";

    partial void OnServerEnabledChanged(bool value) => _ = ApplyServerAsync(value);

    private async Task ApplyServerAsync(bool on)
    {
        var s = App.PhoneStore.Settings;
        s.Enabled = on;
        App.PhoneStore.SaveSettings(s);
        await RunBusyAsync(on ? "Avvio del server per i telefoni…" : "Arresto del server per i telefoni…",
            _ => on ? App.StartPhoneServerAsync() : App.StopPhoneServerAsync(), indeterminate: true, keepStatus: true);
        UpdateServer();
    }

    [RelayCommand]
    private void BrowseDestination()
    {
        if (Pickers.Folder("Cartella per i backup dei telefoni") is not { } folder) return;
        var s = App.PhoneStore.Settings;
        s.Destination = new DestinationSpec { Kind = DestinationKind.Folder, Path = folder };
        App.PhoneStore.SaveSettings(s);
        DestinationPath = folder;
    }

    [RelayCommand]
    private void Pair()
    {
        if (App.Phone is { IsRunning: true } server) App.Interaction.ShowPairing(server.CreateQrPairing(), server);
        else Dialogs.Info("Server non attivo", "Attiva prima il backup dei telefoni.");
    }

    [RelayCommand]
    private void RemoveDevice()
    {
        if (SelectedDevice is not { } row) return;
        if (!Dialogs.Confirm("Rimuovere il telefono?",
                $"\"{row.Name}\" non potrà più fare il backup su questo PC finché non lo associ di nuovo. I backup già fatti restano.",
                "Rimuovi", destructive: true)) return;
        App.PhoneStore.RemoveDevice(row.Device.Id);
    }

    [RelayCommand]
    private void RefreshUsb()
    {
        UsbPhones.Clear();
        foreach (var p in UsbPhoneBackup.Connected()) UsbPhones.Add(p);
        SelectedUsbPhone ??= UsbPhones.FirstOrDefault();
    }

    [RelayCommand]
    private async Task BackupUsb()
    {
        if (SelectedUsbPhone is not { } phone) { Dialogs.Info("Nessun telefono", "Collega il telefono con il cavo USB e premi Aggiorna."); return; }
        var root = App.ResolvePhoneDestination()?.RootPath;
        if (root is null) { Dialogs.Info("Destinazione non disponibile", "Scegli una cartella per i backup dei telefoni, o collega il disco che la contiene."); return; }
        var categories = Categories.Where(c => c.IsSelected).Select(c => c.Category).ToList();
        if (categories.Count == 0) { Dialogs.Info("Nessuna categoria", "Scegli almeno una categoria di file."); return; }
        var mode = SelectedMode.Mode;
        UsbBackupResult? result = null;
        await RunBusyAsync($"Backup di {phone.Name} via USB…", async ct =>
            result = await UsbPhoneBackup.RunAsync(phone, categories, mode, root, new Progress<double>(p => ReportProgress(p)), ct));
        if (result is null) return;
        UsbResult = result.Summary;
        Status = $"Backup di {phone.Name} completato: {result.Summary}.";
    }

    [RelayCommand]
    private void OpenBackups()
    {
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel main) main.OpenRestore(Guid.Empty);
    }
}
