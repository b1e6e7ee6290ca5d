using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared;

namespace IsleCompanion.ViewModels;

/// <summary>
/// Operator-only store table for the Black Market: live balance + held-coin count
/// (aggregated from every member's account on the evolution host), with a header
/// refresh button that clears all codes and holdings and re-seeds every restock
/// item at its full configured quantity.
/// </summary>
public partial class BlackMarketViewModel : ViewModelBase
{
    private string balanceText = "";
    private string heldCoinsText = "";
    [ObservableProperty] private string updatedText = "";

    private CancellationTokenSource? cts;

    public string BalanceText
    {
        get => balanceText;
        private set => SetProperty(ref balanceText, value);
    }

    public string HeldCoinsText
    {
        get => heldCoinsText;
        private set => SetProperty(ref heldCoinsText, value);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RefreshAsync()
    {
        var snap = await BlackMarketGee.FetchAsync();
        BalanceText = snap is null
            ? EvolutionStrings.BalanceDash
            : FormatBalance(snap.OperatorBalance);
        HeldCoinsText = snap is null
            ? EvolutionStrings.BalanceDash
            : FormatBalance(snap.HeldCoins);
        UpdatedText = snap is null
            ? EvolutionStrings.BiteStoreUnavailable
            : EvolutionStrings.GramUpdated(snap.UpdatedAt);
    }

    /// <summary>
    /// Throws away everything sold/held on the black market (codes,
    /// dungPurchases, temporarySkins), re-seeds every restock item at its full
    /// quantity, then refreshes the displayed balance/held-coins figures.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ResetDemoAsync()
    {
        var api = ApiClient.TryCreateFromAppData();
        if (api is null)
        {
            BalanceText = EvolutionStrings.GrumCatHostKey;
            HeldCoinsText = EvolutionStrings.GrumTokenMissing;
            return;
        }

        // Cancels any earlier reset still in flight before starting a new one.
        cts?.Cancel();
        cts = new CancellationTokenSource();

        BalanceText = EvolutionStrings.EvocoinLabelLoading;
        HeldCoinsText = EvolutionStrings.EvocoinLabelLoading;
        UpdatedText = EvolutionStrings.KeyResetting;

        var result = await api.CleanupShopDemoAsync(cts.Token);
        if (!result.Success)
        {
            UpdatedText = EvolutionStrings.BuyResetFailedFormat(result.Status);
            return;
        }

        // Figures are reloaded only after a successful reset; on failure the loading labels stay.
        await RefreshAsync();
    }

    /// <summary>
    /// Thousands separators, no decimals, e.g. 12345 shows as "12,345" in an English culture.
    /// </summary>
    private static string FormatBalance(int value) => $"{value:n0}";
}
