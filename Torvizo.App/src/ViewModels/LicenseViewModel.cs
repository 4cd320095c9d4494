/*
 * Backs the license page: Load copies the current license status into bindable properties and
 * rebuilds the module list. It runs at construction, whenever the app raises its license-changed
 * event, and on each OnShown. For a licensed status it also starts a server query, not awaited,
 * that later overwrites the renewal text and decides whether cancelling is offered. Commands
 * activate a pasted or file-loaded key only after the waiver box is ticked, cancel auto-renewal,
 * request key recovery by email, open web pages and copy this PC's identifier. The network
 * commands show progress in Status and clear it before reporting.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Licensing;

namespace Torvizo.App.ViewModels;

/// <summary>Scheda Licenza: stato attuale, elenco moduli e attivazione con chiave o file.</summary>
public sealed partial class LicenseViewModel : PageViewModel
{
    public override string Title => "Licenza";

    /// <summary>
    /// One row per entry of ModuleInfo.All, flagged by whether the current status includes that
    /// module; Load clears and refills this same instance rather than replacing it.
    /// </summary>
    public ObservableCollection<ModuleRow> Modules { get; } = [];

    [ObservableProperty] public partial string Edition { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty] public partial string KeyText { get; set; } = "";

    // Licenza corrente
    [ObservableProperty] public partial bool HasLicense { get; set; }
    [ObservableProperty] public partial string OwnerName { get; set; } = "";
    [ObservableProperty] public partial string OwnerEmail { get; set; } = "";
    [ObservableProperty] public partial string LicenseNumber { get; set; } = "";
    [ObservableProperty] public partial string ExpiryText { get; set; } = "";
    [ObservableProperty] public partial string RenewalText { get; set; } = "";
    [ObservableProperty] public partial bool CanCancelRenewal { get; set; }

    // Acquisto
    /// <summary>Identificativo di questo PC.</summary>
    public string MachineId { get; } = LicenseCodec.CurrentMachineId();
    /// <summary>Casella: il cliente dà il consenso alla rinuncia al recesso.</summary>
    [ObservableProperty] public partial bool WaiverAccepted { get; set; }
    /// <summary>
    /// Address typed for key recovery; Recover requires it non-blank and containing '@', sends it
    /// as typed, and trims it only in the confirmation message.
    /// </summary>
    [ObservableProperty] public partial string RecoverEmail { get; set; } = "";

    public LicenseViewModel() : base()
    {
        // La licenza può cambiare mentre la scheda è aperta: rileggo.
        App.LicenseChanged += Load;
        Load();
    }

    public override void OnShown()
    {
        // Ogni apertura della scheda rilegge lo stato.
        Load();
    }

    /// <summary>Il consenso che il cliente accetta: attivazione immediata e rinuncia al recesso.</summary>
    public string WaiverText =>
        "Chiedo che la licenza sia attivata subito e prendo atto che, dopo 30 minuti di utilizzo di " +
        "Torvizo con la licenza attiva, perdo il diritto di recesso e il rimborso. Restano salve le " +
        "garanzie di legge per i difetti.";

    private void Load()
    {
        LicenseStatus status = App.License.Status;
        // Any kind other than Licensed, Trial or Expired falls through to the free-edition
        // caption.
        Edition = status.Kind switch
        {
            LicenseKind.Licensed => "Edizione " + status.Edition,
            LicenseKind.Trial => "Periodo di prova",
            LicenseKind.Expired => "Licenza scaduta",
            _ => "Edizione gratuita"
        };
        Message = status.Message;
        // Only Licensed counts as holding a license, so Trial and Expired never trigger the
        // renewal query even when Data is present.
        HasLicense = status.Kind == LicenseKind.Licensed;
        LicenseData? data = status.Data;
        OwnerName = data?.Customer ?? "";
        OwnerEmail = data?.Email ?? "";
        LicenseNumber = data?.LicenseId ?? "";
        // A missing Data and a null expiry both show as perpetual; otherwise the UTC expiry is
        // converted to local time before formatting, so in a zone ahead of UTC an expiry late in
        // the day can show the next calendar date.
        ExpiryText = data?.ExpiresUtc is { } exp ? exp.ToLocalTime().ToString("dd/MM/yyyy") : "Perpetua";
        // Reset before the query starts so a previous cancel option is not offered while the
        // server answer is pending; LoadRenewalAsync later sets both fields.
        CanCancelRenewal = false;
        RenewalText = HasLicense ? "Verifica del rinnovo automatico…" : "";
        // Lo stato del rinnovo viene letto dal server.
        if (HasLicense) _ = LoadRenewalAsync();

        // Rebuilt on every Load so each row's enabled flag follows the latest status.
        Modules.Clear();
        foreach (Module module in ModuleInfo.All)
            Modules.Add(new ModuleRow(module, status.Modules.Contains(module)));
    }

    /// <summary>Legge dal server lo stato del rinnovo automatico.</summary>
    private async System.Threading.Tasks.Task LoadRenewalAsync()
    {
        // Without a stored key nothing is queried and RenewalText keeps the "checking" text set by
        // Load.
        string? key = App.License.CurrentKey;
        if (key is null) return;
        LicenseServer.LatestInfo? info;
        // Network errors, timeouts, malformed JSON and invalid-operation errors all become a null
        // answer, so the page reports the state as unavailable instead of failing.
        try { info = await new LicenseServer().LatestAsync(key); }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException) { info = null; }
        if (info is null)
        {
            (RenewalText, CanCancelRenewal) = ("Stato del rinnovo non disponibile (nessuna connessione).", false);
            return;
        }
        // La disdetta è possibile solo con il rinnovo automatico attivo.
        (RenewalText, CanCancelRenewal) = info.AutoRenew
            ? ("Rinnovo automatico attivo: l'abbonamento si rinnova da solo alla scadenza (" + ExpiryText + ").", true)
            : (info.Subscription
                ? ("Rinnovo automatico disdetto: la licenza resta valida fino al " + ExpiryText + " e poi non verrà rinnovata.", false)
                : ("Licenza senza rinnovo automatico.", false));
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task CancelRenewal()
    {
        string? key = App.License.CurrentKey;
        if (key is null) return;
        // If the user declines the confirmation, nothing is sent to the server.
        if (!Dialogs.Confirm("Disdire la licenza?",
                "Il rinnovo automatico dell'abbonamento verrà interrotto: non ci saranno altri addebiti. " +
                "Torvizo resta attivo con tutte le funzioni fino al " + ExpiryText +
                ", poi torna all'edizione gratuita.", "Disdici", true, "Annulla")) return;
        try
        {
            Status = "Disdetta in corso…";
            // Sends the key with this PC's identifier; on success the renewal state is read again
            // from the server, so the texts and the cancel option reflect the change.
            await new LicenseServer().CancelRenewalAsync(key, MachineId);
            Status = "";
            Dialogs.Info("Licenza disdetta", "Il rinnovo automatico è stato interrotto. La licenza resta valida fino al " + ExpiryText + ".");
            await LoadRenewalAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException)
        {
            Status = "";
            Dialogs.Error("Disdetta non riuscita", ex.Message);
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task Activate()
    {
        // Checks run in order: a missing key is reported before an unticked waiver, and neither
        // case reaches the server.
        if (string.IsNullOrWhiteSpace(KeyText))
        {
            Dialogs.Info("Chiave mancante", "Incolla la chiave di licenza ricevuta all'acquisto, oppure carica il file .lic.");
            return;
        }
        if (!WaiverAccepted)
        {
            Dialogs.Info("Conferma richiesta", "Per attivare la licenza spunta la casella di conferma sotto la chiave (attivazione immediata e condizioni di rimborso).");
            return;
        }
        try
        {
            Status = "Attivazione in corso…";
            // Con l'attivazione viene indicata la versione del consenso accettato dal cliente.
            await App.License.ActivateAsync(KeyText, new LicenseServer { Waiver = "rimborso-30min-v1" });
            // The key box is cleared only on success; after a handled failure the entered key
            // stays so it can be corrected.
            KeyText = "";
            Status = "";
            // Shows the status message as it stands after activation, not a fixed text.
            Dialogs.Info("Licenza attivata", App.License.Status.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these exception types are handled; any other propagates out of the command.
            Status = "";
            Dialogs.Error("Licenza non attivata", ex.Message);
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task LoadFile()
    {
        string? path = Pickers.File("File di licenza", "Licenza Torvizo (*.lic)|*.lic|Tutti i file|*.*");
        if (path is null) return;
        // Trim drops surrounding whitespace and line breaks from the file; the read is outside any
        // try, and Activate then applies the same key and waiver checks as for a pasted key.
        KeyText = File.ReadAllText(path).Trim();
        await Activate();
    }

    /// <summary>Acquisto disponibile (vedi LicenseServer.SalesOpen).</summary>
    public bool SalesOpen => LicenseServer.SalesOpen;

    /// <summary>Apre il checkout Paddle nel browser.</summary>
    [RelayCommand]
    private void Buy()
    {
        try
        {
            // UseShellExecute lets the operating system open the address in the default browser; a
            // Win32Exception means no handler could be started.
            System.Diagnostics.Process.Start(new ProcessStartInfo("https://sandbox-pay.paddle.io/CHECKOUT_ID_PLACEHOLDER") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Dialogs.Error("Browser non disponibile", ex.Message);
        }
    }

    /// <summary>Apre una pagina informativa nel browser.</summary>
    [RelayCommand]
    private static void OpenUrl(string url)
    {
        try
        {
            // Same shell launch as Buy, for whatever address arrives as the command parameter.
            System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Dialogs.Error("Browser non disponibile", ex.Message);
        }
    }

    /// <summary>Ha già acquistato ma ha perso la chiave: il server la ricerca per email e la rispedisce.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task Recover()
    {
        // Only a minimal shape check: blank text or text without '@' is rejected before any
        // request.
        if (string.IsNullOrWhiteSpace(RecoverEmail) || !RecoverEmail.Contains('@'))
        {
            Dialogs.Info("Email mancante", "Scrivi l'indirizzo email usato per l'acquisto.");
            return;
        }
        try
        {
            Status = "Invio in corso…";
            await new LicenseServer().RecoverAsync(RecoverEmail);
            Status = "";
            // The wording does not reveal whether a license exists for that address.
            Dialogs.Info("Richiesta inviata", "Se a " + RecoverEmail.Trim() + " è associata una licenza, riceverai la chiave per email entro pochi minuti (controlla anche lo spam).");
        }
        catch (Exception ex) when (ex is InvalidOperationException)
        {
            Status = "";
            Dialogs.Error("Recupero non riuscito", ex.Message);
        }
    }

    /// <summary>Copia il codice di questo PC negli appunti.</summary>
    [RelayCommand]
    private void CopyMachineId()
    {
        System.Windows.Clipboard.SetText(MachineId);
        // The confirmation stays in Status; this command does not clear it.
        Status = "Identificativo del PC copiato negli appunti.";
    }
}
