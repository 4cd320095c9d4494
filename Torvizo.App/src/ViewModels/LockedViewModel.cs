/*
 * Stands in for a page whose module the active license does not include. It shows the page's own
 * title and a message naming the module, and its command invokes the callback supplied by its
 * creator.
 */
using CommunityToolkit.Mvvm.Input;
using Torvizo.Core.Licensing;

namespace Torvizo.App.ViewModels;

/// <summary>Scheda al posto di una funzione non compresa nella licenza, con invito ad aggiornare.</summary>
public sealed partial class LockedViewModel : PageViewModel
{
    private readonly Module moduleValue;
    private readonly string pageTitle;
    /// <summary>
    /// Supplied by the creator; OpenLicense invokes it without any check.
    /// </summary>
    private readonly Action openLicense;

    public LockedViewModel(Module module, string pageTitle, Action openLicense)
    {
        moduleValue = module;
        this.pageTitle = pageTitle;
        this.openLicense = openLicense;
    }

    public override string Title => pageTitle;
    public string ModuleName => ModuleInfo.Name(moduleValue);
    public string Text =>
        "La funzione \"" + ModuleInfo.Name(moduleValue) + "\" non è inclusa nella licenza attiva. " +
        "Puoi attivarla acquistando l'edizione che la comprende.";

    [RelayCommand]
    private void OpenLicense()
    {
        openLicense();
    }
}
