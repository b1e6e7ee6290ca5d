/*
 * Loads every registered Evo Coin wallet from the API into a master list. It shows a
 * search-filtered copy in Accounts and the full set in AccountSuggestions, and sends grant or
 * deduct requests for the selected wallet. IsBusy and SelectedAccount gate all three commands, and
 * their setters re-query CanExecute so the buttons follow state. After a successful adjustment the
 * list is reloaded so balances are current, and the outcome message is written last.
 */
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;
using IsleCompanion.Services;
using System.Collections.ObjectModel;

namespace IsleCompanion.ViewModels;

/// Admin-only Evo Coin wallet tuning. Lists registered player wallets and grants or deducts server-validated amounts.
public sealed class AdminEvoCoinsViewModel : ViewModelBase
{
    private readonly EvolutionApiService _api;
    /// <summary>
    /// Unfiltered copy of the last successful load; Accounts is rebuilt from it on every filter
    /// pass, so searching never needs a network call.
    /// </summary>
    private readonly List<AdminEvoCoinAccount> _allAccounts = [];
    private AdminEvoCoinAccount? _selectedAccount;
    private string _searchText = string.Empty;
    /// <summary>
    /// Kept as text because it is bound to an input box; it is parsed and range-checked only when a
    /// command runs.
    /// </summary>
    private string _amount = "250";
    private string _reason = "Admin wallet adjustment";
    private string _statusMessage = "Loading registered player wallets...";
    private bool _isBusy;

    public ObservableCollection<AdminEvoCoinAccount> Accounts { get; } = [];
    /// <summary>
    /// Always holds every loaded wallet regardless of the search text. ApplyFilter looks up a
    /// restored selection in this list, so a selected player hidden by the filter can still be
    /// selected.
    /// </summary>
    public ObservableCollection<AdminEvoCoinAccount> AccountSuggestions { get; } = [];

    public AdminEvoCoinsViewModel(EvolutionApiService api)
    {
        _api = api;
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        GrantCommand = new AsyncRelayCommand(GrantAsync, () => SelectedAccount is not null && !IsBusy);
        DeductCommand = new AsyncRelayCommand(DeductAsync, () => SelectedAccount is not null && !IsBusy);
        // Starts the first load without waiting for it; the commands stay disabled through IsBusy
        // until it finishes.
        _ = LoadAsync();
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand GrantCommand { get; }
    public IAsyncRelayCommand DeductCommand { get; }

    /// <summary>
    /// Each change refilters from _allAccounts and passes no preferred id, so the current selection
    /// is left as it is.
    /// </summary>
    public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) ApplyFilter(); } }

    public AdminEvoCoinAccount? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // SetProperty returns true only when the value actually changed, so the commands are
            // re-evaluated only then.
            if (SetProperty(ref _selectedAccount, value))
            {
                GrantCommand.NotifyCanExecuteChanged();
                DeductCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string Amount { get => _amount; set => SetProperty(ref _amount, value); }
    public string Reason { get => _reason; set => SetProperty(ref _reason, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                GrantCommand.NotifyCanExecuteChanged();
                DeductCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        var result = await _api.GetAdminEvoCoinAccountsAsync();
        // On failure the previous lists and selection are left untouched and only the error text
        // is shown.
        if (!result.Succeeded || result.Value is null) { StatusMessage = result.Error; IsBusy = false; return; }
        // Taken before the lists are cleared so the same player can be reselected from the fresh
        // data.
        var preferred = SelectedAccount?.SteamId;
        _allAccounts.Clear();
        foreach (var account in result.Value) _allAccounts.Add(account);
        AccountSuggestions.Clear();
        foreach (var account in _allAccounts) AccountSuggestions.Add(account);
        ApplyFilter(preferred);
        // Pluralises by count: 1 gives "1 registered wallet" and 3 gives "3 registered wallets".
        StatusMessage = $"{_allAccounts.Count} registered wallet{(_allAccounts.Count == 1 ? "" : "s")}. Online players earn Evo Coins at the configured hourly rate.";
        IsBusy = false;
    }

    private void ApplyFilter(string? preferredSteamId = null)
    {
        var selectedSteamId = preferredSteamId ?? SelectedAccount?.SteamId;
        // Whitespace-only search counts as empty and shows every wallet. Otherwise a wallet
        // matches when its username, SteamId or role contains the text, ignoring case; for
        // example, "adm" matches the role "Admin".
        var search = SearchText.Trim();
        IEnumerable<AdminEvoCoinAccount> filtered = _allAccounts;
        if (search.Length > 0) filtered = filtered.Where(account =>
            account.Username.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            account.SteamId.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            account.Role.Contains(search, StringComparison.OrdinalIgnoreCase));
        Accounts.Clear();
        foreach (var account in filtered) Accounts.Add(account);
        // Runs only with a preferred id, which happens after a reload. The lookup uses
        // AccountSuggestions, and if the player is no longer returned, FirstOrDefault yields null
        // and the selection clears.
        if (preferredSteamId is not null) SelectedAccount = AccountSuggestions.FirstOrDefault(account => account.SteamId == selectedSteamId);
    }

    private async Task GrantAsync()
    {
        if (SelectedAccount is null) { StatusMessage = "Choose a player."; return; }
        // Accepts plain whole numbers from 1 to 1,000,000. Inputs such as "0", "-5", "2.5" or
        // "1,000" are rejected, since int.TryParse with default settings does not allow group
        // separators.
        if (!int.TryParse(Amount.Trim(), out var amount) || amount is < 1 or > 1_000_000) { StatusMessage = "Enter a grant from 1 to 1,000,000 Evo Coins."; return; }
        IsBusy = true;
        StatusMessage = $"Granting {amount:N0} Evo Coins to {SelectedAccount.Username}...";
        var result = await _api.GrantAdminEvoCoinsAsync(new GrantEvoCoinsRequest { SteamId = SelectedAccount.SteamId, Amount = amount, Reason = Reason });
        if (!result.Succeeded || result.Value is null) { StatusMessage = result.Error; IsBusy = false; return; }
        // IsBusy is cleared before the reload because LoadAsync sets it again, and the reload
        // brings in the new balance. The outcome is shown after it, so the reload's count does
        // not replace it.
        IsBusy = false;
        await LoadAsync();
        // Replaces whatever LoadAsync wrote, including a reload error, with the amount and balance
        // reported by the grant response.
        StatusMessage = $"Granted {result.Value.Amount:N0} Evo Coins to {result.Value.Username}. New balance: {result.Value.Balance:N0}.";
    }

    private async Task DeductAsync()
    {
        if (SelectedAccount is null) { StatusMessage = "Choose a player."; return; }
        if (!int.TryParse(Amount.Trim(), out var amount) || amount is < 1 or > 1_000_000) { StatusMessage = "Enter a deduction from 1 to 1,000,000 Evo Coins."; return; }
        // Unlike a grant, a deduction needs a non-blank reason before any request is sent.
        if (string.IsNullOrWhiteSpace(Reason)) { StatusMessage = "Enter a reason for the coin deduction."; return; }
        IsBusy = true;
        StatusMessage = $"Subtracting {amount:N0} Evo Coins from {SelectedAccount.Username}...";
        var result = await _api.DeductAdminEvoCoinsAsync(new DeductEvoCoinsRequest { SteamId = SelectedAccount.SteamId, Amount = amount, Reason = Reason });
        if (!result.Succeeded || result.Value is null) { StatusMessage = result.Error; IsBusy = false; return; }
        IsBusy = false;
        await LoadAsync();
        // The balance shown comes from the deduct response, not from the reloaded list.
        StatusMessage = $"Subtracted {result.Value.Amount:N0} Evo Coins from {result.Value.Username}. New balance: {result.Value.Balance:N0}.";
    }
}
