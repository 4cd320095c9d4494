/*
 * Only loads the dashboard's XAML; no logic beyond InitializeComponent.
 */
using System.Windows.Controls;

namespace Torvizo.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}
