using Torvizo.Core.Backup;

namespace Torvizo.App.ViewModels;

/// <summary>One thing a backup can be restored from, ready for the dialog's list.</summary>
/// <param name="Display">Name, date and size — the line the user picks from.</param>
/// <param name="Resolve">Turns the entry into a resolved <see cref="BackupLocation"/>.</param>
/// <param name="Job">Which backup the entry belongs to.</param>
public sealed record RestoreSource(
    string Display,
    Func<BackupLocation?> Resolve,
    BackupJob? Job)
{
    /// <summary>A snapshot held at a remote destination rather than on this machine.</summary>
    public bool IsRemote => Job?.Destination.IsRemote is true;
}

/// <summary>
/// What the restore dialog does with a file the target already has under the same path.
/// </summary>
/// <param name="Policy">The value the restore passes along.</param>
/// <param name="Text">The name shown in the dialog.</param>
public sealed record ConflictOption(ConflictPolicy Policy, string Text);
