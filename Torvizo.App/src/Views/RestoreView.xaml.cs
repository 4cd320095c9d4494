/*
 * Only loads the restore view's XAML; no logic beyond InitializeComponent.
 */
using System.Windows.Controls;

namespace Torvizo.App.Views;

public partial class RestoreView : UserControl
{
    public RestoreView() => InitializeComponent();
}
