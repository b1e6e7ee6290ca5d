using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;

namespace IsleCompanion.ViewModels;

/// <summary>
/// Admin controls for gifting and removing Evolution Coins, with member search and
/// balance listing.
/// </summary>
public partial class AdminEvoCoinsViewModel : ViewModelBase
{
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private AdminEvoCoinAccount? selectedAccount;
    [ObservableProperty] private string amount = "";
    [ObservableProperty] private string reason = "";
    [ObservableProperty] private string statusMessage = "";

    public ObservableCollection<AdminEvoCoinAccount> Accounts { get; } = [];
    public ObservableCollection<AdminEvoCoinAccount> AccountSuggestions { get; } = [];

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var (ok, rows, detail) = await EvoCoinAdminController.GetAccountsAsync();
        if (!ok)
        {
            StatusMessage = EvoCoinAdminController.Describe(Evolution.Shared.EvolutionStrings.EvocoinErrorLoad, detail);
            return;
        }

        // A successful result with no rows is treated as an empty list.
        rows ??= new List<AdminEvoCoinAccount>();
        Accounts.Clear();
        // Sorted richest first; suggestions keep the same order because they are filtered from
        // this list.
        foreach (var row in rows.OrderByDescending(r => r.Balance))
            Accounts.Add(row);
        StatusMessage = Evolution.Shared.EvolutionStrings.EvocoinStatusMembersCount(Accounts.Count);
        FilterSuggestions();
    }

    partial void OnSearchTextChanged(string value) => FilterSuggestions();

    /// <summary>
    /// An empty or whitespace-only search clears suggestions instead of listing every account.
    /// </summary>
    private void FilterSuggestions()
    {
        AccountSuggestions.Clear();

        var query = SearchText.Trim();
        if (query.Length == 0)
            return;

        foreach (var account in Accounts)
        {
            if (account.Username.Contains(query, StringComparison.OrdinalIgnoreCase))
                AccountSuggestions.Add(account);
        }
    }

    [RelayCommand]
    private async Task GrantAsync() => await ApplyAmountChangeAsync(+1);

    [RelayCommand]
    private async Task DeductAsync() => await ApplyAmountChangeAsync(-1);

    /// <summary>
    /// sign is +1 or -1; the entered amount must be a positive whole number, so "5" with Deduct
    /// sends -5.
    /// </summary>
    private async Task ApplyAmountChangeAsync(int sign)
    {
        if (SelectedAccount is null)
        {
            StatusMessage = Evolution.Shared.EvolutionStrings.EvocoinStatusPickMember;
            return;
        }

        if (!int.TryParse(Amount, out var raw) || raw <= 0)
        {
            StatusMessage = Evolution.Shared.EvolutionStrings.EvocoinStatusEnterWholePositive;
            return;
        }

        var (ok, result, detail) = await EvoCoinAdminController.AdjustAsync(
            SelectedAccount.Username,
            raw * sign,
            Reason.Trim());

        if (ok && result is not null)
        {
            // The local balance is replaced with the server's figure rather than computed, so it
            // matches what the server holds.
            SelectedAccount.Balance = result.Balance;
            StatusMessage = sign > 0 ? $"Added {raw} → {SelectedAccount.Balance}" : $"Removed {raw} → {SelectedAccount.Balance}";
            // The amount is cleared only on success so a failed change can be resent as typed.
            Amount = "";
            return;
        }

        StatusMessage = EvoCoinAdminController.Describe(
            sign > 0 ? Evolution.Shared.EvolutionStrings.EvocoinErrorAdd : Evolution.Shared.EvolutionStrings.EvocoinErrorRemove,
            detail);
    }
}
