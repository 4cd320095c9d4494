// Stand-in for the Windows host's state the rescue features use, kept in machine.json: the Windows PE flag,
// firmware type, drivers loaded, a requested reboot, and the BitLocker protectors' hashes.
namespace Torvizo.Core.Disks;

public sealed partial class Machine
{
    public bool WinPE { get; set; }
    public string Firmware { get; set; } = "UEFI";
    public List<string> DriversLoaded { get; set; } = [];
    public bool RebootRequested { get; set; }
}

public sealed partial class MachinePartition
{
    /// <summary>SHA-256 (hex) della password e delle 48 cifre della chiave di ripristino.</summary>
    public string? BitLockerPasswordHash { get; set; }
    public string? BitLockerRecoveryKeyHash { get; set; }
}
