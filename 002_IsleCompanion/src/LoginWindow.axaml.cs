using Avalonia.Controls;
using System;
using IsleCompanion.ViewModels;

namespace IsleCompanion;

/// <summary>
/// Login window with Steam sign-in button
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Tracks the view model currently subscribed to, so its handlers can be detached when the data
    /// context is replaced.
    /// </summary>
    private LoginViewModel? _viewModel;

    /// <summary>
    /// Event raised when user wants to start Steam login
    /// </summary>
    public event EventHandler? SteamLoginRequested;

    /// <summary>
    /// Event raised when staff credentials succeed
    /// </summary>
    public event EventHandler? StaffLoginSucceeded;

    public LoginWindow()
    {
        InitializeComponent();

        // Subscribe to view model events whenever the data context changes
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Detaching before reattaching keeps a replaced view model from still raising events through
    /// this window, and keeps the same one from being subscribed twice.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from old view model
        if (_viewModel != null)
        {
            _viewModel.SteamLoginRequested -= OnSteamLoginRequested;
            _viewModel.StaffLoginSucceeded -= OnStaffLoginSucceeded;
        }

        // Subscribe to new view model
        _viewModel = DataContext as LoginViewModel;
        // A data context that is not a LoginViewModel leaves no subscription.
        if (_viewModel != null)
        {
            _viewModel.SteamLoginRequested += OnSteamLoginRequested;
            _viewModel.StaffLoginSucceeded += OnStaffLoginSucceeded;
        }
    }

    /// <summary>
    /// Re-raised with this window as the sender, so listeners need not know about the view model.
    /// </summary>
    private void OnSteamLoginRequested(object? sender, EventArgs e)
    {
        // Forward the event to whoever is listening to this window
        SteamLoginRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnStaffLoginSucceeded(object? sender, EventArgs e)
    {
        StaffLoginSucceeded?.Invoke(this, EventArgs.Empty);
    }
}
