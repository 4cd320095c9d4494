/*
 * Pairs a module with an enabled flag and derives its display name, an icon glyph and a resource
 * brush from that flag.
 */
using System.Windows;
using System.Windows.Media;
using Torvizo.Core.Licensing;

namespace Torvizo.App.ViewModels
{
    public sealed record ModuleRow(Module Module, bool Enabled)
    {
        public string Name => ModuleInfo.Name(Module);
        public string Icon => Enabled ? "\uE930" : "\uE72E";                      // ✓ / 🔒
        public Brush Brush => Enabled ? (Brush)Application.Current.Resources["Success"] : (Brush)Application.Current.Resources["TextSecondary"];
    }
}
