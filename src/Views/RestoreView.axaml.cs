/*
 * Code-behind for a restore screen that reloads the backup list whenever an AppViewModel becomes
 * its data context, and passes button clicks to that view model.
 */
using global::Avalonia.Controls;
using global::Avalonia.Interactivity;
using global::Avalonia.Markup.Xaml;
using Dalvidex.ViewModels;

namespace Dalvidex.Views;

public partial class RestoreView : UserControl
{
    public RestoreView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Runs on every data context change, but refreshes only when the new context is an
            // AppViewModel.
            if (DataContext is AppViewModel vm) vm.RefreshBackups();
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void RestoreBackup_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AppViewModel vm) return;
        // The clicked button inherits its row's BackupItem as its own DataContext, which is
        // separate from the view's AppViewModel.
        if (sender is Control btn && btn.DataContext is BackupItem bk)
            vm.RestoreBackup(bk);
    }

    private async void RestoreServices_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AppViewModel vm) return;
        // Nothing awaits an async void handler, so failures are caught here, logged and shown as
        // an error toast.
        try
        {
            await vm.RestoreServicesAsync();
        }
        catch (System.Exception ex)
        {
            Dalvidex.Core.Log.Write("RestoreView: " + ex.Message);
            vm.ShowToast(Dalvidex.Core.Loc.T("actionFail"), "error");
        }
    }
}
