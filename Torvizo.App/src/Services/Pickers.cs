namespace Torvizo.App.Services;

using System;
using System.Linq;
using System.Runtime.InteropServices;
using Torvizo.Core.Common;
using Torvizo.Core.Rescue;

/// <summary>
/// Unico punto da cui si aprono le finestre per sfogliare cartelle e file.
/// </summary>
/// <remarks>
/// Su nativo sono quelle di Windows; in WinPE il selettore di sistema non si apre, e se non si apre non si sceglie
/// il drive da copiare. Per questo ogni scelta ha anche una strada di riserva — una finestra di Torvizo che guarda i
/// volumi montati ed e' chiusa alla rete — e si usa quella. Cosi' la scelta non dipende piu' dall'avere i componenti
/// giusti in runtime.
/// </remarks>
public static class Pickers
{
    // Se il selettore di sistema non si e' aperto una volta in questa sessione, si smette di provarci: in
    // WinPE non si apre mai, e mostrare ogni volta un errore e poi comunque la finestra e' solo rumore.
    static bool _systemDialogBroken;

    /// <summary>
    /// The flag is static and never cleared, so after one COMException every later picker in this
    /// process goes straight to the Torvizo window.
    /// </summary>
    static bool UseOwn => _systemDialogBroken || RescueEnvironment.IsWinPE;

    /// <summary>Scegli una cartella; <c>null</c> se l'operatore annulla.</summary>
    public static string? Folder(string title)
    {
        var picked = Folders(title);
        // Multiselect stays false here, so at most one folder comes back; an empty array would
        // also give null.
        return picked?.FirstOrDefault();
    }

    /// <summary>Scegli una o piu' cartelle.</summary>
    public static string[]? Folders(string title, bool multiselect = false)
    {
        return Run(
            () =>
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title, Multiselect = multiselect };
                // ShowDialog returns bool?, and only true counts as a choice; false or null both
                // become null, the same result as a cancel.
                return dialog.ShowDialog() == true ? dialog.FolderNames : null;
            },
            () => BrowseWindow.Show(new BrowseRequest(BrowseMode.Folder, title) { Multiselect = multiselect }));
    }

    /// <summary>Scegli un file; <c>null</c> se l'operatore annulla.</summary>
    public static string? File(string title, string? filter = null)
    {
        return Files(title, filter)?.FirstOrDefault();
    }

    /// <summary>Scegli uno o piu' file.</summary>
    public static string[]? Files(string title, string? filter = null, bool multiselect = false)
    {
        return Run(
            () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Multiselect = multiselect };
                // Filter is set only when one is given, so a null filter leaves the dialog's own
                // default in place.
                if (filter is not null)
                    dialog.Filter = filter;
                return dialog.ShowDialog() == true ? dialog.FileNames : null;
            },
            () => BrowseWindow.Show(new BrowseRequest(BrowseMode.OpenFile, title) { Filter = filter, Multiselect = multiselect }));
    }

    /// <summary>Scegli dove salvare un file.</summary>
    public static string? Save(string title, string filter, string fileName)
    {
        var picked = Run(
            () =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Title = title, Filter = filter, FileName = fileName };
                // The single save path is wrapped in an array so Save can share Run with the
                // multi-select pickers; Save unwraps it again below.
                return dialog.ShowDialog() == true ? new[] { dialog.FileName } : null;
            },
            () => BrowseWindow.Show(new BrowseRequest(BrowseMode.SaveFile, title) { Filter = filter, FileName = fileName }));

        return picked?.FirstOrDefault();
    }

    // Il fallback restituisce comunque il risultato: il chiamante deve vedere l'annullamento, non un'eccezione.
    static string[]? Run(Func<string[]?> system, Func<string[]?> own)
    {
        // In WinPE the system dialog is never even attempted, so no COMException or warning is
        // produced there.
        if (UseOwn)
            return own();

        try
        {
            // Only COMException switches to the fallback; any other exception from the system
            // dialog reaches the caller unchanged.
            return system();
        }
        catch (COMException ex)
        {
            // Windows Explorer non e' in esecuzione (WinPE ne' fornisce una). Senza questo fallback non si sceglie
            // la destinazione e si resta bloccati: e' il motivo del fallback, non un caso limite.
            _systemDialogBroken = true;
            Log.Warn($"Finestra di scelta file di Windows non disponibile ({ex.Message}): uso quella di Torvizo");
            return own();
        }
    }
}
