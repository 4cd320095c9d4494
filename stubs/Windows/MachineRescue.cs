// Stand-in for the Windows host's state the rescue features use, kept in machine.json beside the disks:
// the Windows PE flag (the MiniNT key), the firmware type, the drivers loaded by drvload, a requested
// reboot, and per BitLocker volume the hashes its protectors are checked against.
namespace Torvizo.Core.Disks;

public sealed partial class Machine
{
    /// <summary>Il PC è avviato da Windows PE.</summary>
    public bool WinPE { get; set; }
    /// <summary>UEFI o BIOS.</summary>
    public string Firmware { get; set; } = "UEFI";
    /// <summary>I file .inf caricati in questa sessione.</summary>
    public List<string> DriversLoaded { get; set; } = [];
    /// <summary>È stato chiesto il riavvio del PC.</summary>
    public bool RebootRequested { get; set; }
}

public sealed partial class MachinePartition
{
    /// <summary>SHA-256 (esadecimale) della password BitLocker e della chiave di ripristino (solo le 48 cifre).</summary>
    public string? BitLockerPasswordHash { get; set; }
    public string? BitLockerRecoveryKeyHash { get; set; }
}
