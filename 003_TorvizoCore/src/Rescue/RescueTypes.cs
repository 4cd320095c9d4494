namespace Torvizo.Core.Rescue;

public enum WinPeSourceKind { Local, Microsoft }

/// <summary>Come creare il supporto; licenza e fine della prova vanno sul supporto così come sono.</summary>
public sealed class RescueOptions
{
    public WinPeSourceKind Source { get; set; }
    public bool IncludeDrivers { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? TrialEndsUtc { get; set; }
}

/// <summary>Torvizo/manifest.json di un supporto di emergenza.</summary>
public sealed record RescueManifest(DateTime CreatedUtc, string CreatedOn, string Source, string AppVersion,
    bool IncludesDrivers, string? LicenseKey, DateTime? TrialEndsUtc);

/// <summary>Un supporto collegato; NeedsRebuild: creato con una versione principale diversa, va ricreato.</summary>
public sealed record RescueMediaInfo(string Drive, string Version, bool NeedsRebuild, string TorvizoDir, DateTime CreatedUtc);

/// <summary>La cartella con i file del supporto pronti: Windows PE alla radice, Torvizo/app, Torvizo/drivers.</summary>
public sealed record RescueBuild(string Dir, WinPeSourceKind Source, bool IncludesDrivers);

public sealed record DriverLoadResult(bool Ok, string Inf, string Message);

/// <summary>Drive vuoto se il volume non ha lettera.</summary>
public sealed record BitLockerVolume(string DeviceId, string Drive, string Label, long Size, bool IsLocked);

public sealed record WindowsInstallation(string Drive, string Display);

/// <summary>Un account locale di un'installazione di Windows.</summary>
public sealed record LocalAccount(string Name, bool Enabled, bool HasPassword);
