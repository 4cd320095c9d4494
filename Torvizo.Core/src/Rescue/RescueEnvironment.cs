using Torvizo.Core.Common;

namespace Torvizo.Core.Rescue;

public static class RescueEnvironment
{
    /// <summary>TORVIZO_FORCE_RESCUE=1 viene da --rescue.</summary>
    public static bool IsWinPE => Environment.GetEnvironmentVariable("TORVIZO_FORCE_RESCUE") == "1" || RescueHost.IsWinPE;

    /// <summary>"UEFI" o "BIOS".</summary>
    public static string FirmwareType => RescueHost.Firmware;

    /// <summary>
    /// The first connected media with a manifest, or null when none is connected.
    /// </summary>
    public static string? MediaTorvizoDir => RescueMediaService.FindConnectedMedia().FirstOrDefault()?.TorvizoDir;

    public static RescueManifest? ReadManifest(string dir)
    {
        var path = Path.Combine(dir, "manifest.json");
        // A missing manifest gives null without reading.
        return File.Exists(path) ? JsonFile.Read<RescueManifest?>(path, () => null) : null;
    }
}
