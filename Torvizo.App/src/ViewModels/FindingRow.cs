using System.Windows;
using System.Windows.Media;
using Torvizo.Core.Disks;

namespace Torvizo.App.ViewModels;

/// <summary>
/// Flat display row for repair findings. The UI layer
/// adds glyph and brush presentation around the core <see cref="RepairFinding"/> severity.
/// </summary>
public sealed record FindingRow(RepairFinding Finding)
{
    public string Text => Finding.Message;
    /// <summary>
    /// Any severity other than Success or Warning falls through to the danger glyph, and the same
    /// fallback in Brush keeps icon and colour matched.
    /// </summary>
    public string Icon => Finding.Severity switch
    {
        FindingSeverity.Success => "\uE930",
        FindingSeverity.Warning => "\uE7BA",
        _ => "\uEA39",
    };
    public Brush Brush
    {
        get
        {
            var key = Finding.Severity switch
            {
                FindingSeverity.Success => "Success",
                FindingSeverity.Warning => "Warning",
                _ => "Danger",
            };
            // Looked up from the application resources on every read, so a replaced theme entry
            // shows on the next binding refresh.
            return (Brush)Application.Current.Resources[key];
        }
    }
}
