/*
 * Drives the Companion's main shell: it holds the page shown in CurrentView, builds and owns the
 * long-lived services (settings, voice control, deafen overlay, Mumble publisher, position
 * coordinator, map, hotkeys) and hands them to the page view models it creates. A 3-second timer
 * polls seasonal decorations, the server player count, game detection and API health on staggered
 * schedules. Pushed seasonal decorations and permission changes are marshalled to the UI thread
 * before they touch state. Async work re-checks _disposed after each await, and Interlocked flags
 * stop status refreshes and update checks from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using IsleCompanion.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IsleCompanion.Models;
using Evolution.Shared.Seasons;

namespace IsleCompanion.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Page currently shown; the toolkit-generated setter runs OnCurrentViewChanging and
        /// OnCurrentViewChanged, which dispose the outgoing page and re-raise every Is*Active
        /// property.
        /// </summary>
        [ObservableProperty]
        private ViewModelBase currentView;

        private readonly BulletinBoardViewModel _bulletinBoard = new();
        private readonly GameDetectionService _gameDetectionService = new();
        private readonly DispatcherTimer _statusTimer = new();
        private readonly EvolutionApiService _evolutionApiService;
        private readonly CurrentPlayerPositionCoordinator _positionCoordinator;
        private readonly AuthSession _authSession;
        private readonly MumblePositionPublisher _mumblePositionPublisher;
        private readonly MapViewModel _mapViewModel;
        private readonly SettingsService _settingsService;
        private readonly OverlayHotkeyService _overlayHotkeyService;
        private readonly VoiceControlService _voiceControlService;
        private readonly DeafenOverlayService _deafenOverlayService;
        /// <summary>
        /// Confirmation callback from the caller, passed unchanged to the update service; its bool
        /// answer is produced outside this class.
        /// </summary>
        private readonly Func<string, Task<bool>> _confirmUpdateAsync;
        private readonly EvolutionUpdateService _updateService = new();
        /// <summary>
        /// Polls the bulletin board every 30 seconds, but it is started only outside bulletin
        /// preview mode.
        /// </summary>
        private readonly DispatcherTimer _bulletinTimer = new() { Interval = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Seeded from the schedule, then overwritten in the constructor by the saved or
        /// legacy-default season.
        /// </summary>
        [ObservableProperty]
        private bool halloweenDecorationsActive = HalloweenDecorationSchedule.IsActiveAt(DateTimeOffset.UtcNow);

        [ObservableProperty]
        private bool thanksgivingDecorationsActive;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first status refresh fetches seasonal decorations at
        /// once; _nextPlayerCountRefresh behaves the same way.
        /// </summary>
        private DateTime _nextSeasonalRefresh;
        /// <summary>
        /// True once a valid season is known from saved settings or a push; while false, a failed
        /// seasonal fetch falls back to HalloweenDecorationSchedule.
        /// </summary>
        private bool _hasSeasonalSettings;

        /// <summary>
        /// -1 lets the first pushed revision of 0 or more through; after that, a lower revision is
        /// dropped and an equal one is re-applied.
        /// </summary>
        private long _seasonalRevision = -1;

        [ObservableProperty]
        private string serverPlayerCount = "Checking…";

        [ObservableProperty]
        private string gameStatus = "Checking...";

        [ObservableProperty]
        private string companionStatus = "Checking...";

        [ObservableProperty]
        private string updateStatus = "Click to check for an Evolution Companion Beta update.";

        private DateTime _nextPlayerCountRefresh;

        /// <summary>
        /// 0/1 guards set with Interlocked.Exchange: a call made while another is running returns
        /// immediately instead of waiting.
        /// </summary>
        private int _statusRefreshActive;
        private int _updateCheckActive;
        /// <summary>
        /// Set by Dispose; async methods re-check it after each await because disposal can happen
        /// while a request is pending.
        /// </summary>
        private bool _disposed;

        public bool IsOwner => _authSession.Role == Evolution.Shared.Auth.UserRole.Owner;
        public bool IsAdmin => _authSession.IsAdmin;
        public MumblePositionPublisher VoicePublisher => _mumblePositionPublisher;
        public bool IsPetHubAvailable => false;
        public bool IsPetHubActive => false;

        [RelayCommand]
        private void ShowPetHub()
        {
            // Reserved for a future Pet Hub. Keeping the toggle inert makes the
            // shell visibly complete without implying that Pet functionality exists.
        }

        public bool IsMapActive => CurrentView is MapViewModel;

        public bool IsBlackMarketActive => CurrentView is BlackMarketViewModel;
        public bool IsBulletinBoardActive => CurrentView is BulletinBoardViewModel;
        public BulletinBoardViewModel BulletinBoard => _bulletinBoard;
        /// <summary>
        /// Scans the command-line arguments for the exact "--bulletin-preview" token on every
        /// access.
        /// </summary>
        private bool IsBulletinDemo => Array.IndexOf(Environment.GetCommandLineArgs(), "--bulletin-preview") >= 0;
        public bool IsBulletinPreviewAvailable => true;
        public bool IsStoreActive => CurrentView is StoreViewModel;

        /// <summary>
        /// Returns false if disposed before or after the request, if the call failed, or if the
        /// wheel is missing or has CanSpin false.
        /// </summary>
        public async Task<bool> IsDailySpinReadyAsync()
        {
            if (_disposed) return false;
            var result = await _evolutionApiService.GetDailyWheelAsync();
            return !_disposed && result.Succeeded && result.Value is { CanSpin: true };
        }

        public DailySpinViewModel CreateDailySpin() => new(_evolutionApiService);

        /// <summary>
        /// Re-checks CurrentView after the await because the user may have switched pages; if the
        /// new page is neither Store nor MyDinosaurs, the balance is discarded.
        /// </summary>
        public async Task RefreshWalletAfterDailySpinAsync()
        {
            if (_disposed || CurrentView is not (StoreViewModel or MyDinosaursViewModel)) return;
            var result = await _evolutionApiService.GetSkinProfileAsync();
            if (_disposed || !result.Succeeded || result.Value is null) return;
            if (CurrentView is StoreViewModel store) store.ApplyWalletBalance(result.Value.Balance);
            if (CurrentView is MyDinosaursViewModel dinosaurs) dinosaurs.Balance = result.Value.Balance;
        }

        /// <summary>
        /// Passed to the update service as its pre-install step; Dispose stops timers and voice
        /// services before the bundled voice engine is closed.
        /// </summary>
        private void PrepareForUpdate()
        {
            UpdateStatus = "Installing update and restarting...";
            Dispose();
            EvolutionUpdateService.CloseBundledVoiceEngine();
        }

        public bool IsCollectionActive => CurrentView is CollectionViewModel;
        public bool IsDinoStorageActive => CurrentView is MyDinosaursViewModel;
        public bool IsRedeemActive => CurrentView is RedeemViewModel;
        public bool IsSettingsActive => CurrentView is SettingsViewModel;
        public bool IsAdminHubActive => CurrentView is AdminControlViewModel;
        public bool IsOwnerHubActive => CurrentView is OwnerManagementViewModel;

        public string DisplayVersion
        {
            get
            {
                var version = Assembly.GetEntryAssembly()?.GetName().Version;
                return version is null ? "BETA" : $"BETA v{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// Order matters: settings are loaded before anything reads them, and the position
        /// coordinator is created before the publisher and map that share it.
        /// </summary>
        public MainViewModel(
            EvolutionApiService evolutionApiService,
            AuthSession authSession,
            Func<string, Task<bool>> confirmUpdateAsync)
        {
            _evolutionApiService = evolutionApiService;
            _authSession = authSession;
            _confirmUpdateAsync = confirmUpdateAsync;
            _settingsService = new SettingsService();
            _settingsService.Load();
            // A missing or invalid saved season falls back to LegacyDefault for the current time
            // and leaves _hasSeasonalSettings false, which keeps the schedule fallback available
            // during refreshes.
            _hasSeasonalSettings = DecorationSeasons.IsValid(_settingsService.Settings.LastSeasonalDecoration);
            var initialSeason = _hasSeasonalSettings
                ? _settingsService.Settings.LastSeasonalDecoration
                : DecorationSeasons.LegacyDefault(DateTimeOffset.UtcNow);
            HalloweenDecorationsActive = initialSeason == "Halloween";
            ThanksgivingDecorationsActive = initialSeason == "Thanksgiving";
            _evolutionApiService.SeasonalDecorationsChanged += SeasonalDecorationsChanged;
            // One regional tracking loop feeds both the map and Mumble.
            _positionCoordinator = new CurrentPlayerPositionCoordinator(_evolutionApiService);
            try
            {
                MumbleAudioDeviceService.PrepareManagedVoiceForAppLaunch(_settingsService);
            }
            catch (Exception exception)
            {
                // Voice calibration must never prevent the Companion from opening.
                Debug.WriteLine($"[Voice] Could not restore audio devices before voice connection: {exception.GetType().Name}");
            }
            _voiceControlService = new VoiceControlService(_settingsService);
            _voiceControlService.Start();
            _deafenOverlayService = new DeafenOverlayService(_voiceControlService, _settingsService);
            _mumblePositionPublisher = new MumblePositionPublisher(_evolutionApiService, _positionCoordinator, _authSession, _settingsService);
            _mumblePositionPublisher.Start();
            // Fire-and-forget; the method catches its own exceptions.
            _ = RestoreVoiceAfterLaunchAsync();
            _statusTimer.Interval = TimeSpan.FromSeconds(3);
            _statusTimer.Tick += StatusTimer_Tick;
            _statusTimer.Start();
            // Runs the first refresh now rather than waiting for the first 3-second tick.
            _ = RefreshShellStatusAsync();

            _mapViewModel = new MapViewModel(_evolutionApiService, _positionCoordinator, _settingsService, _authSession.IsAdmin, _authSession);
            _overlayHotkeyService = new OverlayHotkeyService(_mapViewModel, _voiceControlService);
            _overlayHotkeyService.Apply(_settingsService.Settings);
            // Evaluated at call time, so later authentication or role changes apply without
            // reassigning.
            _bulletinBoard.Preview.AdminAccess = () => _authSession.IsAuthenticated && _authSession.IsAdmin;
            if (!IsBulletinDemo) _bulletinBoard.Connect(_evolutionApiService);
            // Each tick refreshes only while the session is authenticated; unauthenticated ticks
            // do nothing.
            _bulletinTimer.Tick += async (_, _) => { if (_authSession.IsAuthenticated) await _bulletinBoard.Preview.RefreshServerAsync(); };
            if (!IsBulletinDemo)
            {
                _bulletinTimer.Start();
                if (_authSession.IsAuthenticated) _ = _bulletinBoard.Preview.RefreshServerAsync();
            }
            _authSession.PermissionsChanged += PermissionsChanged;
            // In preview mode the board is shown but never connected, and its timer never starts.
            CurrentView = IsBulletinDemo ? _bulletinBoard : _mapViewModel;
            // A saved preference may be applied by Settings, but it must never
            // turn the Companion into an account landing page on launch.
            _ = Services.AppThemeSelection.RestoreAsync(_evolutionApiService, _authSession);
        }

        [RelayCommand]
        private Task CheckForUpdatesAsync() => CheckForUpdatesCoreAsync(false);

        public Task CheckForUpdatesOnLaunchAsync() => CheckForUpdatesCoreAsync(true);

        /// <summary>
        /// automaticCheck separates the launch check from a user click. Example: clicking while the
        /// launch check is running returns at once and the click does nothing. The finally block
        /// clears the flag even if the update service throws.
        /// </summary>
        private async Task CheckForUpdatesCoreAsync(bool automaticCheck)
        {
            if (Interlocked.Exchange(ref _updateCheckActive, 1) != 0) return;
            try
            {
                await _updateService.CheckDownloadAndApplyAsync(
                    status => UpdateStatus = status,
                    _confirmUpdateAsync,
                    PrepareForUpdate,
                    automaticCheck);
            }
            finally
            {
                Volatile.Write(ref _updateCheckActive, 0);
            }
        }

        private async Task RestoreVoiceAfterLaunchAsync()
        {
            try
            {
                // Let LocalSystem register the refreshed Mumble bridge before
                // the publisher sends its first local Link request.
                await Task.Delay(TimeSpan.FromSeconds(2));
                // Skips the connect if the view model was disposed during the 2-second wait.
                if (!_disposed) await _mumblePositionPublisher.ConnectVoiceAsync();
            }
            catch (Exception exception)
            {
                Debug.WriteLine($"[Voice] Automatic startup reconnect failed: {exception.GetType().Name}");
            }
        }
        [RelayCommand]
        private void ShowCollection()
        {
            // Collection, Store, Black Market, Redeem, Settings and hub pages are built fresh on
            // each visit; the map and bulletin board reuse one instance.
            CurrentView = new CollectionViewModel(_evolutionApiService);
        }

        [RelayCommand]
        private void ShowMyDinosaurs()
        {
            CurrentView = new MyDinosaursViewModel(_evolutionApiService, _authSession);
        }

        [RelayCommand]
        private void ShowMap()
        {
            CurrentView = _mapViewModel;
        }

        [RelayCommand]
        private void ShowBlackMarket()
        {
            CurrentView = new BlackMarketViewModel(_evolutionApiService);
        }

        [RelayCommand]
        private void ShowBulletinBoard()
        {
            // IsBulletinPreviewAvailable is constant true, so this always switches.
            if (IsBulletinPreviewAvailable) CurrentView = _bulletinBoard;
        }

        [RelayCommand]
        private void ShowStore()
        {
            CurrentView = new StoreViewModel(_evolutionApiService);
        }

        [RelayCommand]
        private void ShowRedeem()
        {
            CurrentView = new RedeemViewModel(_evolutionApiService);
        }

        [RelayCommand]
        private void ShowSettings()
        {
            CurrentView = new SettingsViewModel(_settingsService, _overlayHotkeyService, _voiceControlService, _mumblePositionPublisher, _evolutionApiService, _authSession);
        }

        [RelayCommand]
        private void ShowAdminControl()
        {
            // The command is silently ignored for non-admins, as the owner page is for non-owners.
            if (!IsAdmin) return;
            CurrentView = new AdminControlViewModel(_evolutionApiService);
        }

        [RelayCommand]
        private void ShowOwnerManagement()
        {
            if (!IsOwner) return;
            CurrentView = new OwnerManagementViewModel(_evolutionApiService, _authSession);
        }

        private void PermissionsChanged(object? sender, EventArgs e)
        {
            // PermissionsChanged may be raised off the UI thread, so the refresh is posted there
            // when needed.
            if (Dispatcher.UIThread.CheckAccess()) RefreshPermissions();
            else Dispatcher.UIThread.Post(RefreshPermissions);
        }

        /// <summary>
        /// Clears the bulletin server session, re-announces the role flags, updates the map, and
        /// sends the user back to the map if the current hub page is no longer permitted.
        /// </summary>
        private void RefreshPermissions()
        {
            if (_disposed) return;
            _bulletinBoard.Preview.ClearServerSession();
            OnPropertyChanged(nameof(IsOwner));
            OnPropertyChanged(nameof(IsAdmin));
            _mapViewModel.UpdatePermissions(IsAdmin);
            if ((CurrentView is OwnerManagementViewModel && !IsOwner) || (CurrentView is AdminControlViewModel && !IsAdmin))
                CurrentView = _mapViewModel;
        }

        public void Dispose()
        {
            // Repeat calls return at once; event handlers are removed first so late callbacks find
            // _disposed already set.
            if (_disposed) return;
            _disposed = true;
            _evolutionApiService.SeasonalDecorationsChanged -= SeasonalDecorationsChanged;
            _bulletinTimer.Stop();
            _authSession.PermissionsChanged -= PermissionsChanged;
            // Only the page currently shown is disposed here; other pages were disposed as they
            // were replaced.
            if (CurrentView is IDisposable disposableView)
                disposableView.Dispose();
            _statusTimer.Stop();
            _statusTimer.Tick -= StatusTimer_Tick;
            _overlayHotkeyService.Dispose();
            _mumblePositionPublisher.Dispose();
            _voiceControlService.Dispose();
            _deafenOverlayService.Dispose();
        }

        private void SeasonalDecorationsChanged(SeasonalDecorationSettings settings)
        {
            // The event may fire on any thread; applying on the UI thread keeps the revision check
            // and property updates on one thread.
            Dispatcher.UIThread.Post(() => ApplySeasonalDecorations(settings));
        }

        private void ApplySeasonalDecorations(SeasonalDecorationSettings settings)
        {
            // Example: after revision 5 is applied, a push with revision 4 is ignored, while
            // another push with revision 5 is re-applied.
            if (_disposed || !DecorationSeasons.IsValid(settings.Season) || settings.Revision < _seasonalRevision)
                return;
            _seasonalRevision = settings.Revision;
            _hasSeasonalSettings = true;
            HalloweenDecorationsActive = settings.Season == "Halloween";
            ThanksgivingDecorationsActive = settings.Season == "Thanksgiving";
            // Settings are written only when the season actually changes; a failed save is
            // swallowed and the shown decoration stays.
            if (_settingsService.Settings.LastSeasonalDecoration == settings.Season) return;
            _settingsService.Settings.LastSeasonalDecoration = settings.Season;
            try { _settingsService.Save(); }
            catch (Exception) { /* The displayed decoration remains authoritative. */ }
        }

        /// <summary>
        /// The timer fires every 3 seconds; a tick that lands during a running refresh returns
        /// early through the guard.
        /// </summary>
        private async void StatusTimer_Tick(object? sender, EventArgs e)
        {
            await RefreshShellStatusAsync();
        }

        /// <summary>
        /// Runs three cadences on one timer. Example: a refresh at t=0 does everything, t=3 only
        /// game and health, t=15 adds the player count, and t=30 adds seasonal decorations again.
        /// </summary>
        private async Task RefreshShellStatusAsync()
        {
            if (Interlocked.Exchange(ref _statusRefreshActive, 1) != 0) return;
            try
            {
                if (!_disposed && DateTime.UtcNow >= _nextSeasonalRefresh)
                {
                    // The next deadline is set before awaiting, so a slow request does not shift
                    // the 30-second cadence.
                    _nextSeasonalRefresh = DateTime.UtcNow.AddSeconds(30);
                    var seasonal = await _evolutionApiService.GetSeasonalDecorationsAsync();
                    // A successful fetch is not applied here; decorations change only through
                    // ApplySeasonalDecorations. On failure, only Halloween is recomputed, and only
                    // if no season was ever known.
                    if (!_disposed && !seasonal.Succeeded && !_hasSeasonalSettings)
                        HalloweenDecorationsActive = HalloweenDecorationSchedule.IsActiveAt(DateTimeOffset.UtcNow);
                }

                if (!_disposed && DateTime.UtcNow >= _nextPlayerCountRefresh)
                {
                    _nextPlayerCountRefresh = DateTime.UtcNow.AddSeconds(15);
                    SkinApiResult<Evolution.Shared.Models.OwnerServerStatus> result = await _evolutionApiService.GetServerPlayerCountAsync();
                    if (!_disposed)
                    {
                        // Shows "Unavailable" if the call failed, the game feed is down, or the
                        // count is null; a count of 42 shows "42".
                        ServerPlayerCount = result.Succeeded && result.Value?.GameFeedAvailable == true
                            ? result.Value.PlayerCount?.ToString() ?? "Unavailable"
                            : "Unavailable";
                    }
                }

                // Game and health status are written without a disposal check and update on every
                // refresh.
                GameStatus = _gameDetectionService.IsGameRunning() ? "Running" : "Not running";
                bool healthy = await _evolutionApiService.IsHealthyAsync();
                CompanionStatus = healthy ? "Connected" : "Reconnecting...";
            }
            finally
            {
                Volatile.Write(ref _statusRefreshActive, 0);
            }
        }

        partial void OnCurrentViewChanging(ViewModelBase value)
        {
            // Disposes the outgoing page only when a different instance replaces it; reassigning
            // the same instance leaves it alone.
            if (CurrentView is IDisposable disposableView && !ReferenceEquals(CurrentView, value))
                disposableView.Dispose();
        }

        partial void OnCurrentViewChanged(ViewModelBase value)
        {
            // Each Is*Active property is computed from CurrentView, so bindings only update when
            // these notifications are raised.
            OnPropertyChanged(nameof(IsMapActive));
            OnPropertyChanged(nameof(IsStoreActive));
            OnPropertyChanged(nameof(IsBlackMarketActive));
            OnPropertyChanged(nameof(IsBulletinBoardActive));
            OnPropertyChanged(nameof(IsCollectionActive));
            OnPropertyChanged(nameof(IsDinoStorageActive));
            OnPropertyChanged(nameof(IsRedeemActive));
            OnPropertyChanged(nameof(IsSettingsActive));
            OnPropertyChanged(nameof(IsAdminHubActive));
            OnPropertyChanged(nameof(IsOwnerHubActive));
        }
    }
}
