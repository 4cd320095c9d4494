/*
 * Loads the stored app settings and the live autostart state into bindable flags when built, then
 * writes the flags back on save. Autostart changes only when the flag differs from the state read
 * again at save time, so the flag never decides alone. Without elevation the change is refused and
 * the flag is reset.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Common;

namespace Torvizo.App.ViewModels;

/// <summary>
/// Impostazioni dell'applicazione. L'avvio automatico resta nell'Utilità di pianificazione, in coerenza con il resto del sistema.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    public SettingsViewModel()
    {
        CloseToTray = App.Settings.CloseToTray;
        Notifications = App.Settings.Notifications;
        StartMinimized = App.Settings.StartMinimized;
        // A failure to read the autostart state is only logged, leaving the flag false so the page
        // still opens.
        try { AutostartEnabled = Autostart.IsEnabled(); }
        catch (Exception e) { Log.Warn($"Lettura avvio automatico: {e.Message}"); }
    }

    public override string Title => "Impostazioni";
    public string DataFolder => App.Paths.Root;
    public string Version => typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "";
    public bool IsElevated => App.IsElevated;

    [ObservableProperty] private bool _autostartEnabled;
    [ObservableProperty] private bool _closeToTray;
    [ObservableProperty] private bool _notifications;
    [ObservableProperty] private bool _startMinimized;

    [RelayCommand]
    private void Save()
    {
        App.Settings.CloseToTray = CloseToTray;
        App.Settings.Notifications = Notifications;
        App.Settings.StartMinimized = StartMinimized;
        // The plain settings are saved before the autostart step, so they persist even when that
        // step is refused or throws.
        App.SaveSettings();

        try
        {
            var actual = Autostart.IsEnabled();
            if (AutostartEnabled != actual)
            {
                // L'accesso all'Utilità di pianificazione richiede elevazione: senza, l'operazione fallirebbe.
                // Se non siamo elevati, si avvisa l'utente e si lascia l'avvio automatico com'era.
                if (!App.IsElevated)
                {
                    Dialogs.Error("Servono i privilegi di amministratore",
                        "Per attivare l'avvio automatico con i privilegi necessari ai backup, riavvia Torvizo come amministratore.");
                    AutostartEnabled = actual;   // si ripristina lo stato reale
                    return;
                }
                if (AutostartEnabled) { Autostart.Enable(); }
                else { Autostart.Disable(); }
            }
            // Status is set only when the autostart step finishes without an early return or an
            // exception.
            Status = "Impostazioni salvate.";
        }
        catch (InvalidOperationException e)
        {
            // Errors from enabling or disabling autostart show in a dialog, and the flag keeps the
            // user's choice rather than the real state.
            Dialogs.Error("Avvio automatico", e.Message);
        }
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{App.Paths.Root}\"") { UseShellExecute = true });
    }
}
