/*
 * Drives the map-marker picker for the signed-in account. It loads owned icons and the coin
 * balance from the API, restores the locally saved choice once, and applies or buys icons. An
 * async result is discarded if the session's SteamId no longer matches the one captured at
 * construction. Buying takes two ChooseAsync calls with the same id: the first only sets
 * Confirming, and the second sends the purchase. IsBusy stops loads and purchases from
 * overlapping, and most state changes notify every property at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evolution.Shared.Skins;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;

public sealed class MapIconsViewModel : ObservableObject
{
    readonly EvolutionApiService _api;
    readonly AuthSession _session;
    /// <summary>
    /// Account captured at construction; SameAccount compares it with the live session, so results
    /// that arrive after a sign-out or an account switch are dropped.
    /// </summary>
    readonly string _account;
    readonly MapIconPreferences _preferences;
    MapIconProfile? _profile;
    /// <summary>
    /// Stays true until the first successful load restores the saved icon or the user applies one,
    /// so a later reload never overrides a newer choice.
    /// </summary>
    bool _restorePending = true;
    string _selected = "dot";
    double _iconSize = MapIconPreferences.DefaultSize;

    public MapIconsViewModel(EvolutionApiService api, AuthSession session, MapIconPreferences? preferences = null)
    {
        _api = api;
        _session = session;
        _preferences = preferences ?? new(null);
        _account = session.SteamId;
        if (!string.IsNullOrWhiteSpace(_account))
            _iconSize = _preferences.LoadSize(_account);
    }

    /// <summary>
    /// Before a profile loads, this lists the catalog with only "dot" marked owned, so the default
    /// marker can still be applied.
    /// </summary>
    public IReadOnlyList<MapIconStatus> Icons => _profile?.Icons ??
        MapIconCatalog.Icons.Select(x => new MapIconStatus { Id = x.Id, Name = x.Name, Price = x.Price, Seasonal = x.Seasonal, Owned = x.Id == "dot" }).ToList();
    public bool IsReady => _profile is not null;
    public bool IsBusy { get; private set; }
    public string? Confirming { get; private set; }
    public string Status { get; private set; } = "Load your owned icons and Evo Coin balance.";
    public string BalanceText => _profile is null ? "Balance unavailable" : $"{_profile.Balance:N0} Evo Coins";
    public string Selected => _selected;

    public double IconSize
    {
        get => _iconSize;
        set
        {
            // The value is normalized before comparison, and nothing is saved when the account
            // differs or the normalized size is unchanged.
            if (!SameAccount || !SetProperty(ref _iconSize, MapIconPreferences.NormalizeSize(value)))
                return;
            try { _preferences.SaveSize(_account, _iconSize); }
            catch { Status = "Icon size applied, but could not be saved on this computer."; OnPropertyChanged(nameof(Status)); }
        }
    }

    bool SameAccount => !string.IsNullOrWhiteSpace(_account) && _account == _session.SteamId;

    /// <summary>
    /// An empty property name signals that every property changed, which refreshes derived ones
    /// such as BalanceText and IsReady.
    /// </summary>
    void Changed() => OnPropertyChanged(string.Empty);
    public void CancelConfirmation() { Confirming = null; Changed(); }

    public async Task ReloadAsync()
    {
        if (IsBusy) return;
        IsBusy = true; Confirming = null; Status = "Loading your account icons…"; Changed();
        try
        {
            var result = await _api.GetMapIconsAsync();
            if (!SameAccount) { _profile = null; Status = "Sign in again to load your icons."; return; }
            _profile = result.Succeeded ? result.Value : null;
            if (_profile is not null && _restorePending)
            {
                _restorePending = false;
                var saved = _preferences.Load(_account);
                // The saved id is used only if the loaded profile lists it as owned; otherwise the
                // current selection stays.
                if (_profile.Icons.Any(x => x.Id == saved && x.Owned)) _selected = saved;
            }
            Status = _profile is null ? result.Error : "Unlock once for your account. Only your own marker changes on this computer.";
        }
        finally { IsBusy = false; Changed(); }
    }

    public async Task ChooseAsync(string id)
    {
        if (IsBusy || !SameAccount) return;
        var item = Icons.FirstOrDefault(x => x.Id == id); if (item is null) return;
        if (item.Owned) { Apply(item); return; }
        if (!IsReady) return;
        // A first click on an unowned icon only arms confirmation, and a second click on the same
        // id proceeds. Clicking a different icon re-arms confirmation for that icon instead.
        if (Confirming != id) { Confirming = id; Status = $"Buy {item.Name} permanently for {item.Price:N0} Evo Coins? Click Confirm purchase to continue."; Changed(); return; }
        IsBusy = true; Confirming = null; Status = "Confirming your purchase with the server…"; Changed();
        try
        {
            // Sends the price shown in the list together with the id.
            var result = await _api.PurchaseMapIconAsync(id, item.Price);
            if (!SameAccount) { _profile = null; Status = "Account changed. Refresh ownership before continuing."; return; }
            if (!result.Succeeded || result.Value is null)
            { Status = $"{result.Error} Refresh to check your balance and ownership before trying again."; return; }
            _profile = result.Value;
            var bought = _profile.Icons.FirstOrDefault(x => x.Id == id && x.Owned);
            // A successful response must still list the icon as owned before it is applied.
            if (bought is null) { Status = "Purchase response did not confirm ownership. Refresh before continuing."; return; }
            Apply(bought);
        }
        finally { IsBusy = false; Changed(); }
    }

    void Apply(MapIconStatus item)
    {
        // The ownership check covers placeholder catalog entries that are shown before a profile
        // loads.
        if (!SameAccount || !item.Owned) return;
        _selected = item.Id; _restorePending = false; Confirming = null;
        try { _preferences.Save(_account, item.Id); Status = $"{item.Name} selected for your map and overlay."; }
        catch { Status = $"{item.Name} applied, but the local preference could not be saved. Your account ownership is unchanged."; }
        Changed();
    }
}
