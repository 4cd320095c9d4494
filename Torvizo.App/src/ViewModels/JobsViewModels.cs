using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.Core.Backup;
using Torvizo.Core.Backup.Sources;
using Torvizo.Core.Common;
using Torvizo.Core.Licensing;
using Torvizo.Core.Security;
using Torvizo.Core.Storage;

namespace Torvizo.App.ViewModels;

/// <summary>
/// One node in the file-picking tree. Check state is tri-state, so selecting a
/// folder selects everything inside it.
/// </summary>
public sealed partial class FileNode : ObservableObject
{
    private bool _updating;

    public FileNode(string name, string path, bool isDir, FileNode? parent)
    {
        Name = name;
        Path = path;
        IsDirectory = isDir;
        Parent = parent;
    }

    public string Name { get; }
    public string Path { get; }
    public bool IsDirectory { get; }
    public FileNode? Parent { get; }
    public long Size { get; set; }
    public DateTime? Modified { get; set; }
    public ObservableCollection<FileNode> Children { get; } = new();

    [ObservableProperty] private bool _isExpanded;

    public string Icon => IsDirectory ? "\uE8B7" : "\uE8A5";
    public string SizeText => IsDirectory ? "" : Fmt.Bytes(Size);

    private bool? _isChecked = true;

    public bool? IsChecked
    {
        get => _isChecked;
        // Tri-state: true, false and null. null means "only some of my children are
        // selected".
        set => SetChecked(value == true, updateChildren: true, updateParent: true);
    }

    private void SetChecked(bool? value, bool updateChildren, bool updateParent)
    {
        // The guard stops re-entry while children are being pushed, so a child's change cannot
        // bounce back into this node mid-update.
        if (_isChecked == value || _updating) return;
        _updating = true;
        _isChecked = value;

        // A null state is never pushed down, because a partly-selected folder must keep each
        // child's own state.
        if (updateChildren && value is not null)
            foreach (var c in Children) c.SetChecked(value, updateChildren: true, updateParent: false);

        _updating = false;
        OnPropertyChanged(nameof(IsChecked));
        if (updateParent) Parent?.Recompute();
    }

    private void Recompute()
    {
        // A node without children keeps its own state; otherwise all-true gives true, all-false
        // gives false, and any mix gives null.
        bool? state = Children.Count == 0 ? _isChecked
            : Children.All(c => c.IsChecked == true)  ? true
            : Children.All(c => c.IsChecked == false) ? false
            : null;
        SetChecked(state, updateChildren: false, updateParent: true);
    }

    /// <summary>Collect file paths in this subtree. A fully-checked folder is recorded as the folder itself.</summary>
    public void CollectSelection(List<string> into)
    {
        // A fully-checked node is added as one path and its subtree is skipped; an unchecked node
        // adds nothing.
        if (IsChecked == true) { into.Add(Path); return; }
        if (IsChecked is null)
            foreach (var c in Children) c.CollectSelection(into);
    }
}

// --------------------------------------------------------------------- scheduling

/// <summary>
/// When does a job run.
/// </summary>
public sealed record ScheduleOption(ScheduleKind Kind, string Text);

public sealed record ModeOption(BackupMode Mode, string Title, string Description, Module Module)
{
    /// <summary>
    /// The licence is checked on every read, so the lock mark follows the current licence state.
    /// </summary>
    public bool Licensed => AppServices.Current.IsEnabled(Module);
    public string Display => Licensed ? Title : $"{Title}  🔒";
}

public sealed record DiskChoice(string Display, DiskTarget Target)
{
    /// <summary>True when two targets refer to the same physical thing.</summary>
    public static bool Same(DiskTarget a, DiskTarget b) => a.WholeDisk == b.WholeDisk && (a.WholeDisk
        ? a.DiskSize > 0 && a.DiskSize == b.DiskSize && a.DiskSerial == b.DiskSerial && a.DiskName == b.DiskName
        : a.VolumeGuidPath.Length > 0 && string.Equals(a.VolumeGuidPath, b.VolumeGuidPath, StringComparison.OrdinalIgnoreCase));
}
