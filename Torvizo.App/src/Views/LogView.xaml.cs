/*
 * A double-click on the runs list runs OpenRunLogCommand when the DataContext is a LogViewModel.
 * Otherwise the double-click does nothing.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Torvizo.App.ViewModels;

namespace Torvizo.App.Views;

public partial class LogView : UserControl
{
    public LogView() => InitializeComponent();

    private void Runs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is LogViewModel vm) vm.OpenRunLogCommand.Execute(null);
    }
}
