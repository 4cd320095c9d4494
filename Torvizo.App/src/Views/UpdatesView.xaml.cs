/*
 * Code-behind that does nothing except build the XAML-defined layout.
 */
using System.Windows.Controls;
using Torvizo.App.ViewModels;

namespace Torvizo.App.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView() => InitializeComponent();
}
