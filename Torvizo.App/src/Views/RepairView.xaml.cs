/*
 * Loads the XAML layout and scrolls the output text box to its end after each text change.
 */
using System.Windows.Controls;
using Torvizo.App.ViewModels;

namespace Torvizo.App.Views;

public partial class RepairView : UserControl
{
    public RepairView() => InitializeComponent();

    private void Output_TextChanged(object sender, TextChangedEventArgs e)
        => ((TextBox)sender).ScrollToEnd();
}
