/*
 * Code-behind limited to loading this control's XAML layout, nothing else.
 */
using System.Windows.Controls;
using Torvizo.App.ViewModels.Rescue;

namespace Torvizo.App.Views.Rescue;

public partial class RescueMediaView : UserControl
{
    public RescueMediaView() => InitializeComponent();
}
