using Torvizo.Core.Backup;

namespace Torvizo.App.ViewModels;

/// <summary>User-facing row for choosing a USB backup mode.</summary>
public sealed record UsbModeRow(BackupMode Mode, string Title, string Description)
{
    /// <summary>
    /// Default item templates call ToString, so lists show only the title.
    /// </summary>
    public override string ToString() => Title;
}
