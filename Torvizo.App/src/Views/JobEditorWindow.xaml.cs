/*
 * Shows a modal editor for a backup job and returns the saved job, or null if no save succeeded.
 * Password box values reach the view model only through button clicks. Save validates with
 * TryBuild and persists through the job store, and only then records the result and closes. The
 * view model is detached when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Torvizo.App.Services;
using Torvizo.App.ViewModels;
using Torvizo.Core.Backup;

namespace Torvizo.App.Views;

public partial class JobEditorWindow : Window
{
    private readonly JobEditorViewModel _vm;
    /// <summary>
    /// Stays null unless Save succeeds, so closing the window any other way makes Edit return null.
    /// </summary>
    private BackupJob? _saved;

    private JobEditorWindow(JobEditorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Closed += (_, _) => vm.Detach();
    }

    /// <summary>null se annullato.</summary>
    public static BackupJob? Edit(BackupJob job, bool create)
    {
        var vm = new JobEditorViewModel(job, create);
        var win = new JobEditorWindow(vm) { Owner = Application.Current.MainWindow };
        // ShowDialog blocks until the window closes, so _saved is final when it is read.
        win.ShowDialog();
        return win._saved;
    }

    private async void TestRemote_Click(object sender, RoutedEventArgs e)
    {
        _vm.RemotePasswordInput = RemotePassword.Password;
        await _vm.TestRemoteCommand.ExecuteAsync(null);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _vm.NewPassword = NewPasswordBox.Password;
        _vm.NewPasswordConfirm = NewPasswordConfirmBox.Password;
        _vm.RemotePasswordInput = RemotePassword.Password;
        var error = _vm.TryBuild(out var built);
        if (error is not null) { Dialogs.Error("Controlla le impostazioni", error); return; }
        try { AppServices.Current.Jobs.Save(built!); }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or UnauthorizedAccessException)
        {
            Dialogs.Error("Salvataggio non riuscito", ex.Message);
            return;
        }
        _saved = built;
        Close();
    }
}
