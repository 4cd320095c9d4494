namespace Torvizo.Core.Rescue;

public enum WinPeSourceKind { Local, Microsoft }

public sealed class RescueOptions
{
    public WinPeSourceKind Source { get; set; }
    public bool IncludeDrivers { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? TrialEndsUtc { get; set; }
}

/// <summary>
/// Source is stored as text here, while RescueOptions and RescueBuild carry it as WinPeSourceKind.
/// </summary>
public sealed record RescueManifest(DateTime CreatedUtc, string CreatedOn, string Source, string AppVersion,
    bool IncludesDrivers, string? LicenseKey, DateTime? TrialEndsUtc);

/// <summary>NeedsRebuild: creato con una versione principale diversa.</summary>
public sealed record RescueMediaInfo(string Drive, string Version, bool NeedsRebuild, string TorvizoDir, DateTime CreatedUtc);

public sealed record RescueBuild(string Dir, WinPeSourceKind Source, bool IncludesDrivers);

public sealed record DriverLoadResult(bool Ok, string Inf, string Message);

/// <summary>Drive vuoto se il volume non ha lettera.</summary>
public sealed record BitLockerVolume(string DeviceId, string Drive, string Label, long Size, bool IsLocked);

public sealed record WindowsInstallation(string Drive, string Display);

public sealed record LocalAccount(string Name, bool Enabled, bool HasPassword);
