/*
 * The control only loads its XAML layout; no code-behind logic exists here.
 */
using System.Windows.Controls;
using Torvizo.App.ViewModels;

namespace Torvizo.App.Views;

public partial class LicenseView : UserControl
{
    public LicenseView() => InitializeComponent();
}
