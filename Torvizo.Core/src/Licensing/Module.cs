namespace Torvizo.Core.Licensing;

public enum Module { Backup, Sync, Image, Clone, Phone, Disks, Recovery, Repair, Rescue }

public static class ModuleInfo
{
    public static IReadOnlyList<Module> All { get; } = Enum.GetValues<Module>();

    public static string Name(Module m) => m switch
    {
        Module.Backup => "Backup e ripristino dei file",
        Module.Sync => "Sincronizzazione",
        Module.Image => "Immagine disco",
        Module.Clone => "Clonazione disco",
        Module.Phone => "Backup dei telefoni",
        Module.Disks => "Dischi e partizioni",
        Module.Recovery => "Recupero dati",
        Module.Repair => "Riparazione dispositivi",
        _ => "Supporto di emergenza",
    };
}
