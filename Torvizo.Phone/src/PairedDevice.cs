namespace Torvizo.Phone;

/// <summary>Un telefono associato: il token è conservato solo come hash.</summary>
public sealed class PairedDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string TokenHash { get; set; } = "";
    /// <summary>
    /// This is the name of the device's folder under PhoneServer.PhonesDir on the backup
    /// destination.
    /// </summary>
    public string FolderName { get; set; } = "";
    public DateTime PairedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? LastBackupUtc { get; set; }
    public string? LastBackupSummary { get; set; }
}

public sealed class PhoneSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// This is never null by default, so a fresh settings object has an empty destination.
    /// </summary>
    public Core.Backup.DestinationSpec Destination { get; set; } = new();
}
