using System.Windows;
using Torvizo.App.ViewModels;

namespace Torvizo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
        // Su schermi stretti la finestra riparte massimizzata per mostrare tutto senza dover ridimensionare.
        var work = SystemParameters.WorkArea;
        // Maximizes when the work area lacks a 40 px margin, e.g. a 1366 px wide area and Width
        // 1340.
        if (work.Width < Width + 40 || work.Height < Height + 40) WindowState = WindowState.Maximized;
    }
}
