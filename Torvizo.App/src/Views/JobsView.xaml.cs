/*
 * Loads the jobs list and turns a double-click into the view model's edit command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Torvizo.App.ViewModels;

namespace Torvizo.App.Views;

public partial class JobsView : UserControl
{
    public JobsView() => InitializeComponent();

    /// <summary>
    /// CanExecute is checked first, so double-clicking with nothing editable does nothing.
    /// </summary>
    private void JobsView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is JobsViewModel vm && vm.EditCommand.CanExecute(null))
            vm.EditCommand.Execute(null);
    }
}
