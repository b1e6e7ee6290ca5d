/*
 * Drives the daily wheel screen. It loads the wheel status when created and again every 15
 * seconds, turns each status into display strings and a wheel angle, and submits spins. A single
 * _busy flag makes refreshes and spins take turns, so only one server call runs at a time.
 * NotifyState must follow every change to _busy or _status so that bound buttons re-evaluate. A
 * spin animates the wheel for nine seconds toward the server's receipt before the returned status
 * is applied, and Dispose stops polling and cancels any pending call or animation.
 */
namespace IsleCompanion.ViewModels;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Evolution.Shared.Rewards;

using IsleCompanion.Models;
using IsleCompanion.Services;

/// <summary>
/// Desktop client for the server-authoritative daily wheel. The UI animates the
/// server-published prize order, but only the coins returned by the server are credited.
/// </summary>
public sealed partial class DailySpinViewModel : ViewModelBase, IDisposable
{
    private readonly EvolutionApiService _api;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private DailyWheelStatus? _status;
    /// <summary>
    /// Kept across failed spin attempts for the same day so that a retry resends the same
    /// RequestId; Apply clears it once the day changes or a receipt arrives.
    /// </summary>
    private DailySpinRequest? _pending;
    private bool _busy;
    private bool _disposed;

    [ObservableProperty] private string message = "Checking your daily spin…";
    [ObservableProperty] private string balanceText = "Evo Coins";
    [ObservableProperty] private string resetText = "One free spin every 24 hours";
    [ObservableProperty] private string prizeText = "A little luck. Every day.";
    [ObservableProperty] private double wheelAngle;
    [ObservableProperty] private DailyWheelPrize[] prizes = [];

    /// <summary>
    /// Also depends on _status, so a failed refresh or spin disables spinning until a good status
    /// is fetched.
    /// </summary>
    public bool CanSpin => !_disposed && !_busy && _status?.CanSpin == true;
    public bool CanRefresh => !_disposed && !_busy;
    public string SpinLabel => _busy
        ? "Please wait…"
        : _status?.CanSpin == false && _status?.Receipt != null ? "Next spin later" : "Spin for free";

    public DailySpinViewModel(EvolutionApiService api)
    {
        _api = api;
        _refreshTimer.Tick += this.RefreshTick;
        _refreshTimer.Start();
        // Starts the first load without waiting for it, because the timer's first tick comes only
        // after 15 seconds.
        _ = this.RefreshAsync();
    }

    /// <summary>
    /// CanSpin, CanRefresh and SpinLabel are computed, so their bindings and the commands'
    /// CanExecute must be told explicitly whenever _busy or _status change.
    /// </summary>
    private void NotifyState()
    {
        this.OnPropertyChanged(nameof(this.CanSpin));
        this.OnPropertyChanged(nameof(this.CanRefresh));
        this.OnPropertyChanged(nameof(this.SpinLabel));
        this.SpinCommand.NotifyCanExecuteChanged();
        this.RefreshCommand.NotifyCanExecuteChanged();
    }

    private void RefreshTick(object? sender, EventArgs e)
    {
        if (!this._busy && !this._disposed) _ = this.RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        // Checked again here because the timer and the constructor call this method directly,
        // bypassing CanExecute.
        if (this._busy || this._disposed) return;
        this._busy = true;
        this.NotifyState();
        try
        {
            var result = await this._api.GetDailyWheelAsync(this._lifetime.Token);
            // The view model may have been disposed during the await, and its state is then left
            // untouched.
            if (this._disposed) return;

            if (result.Succeeded && result.Value is not null)
            {
                this.Apply(result.Value);
            }
            else
            {
                // Clearing the status disables spinning until a later refresh succeeds.
                this._status = null;
                this.Message = result.Error;
            }
        }
        finally
        {
            this._busy = false;
            if (!this._disposed) this.NotifyState();
        }
    }

    private void Apply(DailyWheelStatus status)
    {
        this._status = status;
        this.Prizes = status.Prizes;
        this.Message = status.Message;
        this.BalanceText = $"{status.Balance:N0} Evo Coins";
        var remaining = status.ResetsUtc - DateTimeOffset.UtcNow;
        // For example, 5h 42m remaining shows "Next spin in 5h 42m", and because TotalHours is
        // truncated, days fold into hours, so 26h 5m stays 26h 5m; a missing receipt or an already
        // passed reset shows the join message instead.
        this.ResetText = status.CanSpin ? "Your free spin is ready" :
            status.Receipt == null || remaining <= TimeSpan.Zero ? "Join the game to unlock your free spin" :
            $"Next spin in {Math.Max(0, (int)remaining.TotalHours)}h {Math.Max(0, remaining.Minutes)}m";
        this.PrizeText = status.Receipt is null ? "A little luck. Every day." : $"+{status.Receipt.Coins:N0} Evo Coins";
        // The pending request is kept only while it belongs to the current day and no receipt
        // exists yet.
        if (this._pending?.Day != status.Day || status.Receipt != null) this._pending = null;
        if (status.Receipt != null)
        {
            // Snaps the wheel to the receipt's prize; a null angle leaves the wheel where it is.
            if (DailyWheelLayout.LandingAngle(this.Prizes, status.Receipt) is { } angle) this.WheelAngle = angle;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSpin))]
    private async Task SpinAsync()
    {
        // Guarded here as well, since the command can run without CanExecute being checked.
        if (!this.CanSpin || this._status == null) return;
        this._busy = true;
        this.NotifyState();
        // After a failed attempt the earlier request is reused, so a retry for the same day never
        // gets a fresh RequestId.
        this._pending ??= new DailySpinRequest { RequestId = Guid.NewGuid(), Day = this._status.Day };
        this.Message = "Saving your spin…";
        try
        {
            var result = await this._api.SpinDailyWheelAsync(this._pending, this._lifetime.Token);
            if (this._disposed) return;
            if (!result.Succeeded || result.Value?.Receipt == null)
            {
                // Without a receipt the outcome is unknown, so the status is dropped and spinning
                // stays disabled until a refresh.
                this._status = null;
                this.Message = "Your spin could not be confirmed. Refresh to recover any saved reward. " + result.Error;
                return;
            }

            var status = result.Value;
            this.Prizes = status.Prizes;
            if (DailyWheelLayout.LandingAngle(this.Prizes, status.Receipt) is { } landing)
            {
                this.Message = "Spinning… Your reward is safely saved.";
                var start = this.WheelAngle;
                // Travel is 2880 degrees (eight turns) plus the forward offset to the landing
                // angle. Example: start 100 and landing 30 give (30 - 100 + 360) % 360 = 290, so
                // travel is 3170 and the wheel ends at 3270, which is 30 modulo 360.
                var travel = 720 * 4 + ((landing - (start % 360) + 360) % 360);
                var stopwatch = Stopwatch.StartNew();
                while (stopwatch.Elapsed.TotalSeconds < 9)
                {
                    this._lifetime.Token.ThrowIfCancellationRequested();
                    var progress = Math.Min(1, stopwatch.Elapsed.TotalSeconds / 9);
                    // Ease-out cubic: at half time a progress of 0.5 gives an eased value of
                    // 0.875, so the wheel slows toward the end.
                    var eased = 1 - Math.Pow(1 - progress, 3);
                    this.WheelAngle = start + (travel * eased);
                    // A 16 ms delay gives roughly 60 frames per second, and the token ends the
                    // loop on dispose.
                    await Task.Delay(16, this._lifetime.Token);
                }
            }
            // Apply snaps WheelAngle to the exact landing angle in case the last frame fell short,
            // and it also updates the balance and texts.
            if (!this._disposed) this.Apply(status);
        }
        catch (OperationCanceledException)
        {
            // View-model shutdown; the saved receipt, if any, is recovered on the next open.
        }
        finally
        {
            this._busy = false;
            if (!this._disposed) this.NotifyState();
        }
    }

    public void Dispose()
    {
        if (this._disposed) return;
        this._disposed = true;
        this._refreshTimer.Stop();
        this._refreshTimer.Tick -= this.RefreshTick;
        // Cancelling ends any awaited API call or the animation loop, and their finally blocks
        // then skip NotifyState.
        this._lifetime.Cancel();
    }
}
