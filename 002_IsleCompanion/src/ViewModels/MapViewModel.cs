/*
 * Holds map-screen state: overlay toggles, saved pan and zoom, an optional waypoint and the icon
 * picker. Position, admin-player and prime-condition loads are forwarded to services. The
 * location-names toggle is read from settings and written back on every change. The admin overlay
 * starts off and is forced off when admin rights are removed. The icon picker exists only when a
 * session is given, and it begins loading without being awaited.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evolution.Shared.Map;
using IsleCompanion.Models;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;

public partial class MapViewModel : ViewModelBase
{
	private readonly EvolutionApiService _evolutionApiService;

	private readonly CurrentPlayerPositionCoordinator _positionCoordinator;

	private readonly SettingsService _settingsService;

	[ObservableProperty]
	private bool _isAdminOverlayEnabled;

	[ObservableProperty]
	private bool _isMigrationZonesEnabled;

	[ObservableProperty]
	private bool _isPatrolZonesEnabled;

	[ObservableProperty]
	private bool _isSanctuaryZonesEnabled;

    public MapIconsViewModel? MapIcons { get; }

	public bool IsAdmin { get; private set; }

    public void UpdatePermissions(bool isAdmin)
    {
        IsAdmin = isAdmin;
        // Turning the overlay off keeps LoadAdminPlayersAsync returning an empty list for a
        // non-admin.
        if (!isAdmin) IsAdminOverlayEnabled = false;
        OnPropertyChanged(nameof(IsAdmin));
    }

	public bool HasMapViewState { get; set; }

	public double MapZoomLevel { get; set; }

	public double MapOffsetX { get; set; }

	public double MapOffsetY { get; set; }

	public bool HasWaypoint { get; private set; }

	public double WaypointX { get; private set; }

	public double WaypointY { get; private set; }

	/// <summary>
	/// Raised on every SetWaypoint, but only when ClearWaypoint actually removes a waypoint;
	/// handlers read HasWaypoint, WaypointX and WaypointY.
	/// </summary>
	public event EventHandler? WaypointChanged;

	public void SetWaypoint(double x, double y)
	{
		HasWaypoint = true;
		WaypointX = x;
		WaypointY = y;
		WaypointChanged?.Invoke(this, EventArgs.Empty);
	}

	public void ClearWaypoint()
	{
		if (HasWaypoint)
		{
			HasWaypoint = false;
			WaypointChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	[ObservableProperty]
	private bool _isLocationNamesEnabled = true;

	public MapViewModel(EvolutionApiService evolutionApiService, CurrentPlayerPositionCoordinator positionCoordinator, SettingsService settingsService, bool isAdmin, AuthSession? session = null, MapIconPreferences? iconPreferences = null)
	{
		_evolutionApiService = evolutionApiService ?? throw new ArgumentNullException(nameof(evolutionApiService));
		_positionCoordinator = positionCoordinator ?? throw new ArgumentNullException(nameof(positionCoordinator));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        if (session is not null)
        {
            MapIcons = new MapIconsViewModel(evolutionApiService, session, iconPreferences);
            // Not awaited; the picker reports progress and errors through its own Status and
            // change notifications.
            _ = MapIcons.ReloadAsync();
        }
		IsAdmin = isAdmin;
		// If the stored value differs from the field's default of true, the generated change hook
		// runs and saves settings again.
		IsLocationNamesEnabled = _settingsService.Settings.MapLocationNamesEnabled;
		IsAdminOverlayEnabled = false;
	}

	public async Task<MapPlayerPosition?> LoadCurrentPlayerAsync()
	{
		// Passes CancellationToken.None, so the lookup cannot be cancelled from here.
		return await _positionCoordinator.GetForDisplayAsync(CancellationToken.None);
	}

	public async Task<IReadOnlyList<AdminPlayerMapPosition>> LoadAdminPlayersAsync()
	{
		// Checked before the request, so no API call is made while the overlay is off or the user
		// is not an admin.
		if (!IsAdmin || !IsAdminOverlayEnabled)
		{
			return Array.Empty<AdminPlayerMapPosition>();
		}
		IReadOnlyList<AdminPlayerMapPosition> players = await _evolutionApiService.GetAdminPlayersAsync();
		IReadOnlyList<AdminPlayerMapPosition> visiblePlayers;
		// Checked again after the await, because permissions or the toggle may change while the
		// request runs; a result that is no longer wanted is then dropped.
		if (!IsAdmin || !IsAdminOverlayEnabled)
		{
			visiblePlayers = Array.Empty<AdminPlayerMapPosition>();
		}
		else
		{
			visiblePlayers = players;
		}
		return visiblePlayers;
	}

	public Task<PrimeConditionStatus> LoadPrimeConditionsAsync()
	{
		return _evolutionApiService.GetPrimeConditionsAsync();
	}

	partial void OnIsLocationNamesEnabledChanged(bool value)
	{
		_settingsService.Settings.MapLocationNamesEnabled = value;
		// Each toggle is persisted immediately.
		_settingsService.Save();
	}
}
