/*
 * Lets the signed-in account preview, buy and apply app accent themes. The account ID is captured
 * at construction and compared with the live session before each action and after each awaited
 * server call, so results are dropped if the account changed. A preview remembers the theme
 * selected before it so that EndPreview can restore it. Buying takes two ChooseAsync calls with
 * the same id: the first asks for confirmation and the second sends the purchase. IsBusy blocks
 * overlapping reloads and purchases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using IsleCompanion.Models;
using IsleCompanion.Services;
using Evolution.Shared.Skins;

namespace IsleCompanion.ViewModels;

public sealed class AppThemesViewModel : ObservableObject
{
    private readonly EvolutionApiService _api;
    private readonly AuthSession _session;
    private readonly AppThemePreferences _preferences;
    private readonly string _account; private AppThemeProfile? _profile; private string? _beforePreview;
    /// <summary>
    /// Before a profile loads, this builds a fallback list of the non-private catalog themes in
    /// which only "orange" is owned and free and every other theme costs 500. After loading, the
    /// server's list is filtered by access for the current session.
    /// </summary>
    public IReadOnlyList<AppThemeStatus> Themes => _profile?.Themes.Where(x => AppThemeCatalog.CanAccess(x.Id, _session.SteamId)).ToList() ?? AppThemeCatalog.Themes.Where(x => !AppThemeCatalog.IsPrivate(x.Id)).Select(x => new AppThemeStatus { Id = x.Id, Name = x.Name, Price = x.Id == "orange" ? 0 : 500, Owned = x.Id == "orange" }).ToList();
    public bool IsReady => _profile is not null; public bool IsBusy { get; private set; } public string BalanceText => _profile is null ? "Balance unavailable" : $"{_profile.Balance:N0} Evo Coins";
    public string Selected => AppAccentPreview.SelectedThemeId;
    public bool IsPreviewing => _beforePreview is not null;
    public void Preview(string id)
    {
        // An empty or whitespace account ID makes SameAccount false, which blocks every action.
        if (IsBusy || !SameAccount || !AppThemeCatalog.CanAccess(id, _account)) return;
        // A private theme can only be previewed when the loaded profile marks it owned, so with no
        // profile it cannot be previewed.
        if (AppThemeCatalog.IsPrivate(id) && _profile?.Themes.Any(x => x.Id == id && x.Owned) != true) return;
        // The ??= keeps the first pre-preview theme, so previewing A and then B still restores the
        // original.
        _beforePreview ??= Selected; Confirming = null; AppAccentPreview.Apply(id); Status = "Preview only · your saved theme is unchanged."; Changed();
    }
    /// <summary>
    /// If the remembered theme is no longer accessible to the session, this falls back to "orange".
    /// </summary>
    public void EndPreview() { if (_beforePreview is not { } previous) return; _beforePreview = null; AppAccentPreview.Apply(AppThemeCatalog.CanAccess(previous, _session.SteamId) ? previous : "orange"); Status = "Preview ended. Your saved theme is restored."; Changed(); }
    public string? Confirming { get; private set; }
    public string Status { get; private set; } = "Load your owned themes and Evo Coin balance.";
    public AppThemesViewModel(EvolutionApiService api, AuthSession session, AppThemePreferences? preferences = null) { _api = api; _session = session; _preferences = preferences ?? new AppThemePreferences(null); _account = session.SteamId; }
    private bool SameAccount => !string.IsNullOrWhiteSpace(_account) && _account == _session.SteamId;
    /// <summary>
    /// An empty property name raises a change notice for every property at once.
    /// </summary>
    private void Changed() => OnPropertyChanged(string.Empty);
    public void CancelConfirmation() { Confirming = null; Changed(); }
    public async Task ReloadAsync()
    {
        if (IsBusy) return; IsBusy = true; Confirming = null; Status = "Loading your account themes…"; Changed();
        // If the call fails, the profile is cleared and the service's error text becomes the
        // status.
        try { var result = await _api.GetAppThemesAsync(); if (!SameAccount) { _profile = null; Status = "Sign in again to load your themes."; return; } _profile = result.Succeeded ? result.Value : null; Status = _profile is null ? result.Error : "Unlock once for your account. Your selected look saves on this computer."; }
        finally { IsBusy = false; Changed(); }
    }
    public async Task ChooseAsync(string id)
    {
        if (IsBusy || !SameAccount) return;
        var item = Themes.FirstOrDefault(x => x.Id == id); if (item is null) return;
        if (item.Owned) { Apply(item); return; }
        if (!IsReady) return;
        // For example, ChooseAsync("x") sets Confirming to "x", and a second ChooseAsync("x") buys
        // it. Choosing "y" in between moves the confirmation to "y".
        if (Confirming != id) { Confirming = id; Status = $"Buy {item.Name} permanently for {item.Price:N0} Evo Coins? Click Confirm purchase to continue."; Changed(); return; }
        IsBusy = true; Confirming = null; Status = "Confirming your purchase with the server…"; Changed();
        try
        {
            var result = await _api.PurchaseAppThemeAsync(id, item.Price);
            if (!SameAccount) { _profile = null; Status = "Account changed. Refresh ownership before continuing."; return; }
            if (!result.Succeeded || result.Value is null) { Status = result.Error + " Refresh to check your balance and ownership before trying again."; return; }
            // The returned profile must show the theme as owned before it is applied.
            _profile = result.Value; var owned = _profile.Themes.FirstOrDefault(x => x.Id == id && x.Owned); if (owned is null) { Status = "Purchase response did not confirm ownership. Refresh before continuing."; return; } Apply(owned);
        }
        finally { IsBusy = false; Changed(); }
    }
    private void Apply(AppThemeStatus item)
    {
        // The guards are checked again because both an owned choice and a finished purchase lead
        // here.
        if (!SameAccount || !item.Owned || !AppThemeCatalog.CanAccess(item.Id, _account)) return;
        _beforePreview = null; AppAccentPreview.Apply(item.Id); Confirming = null;
        // The theme is already shown, so if saving fails it stays applied and only the status
        // changes.
        try { _preferences.Save(_account, item.Id); Status = item.Name + " applied and saved on this computer."; }
        catch { Status = item.Name + " applied, but the local preference could not be saved. Your account ownership is unchanged."; }
        Changed();
    }
}
