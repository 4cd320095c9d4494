/*
 * Only loads the activity bar's XAML; no logic beyond InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Torvizo.App.Views;

public partial class ActivityBar : UserControl
{
    public ActivityBar() => InitializeComponent();
}
