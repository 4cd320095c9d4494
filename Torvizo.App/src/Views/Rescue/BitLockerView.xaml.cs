/*
 * The control only builds its XAML layout; no code-behind logic exists.
 */
using System.Windows.Controls;
using Torvizo.App.ViewModels.Rescue;

namespace Torvizo.App.Views.Rescue;

public partial class BitLockerView : UserControl
{
    public BitLockerView() => InitializeComponent();
}
