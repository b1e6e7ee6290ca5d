/*
 * Loads the issuable skin catalog and the registered player list, both sorted by name ignoring
 * case. An admin can pick one skin to grant to a player, take back from a player, or turn into
 * redemption codes. Removal takes two clicks: the first arms a confirmation tied to the exact skin
 * and player pair, and the second sends the request. Changing either selection, or finishing a
 * grant or removal, disarms it. IsBusy, the selections and CodeQuantity feed the commands'
 * CanExecute checks, and each setter re-queries the commands it affects.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;
using IsleCompanion.Models;
using IsleCompanion.Services;
using System.Collections.ObjectModel;

namespace IsleCompanion.ViewModels;

/// Admin-only catalog grants. Sends skins to registered players, removes them, or generates redemption codes.
public sealed class AdminSkinGrantViewModel : ViewModelBase
{
    private readonly EvolutionApiService _api;
    private readonly List<SkinCatalogEntry> _allSkins = [];
    private readonly List<AdminEvoCoinAccount> _allRecipients = [];
    private SkinCatalogEntry? _selectedSkin;
    private AdminEvoCoinAccount? _selectedRecipient;
    private string _skinSearchText = string.Empty;
    private string _recipientSearchText = string.Empty;
    private string _generatedCode = string.Empty;
    private string _statusMessage = "Loading skins and registered players...";
    private bool _isBusy;
    /// <summary>
    /// Holds "ItemId|SteamId" of the pair armed for removal, or null when nothing is armed;
    /// RemoveButtonText reads it.
    /// </summary>
    private string? _pendingRemovalKey;
    /// <summary>
    /// Used only for Streamer-rarity skins; every other skin gets exactly one code.
    /// </summary>
    private int _codeQuantity = 1;

    public ObservableCollection<SkinCatalogEntry> Skins { get; } = [];
    public ObservableCollection<AdminEvoCoinAccount> Recipients { get; } = [];

    public AdminSkinGrantViewModel(EvolutionApiService api)
    {
        _api = api;
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // Granting and removing share one check: not busy, and both a skin and a recipient chosen.
        GrantCommand = new AsyncRelayCommand(GrantAsync, CanGrant);
        RemoveGrantCommand = new AsyncRelayCommand(RemoveGrantAsync, CanGrant);
        GenerateCodeCommand = new AsyncRelayCommand(GenerateCodeAsync, CanGenerateCode);
        _ = LoadAsync();
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand GrantCommand { get; }
    public IAsyncRelayCommand RemoveGrantCommand { get; }
    public IAsyncRelayCommand GenerateCodeCommand { get; }

    public string SkinSearchText { get => _skinSearchText; set => SetProperty(ref _skinSearchText, value); }
    public string RecipientSearchText { get => _recipientSearchText; set => SetProperty(ref _recipientSearchText, value); }

    public SkinCatalogEntry? SelectedSkin
    {
        get => _selectedSkin;
        set
        {
            if (SetProperty(ref _selectedSkin, value))
            {
                // A new skin clears the previous codes and resets the quantity, so codes for one
                // skin are not left showing beside another.
                GeneratedCode = string.Empty;
                OnPropertyChanged(nameof(SelectedRarityBrush));
                OnPropertyChanged(nameof(IsStreamerSelected));
                CodeQuantity = 1;
                GrantCommand.NotifyCanExecuteChanged();
                RemoveGrantCommand.NotifyCanExecuteChanged();
                GenerateCodeCommand.NotifyCanExecuteChanged();
                ResetRemovalConfirmation();
            }
        }
    }

    /// <summary>
    /// Grey when nothing is selected, otherwise the mapper's rarity colour. It has no setter, so
    /// the SelectedSkin setter raises its change notification.
    /// </summary>
    public IBrush SelectedRarityBrush => SelectedSkin is null
        ? new SolidColorBrush(Color.Parse("#808080"))
        : SkinCatalogMapper.ToSkinDefinition(SelectedSkin).RarityTextBrush;

    public AdminEvoCoinAccount? SelectedRecipient
    {
        get => _selectedRecipient;
        set
        {
            if (SetProperty(ref _selectedRecipient, value))
            {
                GrantCommand.NotifyCanExecuteChanged();
                RemoveGrantCommand.NotifyCanExecuteChanged();
                ResetRemovalConfirmation();
            }
        }
    }

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public string GeneratedCode
    {
        get => _generatedCode;
        private set { if (SetProperty(ref _generatedCode, value)) OnPropertyChanged(nameof(HasGeneratedCode)); }
    }

    public bool HasGeneratedCode => !string.IsNullOrWhiteSpace(GeneratedCode);
    public string RemoveButtonText => _pendingRemovalKey is null ? "Remove Skin" : "Confirm Removal";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                GrantCommand.NotifyCanExecuteChanged();
                RemoveGrantCommand.NotifyCanExecuteChanged();
                GenerateCodeCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private bool CanGrant() => !IsBusy && SelectedSkin is not null && SelectedRecipient is not null;
    /// <summary>
    /// Quantity bounds matter only for Streamer skins. With a quantity of 25, a Streamer skin
    /// disables the command, while any other rarity still enables it because only one code is
    /// requested.
    /// </summary>
    private bool CanGenerateCode() => !IsBusy && SelectedSkin is not null && (!IsStreamerSelected || CodeQuantity is >= 1 and <= 10);

    private async Task LoadAsync()
    {
        IsBusy = true;
        // Both requests are awaited in order before either result is checked. A skin error is
        // reported first, and a recipient error only when the skins loaded; on either failure
        // nothing is cleared.
        var skinsResult = await _api.GetIssuableSkinsAsync();
        var recipientsResult = await _api.GetAdminEvoCoinAccountsAsync();
        if (!skinsResult.Succeeded || skinsResult.Value is null) { StatusMessage = skinsResult.Error; IsBusy = false; return; }
        if (!recipientsResult.Succeeded || recipientsResult.Value is null) { StatusMessage = recipientsResult.Error; IsBusy = false; return; }

        // Captured before the lists are refilled so the same skin and player can be reselected by
        // id.
        var preferredSkin = SelectedSkin?.ItemId;
        var preferredRecipient = SelectedRecipient?.SteamId;
        _allSkins.Clear();
        foreach (var skin in skinsResult.Value.OrderBy(skin => skin.Name, StringComparer.OrdinalIgnoreCase)) _allSkins.Add(skin);
        _allRecipients.Clear();
        foreach (var player in recipientsResult.Value.OrderBy(player => player.Username, StringComparer.OrdinalIgnoreCase)) _allRecipients.Add(player);
        RefillSkins(preferredSkin);
        RefillRecipients(preferredRecipient);
        StatusMessage = "Choose a skin once, then send it directly to a player or generate a redemption code.";
        IsBusy = false;
    }

    private void RefillSkins(string? preferredItemId = null)
    {
        Skins.Clear();
        foreach (var skin in _allSkins) Skins.Add(skin);
        // Goes through the setter, so when the value changes the codes clear, the quantity returns
        // to 1 and any armed removal is dropped. An id missing from the new data leaves nothing
        // selected.
        SelectedSkin = preferredItemId is null ? null : Skins.FirstOrDefault(skin => skin.ItemId == preferredItemId);
    }

    private void RefillRecipients(string? preferredSteamId = null)
    {
        Recipients.Clear();
        foreach (var player in _allRecipients) Recipients.Add(player);
        SelectedRecipient = preferredSteamId is null ? null : Recipients.FirstOrDefault(player => player.SteamId == preferredSteamId);
    }

    private async Task GrantAsync()
    {
        if (SelectedSkin is null || SelectedRecipient is null) { StatusMessage = "Choose a skin and a recipient."; return; }
        IsBusy = true;
        StatusMessage = $"Sending {SelectedSkin.Name} to {SelectedRecipient.Username}...";
        var result = await _api.GrantSkinToPlayerAsync(SelectedSkin.ItemId, SelectedRecipient.SteamId);
        // No reload follows a grant; the message comes from the server's response, or from its
        // error.
        StatusMessage = result.Succeeded && result.Value is not null
            ? $"{result.Value.SkinName} was added to {result.Value.Username}'s collection. They can refresh or reopen Collection to see it."
            : result.Error;
        IsBusy = false;
        ResetRemovalConfirmation();
    }

    private async Task RemoveGrantAsync()
    {
        if (SelectedSkin is null || SelectedRecipient is null) { StatusMessage = "Choose a skin and a recipient."; return; }
        // The key ties the confirmation to this exact pair and is compared ignoring case. A second
        // click proceeds only when neither selection changed in between.
        var removalKey = $"{SelectedSkin.ItemId}|{SelectedRecipient.SteamId}";
        if (!string.Equals(_pendingRemovalKey, removalKey, StringComparison.OrdinalIgnoreCase))
        {
            // First click, or a click after the pair changed: arm the confirmation and ask the
            // user without calling the server.
            _pendingRemovalKey = removalKey;
            OnPropertyChanged(nameof(RemoveButtonText));
            StatusMessage = $"Remove {SelectedSkin.Name} from {SelectedRecipient.Username}'s collection? Click Confirm Removal to proceed.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Removing {SelectedSkin.Name} from {SelectedRecipient.Username}'s collection...";
        var result = await _api.RemoveSkinFromPlayerAsync(SelectedSkin.ItemId, SelectedRecipient.SteamId);
        StatusMessage = result.Succeeded && result.Value is not null
            ? $"{result.Value.SkinName} was removed from {result.Value.Username}'s collection. The action was recorded in the Owner Audit Log."
            : result.Error;
        IsBusy = false;
        // Disarmed whether the removal succeeded or failed, so another removal needs two clicks
        // again.
        ResetRemovalConfirmation();
    }

    private void ResetRemovalConfirmation()
    {
        // Skips the change notification when nothing was armed.
        if (_pendingRemovalKey is null) return;
        _pendingRemovalKey = null;
        OnPropertyChanged(nameof(RemoveButtonText));
    }

    public int CodeQuantity
    {
        get => _codeQuantity;
        set { if (SetProperty(ref _codeQuantity, value)) GenerateCodeCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// The comparison ignores case, so "streamer" also counts; it is false when no skin is
    /// selected.
    /// </summary>
    public bool IsStreamerSelected => string.Equals(SelectedSkin?.Rarity, "Streamer", StringComparison.OrdinalIgnoreCase);

    private async Task GenerateCodeAsync()
    {
        if (SelectedSkin is null) { StatusMessage = "Choose a skin first."; return; }
        IsBusy = true;
        GeneratedCode = string.Empty;
        // Kept locally so the request and both messages name the same skin even if SelectedSkin
        // changes while awaiting.
        var skin = SelectedSkin;
        var count = IsStreamerSelected ? CodeQuantity : 1;
        // Repeats the CanGenerateCode range check inside the method; a non-Streamer skin always
        // gives a count of 1, so it passes.
        if (count is < 1 or > 10) { StatusMessage = "Choose between 1 and 10 codes."; IsBusy = false; return; }
        StatusMessage = $"Generating {count} {skin.Name} code(s)...";
        var result = await _api.GenerateSkinCodesAsync(skin.ItemId, count);
        // An empty code list counts as a failure and shows the result's error text.
        if (!result.Succeeded || result.Value is null || result.Value.Codes.Length == 0) { StatusMessage = result.Error; IsBusy = false; return; }
        // One code per line, which makes HasGeneratedCode true and lets the whole block be copied
        // at once.
        GeneratedCode = string.Join(Environment.NewLine, result.Value.Codes);
        StatusMessage = $"{result.Value.Codes.Length} single-use {skin.Name} code(s) ready to copy. Each line is a separate code.";
        IsBusy = false;
    }
}
