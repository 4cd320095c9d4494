using Torvizo.Core.Common;

namespace Torvizo.Core.Rescue;

/// <summary>L'ambiente in cui gira l'app: Windows PE (o --rescue) e il supporto di emergenza collegato.</summary>
public static class RescueEnvironment
{
    /// <summary>Vero in Windows PE e con TORVIZO_FORCE_RESCUE=1 (che imposta --rescue).</summary>
    public static bool IsWinPE => Environment.GetEnvironmentVariable("TORVIZO_FORCE_RESCUE") == "1" || RescueHost.IsWinPE;

    /// <summary>"UEFI" o "BIOS".</summary>
    public static string FirmwareType => RescueHost.Firmware;

    /// <summary>La cartella Torvizo del primo supporto di emergenza collegato, o null.</summary>
    public static string? MediaTorvizoDir => RescueMediaService.FindConnectedMedia().FirstOrDefault()?.TorvizoDir;

    /// <summary>Il manifesto nella cartella Torvizo di un supporto, o null se manca o non si legge.</summary>
    public static RescueManifest? ReadManifest(string dir)
    {
        var path = Path.Combine(dir, "manifest.json");
        return File.Exists(path) ? JsonFile.Read<RescueManifest?>(path, () => null) : null;
    }
}
