/*
 * Redeems a typed code through the API service and shows a success or failure banner, with its
 * text and colours bound from these properties. Both the Code and IsBusy setters re-evaluate the
 * command, so it is enabled only while a non-blank code is entered and no call is in flight.
 * RedeemAsync marks itself busy, hides the previous banner and awaits the service. It then either
 * fills in the success text and green brushes and raises Redeemed, or falls back to ShowError. The
 * finally block clears the busy state in every case.
 */
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;
using IsleCompanion.Models;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;

public sealed class RedeemViewModel : ViewModelBase
{
    private readonly EvolutionApiService _apiService;
    private bool _hasNotification;
    private bool _isBusy;
    private string _code = string.Empty;
    private string _statusMessage = string.Empty;
    private string _notificationTitle = string.Empty;
    private string _notificationMessage = string.Empty;
    /// <summary>
    /// These starting brushes are the same success palette that RedeemAsync applies.
    /// </summary>
    private IBrush _notificationBackground = Brush.Parse("#13241A");
    private IBrush _notificationBorderBrush = Brush.Parse("#36B56A");
    private IBrush _notificationForeground = Brush.Parse("#6EE7A0");

    public RedeemViewModel(EvolutionApiService apiService)
    {
        _apiService = apiService;
        RedeemCommand = new AsyncRelayCommand(RedeemAsync, CanRedeem);
    }

    public IAsyncRelayCommand RedeemCommand { get; }

    public event EventHandler? Redeemed;

    public string Code
    {
        get => _code;
        set
        {
            // SetProperty returns true only when the value actually changes, so the command is
            // re-evaluated only on real edits.
            if (SetProperty(ref _code, value))
            {
                RedeemCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string NotificationTitle
    {
        get => _notificationTitle;
        private set => SetProperty(ref _notificationTitle, value);
    }

    public string NotificationMessage
    {
        get => _notificationMessage;
        private set => SetProperty(ref _notificationMessage, value);
    }

    public IBrush NotificationBackground
    {
        get => _notificationBackground;
        private set => SetProperty(ref _notificationBackground, value);
    }

    public IBrush NotificationBorderBrush
    {
        get => _notificationBorderBrush;
        private set => SetProperty(ref _notificationBorderBrush, value);
    }

    public IBrush NotificationForeground
    {
        get => _notificationForeground;
        private set => SetProperty(ref _notificationForeground, value);
    }

    public bool HasNotification
    {
        get => _hasNotification;
        private set => SetProperty(ref _hasNotification, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RedeemCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Whitespace-only codes keep the command disabled, and IsBusy blocks a second redeem while one
    /// is still awaiting.
    /// </summary>
    private bool CanRedeem() => !IsBusy && !string.IsNullOrWhiteSpace(Code);

    private async Task RedeemAsync()
    {
        IsBusy = true;
        // The previous banner is hidden before the call so an old result is not shown next to the
        // checking message.
        HasNotification = false;
        StatusMessage = "Checking your code...";
        try
        {
            // The code is trimmed before sending. A failed result and a successful one with a null
            // Value are both treated as errors.
            SkinApiResult<SkinPurchaseResult> result = await _apiService.RedeemSkinCodeAsync(Code.Trim());
            if (!result.Succeeded || result.Value is null)
            {
                ShowError();
                return;
            }

            // Hyphens become spaces and each word is title-cased in the current culture, so an id
            // of "red-dragon" becomes "Red Dragon".
            string itemName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(result.Value.ItemId.Replace('-', ' '));
            // Clearing Code goes through its setter, so the command stays disabled until a new
            // code is typed.
            Code = string.Empty;
            NotificationTitle = "Code redeemed successfully";
            NotificationMessage = $"{itemName} is now available in your Collection.";
            NotificationBackground = Brush.Parse("#13241A");
            NotificationBorderBrush = Brush.Parse("#36B56A");
            NotificationForeground = Brush.Parse("#6EE7A0");
            HasNotification = true;
            StatusMessage = string.Empty;
            // Listeners are notified only after success, once every banner property has been set.
            Redeemed?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // Any exception from the service shows the same generic error and is not rethrown.
            ShowError();
        }
        finally
        {
            // Runs on every path so the command can be enabled again.
            IsBusy = false;
        }
    }

    private void ShowError()
    {
        NotificationTitle = "Code not redeemed";
        // A single message covers every failure, because the result's error detail is not read
        // here.
        NotificationMessage = "That code is invalid, expired, or has already been used.";
        NotificationBackground = Brush.Parse("#2A1518");
        NotificationBorderBrush = Brush.Parse("#E05260");
        NotificationForeground = Brush.Parse("#FF8A96");
        HasNotification = true;
        StatusMessage = string.Empty;
    }
}
