using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class MainWindow : Window
{
    private async Task OpenDailySpinAsync()
    {
        if (!IsVisible || DataContext is not MainViewModel vm)
            return;

        // A second request while the overlay is open only refocuses it, so one spin overlay and
        // one pending close task exist at a time.
        if (_dailySpinOverlay != null)
        {
            _dailySpinOverlay.Focus();
            return;
        }

        _dailySpinOpened = true;
        var closed = new TaskCompletionSource();
        var overlay = new DailySpinOverlay(vm.CreateDailySpin());
        _dailySpinClosed = closed;
        _dailySpinOverlay = overlay;
        overlay.CloseRequested += (_, _) => CloseDailySpin();
        // The shell is disabled while the overlay is shown so the map and menus cannot be used
        // behind it.
        ShellContent.IsEnabled = false;
        DailySpinHost.Content = overlay;
        DailySpinHost.IsVisible = true;
        overlay.Focus();

        try
        {
            await closed.Task;
            // The wallet is refreshed only after the overlay signals its close, so the balance
            // reflects any reward from the spin.
            await vm.RefreshWalletAfterDailySpinAsync();
        }
        catch (Exception)
        {
        }
    }
}
