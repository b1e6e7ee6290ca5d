using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace IsleCompanion.Views
{
    public partial class MainWindow : Window
    {
        private DailySpinOverlay? _dailySpinOverlay;
        private bool _dailySpinOpened;
        private bool _launchSpinChecked;
        private bool _patchNotesChecked;
        private TaskCompletionSource? _dailySpinClosed;

        public MainWindow()
        {
            InitializeComponent();
        }

        public async Task ShowPatchNotesOnLaunchAsync()
        {
            if (_patchNotesChecked || !IsVisible)
                return;

            // Set before any await so overlapping launch calls cannot show the notes twice.
            // MarkSeen runs whether or not the dialog appeared, but is skipped if anything throws.
            _patchNotesChecked = true;
            try
            {
                var notes = new PatchNotesService();
                if (notes.ShouldShow())
                {
                    var window = new PatchNotesWindow(notes.CurrentVersion, PatchNotesService.ReadNotes());
                    await window.ShowDialog(this);
                }

                notes.MarkSeen();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[PatchNotes] Launch check failed: {ex}");
            }
        }

        public async Task ShowDailySpinOnLaunchAsync()
        {
            if (_launchSpinChecked || _dailySpinOpened || !IsVisible)
                return;

            if (DataContext is not MainViewModel vm)
                return;

            // Set only after a view model exists, so a call made before DataContext is assigned
            // can still check later.
            _launchSpinChecked = true;

            // Re-check after the await, since a manual spin may have opened or the window may have
            // been hidden meanwhile.
            if (!await vm.IsDailySpinReadyAsync() || _dailySpinOpened || !IsVisible)
                return;

            await ShowDailySpinAsync();
        }

        private async void DailySpin_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await ShowDailySpinAsync();
        }

        public async Task ShowDailySpinAsync()
        {
            if (_dailySpinOpened || DataContext is not MainViewModel vm)
                return;

            _dailySpinOpened = true;
            _dailySpinClosed = new TaskCompletionSource();

            try
            {
                _dailySpinOverlay = new DailySpinOverlay(vm);
                _dailySpinOverlay.Closed += (_, _) => CloseDailySpin();
                // Disabled so input cannot reach the shell beneath the overlay.
                ShellContent.IsEnabled = false;
                DailySpinHost.Content = _dailySpinOverlay;
                DailySpinHost.IsVisible = true;

                // Loaded priority runs after layout, so the overlay prepares once it has been
                // measured in the host.
                await Dispatcher.UIThread.InvokeAsync(
                    async () => await _dailySpinOverlay.PreparePresentationAsync(),
                    DispatcherPriority.Loaded);

                // Completed only by CloseDailySpin, so the weekly prompt waits until the overlay
                // is gone.
                await _dailySpinClosed.Task;

                await vm.TryPresentReturningWeeklyPromptAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DailySpin] Failed to show: {ex}");
                CloseDailySpin();
            }
        }

        private void CloseDailySpin()
        {
            if (_dailySpinOverlay is not null)
            {
                _dailySpinOverlay.Dispose();
                _dailySpinOverlay = null;
            }

            DailySpinHost.Content = null;
            DailySpinHost.IsVisible = false;
            ShellContent.IsEnabled = true;

            // Clear the field before completing so code resumed by the await never sees a stale
            // source; TrySetResult tolerates CloseDailySpin running more than once.
            var closed = _dailySpinClosed;
            _dailySpinClosed = null;
            closed?.TrySetResult();
        }

        // Shows the update prompt parented to this window so the update
        // dialog stacks with the main app window instead of showing up orphaned.
        public async Task<bool> ConfirmUpdateAsync(string version)
        {
            var dialog = new UpdatePromptWindow(version);
            return await dialog.ShowDialog<bool>(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Close the overlay before disposing the view model it was built from.
            CloseDailySpin();
            OverlayWindowManager.CloseAll();

            if (DataContext is IDisposable disposable)
                disposable.Dispose();

            base.OnClosed(e);
        }
    }
}
