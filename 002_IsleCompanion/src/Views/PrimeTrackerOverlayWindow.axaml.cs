/*
 * Shows an always-available overlay that polls the live player position every two seconds, checks
 * it against migration, patrol and sanctuary zones loaded from a bundled JSON asset, and merges
 * that local progress with prime-condition flags fetched from the game. Progress lives in static
 * fields shared by every window instance and is written to a JSON file under local application
 * data, loaded once per process. A new life from PrimeTrackerLife, a death, ResetForDeployment, or
 * the game withdrawing a zone condition clears progress. A reset generation counter lets each open
 * window drop its cached game status after any reset.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Text.Json;
using IsleCompanion.Models;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class PrimeTrackerOverlayWindow : Window
{
    // Prime conditions and victory progress survive Isle client restarts on this computer until reset.
    private static readonly string StateFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "EvolutionCompanion", "prime-tracker-state.json");
    /// <summary>
    /// Visited zone ids, matched case-insensitively against ZoneShape.Id; static so progress
    /// outlives a closed window.
    /// </summary>
    private static readonly HashSet<string> VisitedMigrationZones = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> VisitedPatrolZones = new(StringComparer.OrdinalIgnoreCase);
    private static bool _visitedSanctuary;
    /// <summary>
    /// Fertility and avoided muscle spasms start true and are reset to true, so they count as met
    /// whenever the game status is online and has not cleared them.
    /// </summary>
    private static bool _fertile = true;
    private static bool _avoidedMuscleSpasms = true;
    private static bool _bornFromEgg;
    private static bool _perfectDiet;
    private static bool _massMigration;
    private static bool _raisedChildren;
    private static bool _speciesCredit;
    /// <summary>
    /// Guards EnsureStateLoaded so the file is read at most once per process.
    /// </summary>
    private static bool _stateLoaded;
    /// <summary>
    /// Identity of the last tracked life; a differing life from the next position can trigger a
    /// full progress reset.
    /// </summary>
    private static PrimeTrackerLife? _lastLife;
    /// <summary>
    /// Incremented by every ResetPrimeProgress; each window compares it with
    /// _observedResetGeneration to notice resets made elsewhere, including during an awaited load.
    /// </summary>
    private static long _resetGeneration;
    /// <summary>
    /// Positions whose UpdatedUtc is at or before this moment are ignored, so a snapshot taken
    /// before ResetForDeployment cannot immediately restore life or zone progress.
    /// </summary>
    private static DateTimeOffset _resetUtc = DateTimeOffset.MinValue;
    private long _observedResetGeneration;
    private readonly MapViewModel _viewModel;
    private readonly GatewayMapConverter _converter = new();
    private readonly DispatcherTimer _positionTimer = new();
    private readonly List<ZoneShape> _migrationZones = [];
    private readonly List<ZoneShape> _patrolZones = [];
    private readonly List<ZoneShape> _sanctuaryZones = [];
    private DateTimeOffset _lastPrimeRefreshUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Int flag switched with Interlocked so overlapping timer ticks skip instead of running two
    /// updates at once.
    /// </summary>
    private int _positionUpdateActive;
    private bool _detailsExpanded;
    /// <summary>
    /// Zone coordinates use a 1000 by 1003 space while the converter returns 1920 by 1923 map
    /// pixels; a map point (960, 961.5) scales to (500, 501.5).
    /// </summary>
    private const double SourceWidth = 1000d;
    private const double SourceHeight = 1003d;
    private const double MapWidth = 1920d;
    private const double MapHeight = 1923d;
    private Evolution.Shared.Map.PrimeConditionStatus? _primeStatus;
    private const double CollapsedHeight = 124d;
    private const double ExpandedHeight = 462d;
    /// <summary>
    /// Per window, so a single death resets progress once rather than on every tick while health
    /// stays at zero.
    /// </summary>
    private bool _deathResetApplied;
    /// <summary>
    /// After a reset, zones the player is standing in are not credited until the player has left
    /// every zone of that kind.
    /// </summary>
    private static bool _waitForMigrationZoneExitAfterReset;
    private static bool _waitForPatrolZoneExitAfterReset;

    /// <summary>
    /// Zones and saved state must be loaded before RemoveObsoleteZoneProgress, which validates
    /// saved ids against the loaded zones; polling starts only once the window opens.
    /// </summary>
    public PrimeTrackerOverlayWindow(MapViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        LoadZones();
        EnsureStateLoaded();
        RemoveObsoleteZoneProgress();
        RefreshDisplay();
        _positionTimer.Interval = TimeSpan.FromSeconds(2);
        _positionTimer.Tick += PositionTimer_Tick;
        Opened += PrimeTrackerOverlayWindow_Opened;
        Closed += PrimeTrackerOverlayWindow_Closed;
    }

    /// <summary>
    /// Drops saved visit ids that no longer match any zone in the asset, and saves only when
    /// something was actually removed.
    /// </summary>
    private void RemoveObsoleteZoneProgress()
    {
        var validMigrationIds = _migrationZones.Select(zone => zone.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var validPatrolIds = _patrolZones.Select(zone => zone.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var migrationChanged = VisitedMigrationZones.RemoveWhere(id => !validMigrationIds.Contains(id)) > 0;
        var patrolChanged = VisitedPatrolZones.RemoveWhere(id => !validPatrolIds.Contains(id)) > 0;
        if (migrationChanged || patrolChanged) SaveState();
    }

    /// <summary>
    /// Runs one update immediately so the window does not sit blank for the first two-second
    /// interval.
    /// </summary>
    private async void PrimeTrackerOverlayWindow_Opened(object? sender, EventArgs e)
    {
        await UpdateProgressOnceAsync();
        _positionTimer.Start();
    }

    private void PrimeTrackerOverlayWindow_Closed(object? sender, EventArgs e)
    {
        // Detaching the handler stops a closed window from reacting to a tick already queued.
        _positionTimer.Stop();
        _positionTimer.Tick -= PositionTimer_Tick;
    }

    private async void PositionTimer_Tick(object? sender, EventArgs e)
    {
        await UpdateProgressOnceAsync();
    }

    private async Task UpdateProgressOnceAsync()
    {
        // An update can span several awaited loads plus retry delays, so a tick that finds one
        // running returns without doing anything.
        if (Interlocked.Exchange(ref _positionUpdateActive, 1) != 0) return;
        try { await UpdateProgressAsync(); }
        finally { Volatile.Write(ref _positionUpdateActive, 0); }
    }

    private async Task UpdateProgressAsync()
    {
        try
        {
            RefreshDisplay();
            var position = await _viewModel.LoadCurrentPlayerAsync();
            // Rejects missing positions, snapshots older than 30 seconds, growth that is not
            // finite or outside 0 to 1, and an empty species, showing placeholders and recording
            // no progress.
            if (position is null || DateTimeOffset.UtcNow - position.UpdatedUtc > TimeSpan.FromSeconds(30) || !double.IsFinite(position.Growth) || position.Growth < 0 || position.Growth > 1 || string.IsNullOrWhiteSpace(position.DinosaurSpecies))
            {
                StatusText.Text = "Waiting for live position...";
                GrowthPercentText.Text = "--%";
                HealthPercentText.Text = "--%";
                return;
            }
            if (position.UpdatedUtc <= _resetUtc) return;
            var life = PrimeTrackerLife.From(position);
            // A null _lastLife also counts as a new life, so the first valid position without a
            // saved life starts from cleared progress.
            if (_lastLife is null || life.StartsNewLife(_lastLife))
            {
                ResetPrimeProgress();
            }
            var lifeChanged = life != _lastLife;
            _lastLife = life;
            if (lifeChanged) SaveState();
            // Clears this window's cached game status if a reset just happened, so old game flags
            // are not shown against the fresh progress.
            SynchronizeReset();
            var growthPercent = Math.Clamp(position.Growth * 100, 0, 100);
            var healthPercent = Math.Clamp(position.Health * 100, 0, 100);
            GrowthPercentText.Text = $"{growthPercent:0}%";
            HealthPercentText.Text = $"{healthPercent:0}%";
            // Health at or below zero resets once per death; _deathResetApplied is cleared only
            // after a tick with positive health.
            if (position.Health <= 0)
            {
                if (!_deathResetApplied) { ResetPrimeProgress(); _deathResetApplied = true; }
                StatusText.Text = "Dinosaur died. Prime progress reset.";
                RefreshDisplay();
                return;
            }
            _deathResetApplied = false;
            var mapPosition = _converter.Convert(position.GameX, position.GameY);
            var sourcePoint = new Point(mapPosition.X * SourceWidth / MapWidth, mapPosition.Y * SourceHeight / MapHeight);
            var zoneProgressChanged = false;
            var activeMigrationZones = _migrationZones.Where(zone => zone.Contains(sourcePoint)).ToArray();
            var activePatrolZones = _patrolZones.Where(zone => zone.Contains(sourcePoint)).ToArray();
            // While waiting, nothing is credited; the flag clears on the first tick outside all
            // migration zones, and that change is saved so the wait survives restarts.
            if (_waitForMigrationZoneExitAfterReset)
            {
                if (activeMigrationZones.Length == 0)
                {
                    _waitForMigrationZoneExitAfterReset = false;
                    zoneProgressChanged = true;
                }
            }
            else
            {
                foreach (var zone in activeMigrationZones) zoneProgressChanged |= VisitedMigrationZones.Add(zone.Id);
            }
            if (_waitForPatrolZoneExitAfterReset)
            {
                if (activePatrolZones.Length == 0)
                {
                    _waitForPatrolZoneExitAfterReset = false;
                    zoneProgressChanged = true;
                }
            }
            else
            {
                foreach (var zone in activePatrolZones) zoneProgressChanged |= VisitedPatrolZones.Add(zone.Id);
            }
            // The sanctuary has no exit wait and is recorded at most once per life.
            if (!_visitedSanctuary && _sanctuaryZones.Any(zone => zone.Contains(sourcePoint)))
            {
                _visitedSanctuary = true;
                zoneProgressChanged = true;
            }
            if (zoneProgressChanged) SaveState();
            // Game conditions are fetched at most every 10 seconds; after a failed fetch the
            // timestamp is set 8 seconds back, so the next attempt comes about 2 seconds later,
            // roughly the next tick.
            if (DateTimeOffset.UtcNow - _lastPrimeRefreshUtc >= TimeSpan.FromSeconds(10))
            {
                _lastPrimeRefreshUtc = DateTimeOffset.UtcNow;
                var primeStatus = await LoadPrimeConditionsWithRetryAsync();
                // At least ten entries are required because ApplyGamePrimeStatus reads indices 0
                // through 9.
                if (primeStatus?.Conditions is { Length: >= 10 })
                    ApplyGamePrimeStatus(primeStatus);
                else
                    _lastPrimeRefreshUtc = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(8);
            }
            StatusText.Text = "Tracking " + position.DinosaurSpecies;
            RefreshDisplay();
        }
        catch
        {
            StatusText.Text = "Reconnecting to live position...";
        }
    }

    /// <summary>
    /// Tries up to three times with 750 ms between attempts; if a reset happens during a load, the
    /// result belongs to the old life, so it is discarded and null returned.
    /// </summary>
    private async Task<Evolution.Shared.Map.PrimeConditionStatus?> LoadPrimeConditionsWithRetryAsync()
    {
        var generation = _resetGeneration;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var status = await _viewModel.LoadPrimeConditionsAsync();
            if (generation != _resetGeneration) { SynchronizeReset(); return null; }
            if (status?.Conditions is { Length: >= 10 }) return status;
            if (attempt < 2) await Task.Delay(TimeSpan.FromMilliseconds(750));
        }
        return null;
    }

    /// <summary>
    /// Game status counts as online only with at least ten conditions updated within 30 seconds.
    /// Game confirmation overrides local counts, which are capped at 2 and 4: one visited migration
    /// zone without confirmation shows Migration Zones 1 / 2, not complete.
    /// </summary>
    private void RefreshDisplay()
    {
        SynchronizeReset();
        var gameStatusOnline = _primeStatus?.Conditions is { Length: >= 10 } &&
                               DateTimeOffset.UtcNow - _primeStatus.UpdatedUtc <= TimeSpan.FromSeconds(30);
        var gameMigrationComplete = gameStatusOnline && _primeStatus!.Conditions[4];
        var gamePatrolComplete = gameStatusOnline && _primeStatus!.Conditions[5];
        var gameFertile = gameStatusOnline && _fertile;
        var gameNoMuscleSpasms = gameStatusOnline && _avoidedMuscleSpasms;
        var migrationCount = gameMigrationComplete ? 2 : Math.Min(VisitedMigrationZones.Count, 2);
        var patrolCount = gamePatrolComplete ? 4 : Math.Min(VisitedPatrolZones.Count, 4);
        var migrationComplete = gameMigrationComplete || migrationCount >= 2;
        var patrolComplete = gamePatrolComplete || patrolCount >= 4;
        var completed = (_visitedSanctuary ? 1 : 0) + (migrationComplete ? 1 : 0) + (patrolComplete ? 1 : 0) + (_bornFromEgg ? 1 : 0) + (_perfectDiet ? 1 : 0) + (_massMigration ? 1 : 0) + (gameFertile ? 1 : 0) + (gameNoMuscleSpasms ? 1 : 0);
        MigrationConditionText.Text = $"Migration Zones {migrationCount} / 2" + (gameMigrationComplete ? " (game confirmed)" : string.Empty);
        PatrolConditionText.Text = $"Patrol Zones {patrolCount} / 4" + (gamePatrolComplete ? " (game confirmed)" : string.Empty);
        SetConditionAppearance(SanctuaryConditionText, _visitedSanctuary);
        SetConditionAppearance(MigrationConditionText, migrationComplete);
        SetConditionAppearance(PatrolConditionText, patrolComplete);
        SetConditionAppearance(EggConditionText, _bornFromEgg);
        SetConditionAppearance(DietConditionText, _perfectDiet);
        SetConditionAppearance(MassMigrationConditionText, _massMigration);
        // Fertility and muscle spasms are marked failed only while the game status is online and
        // the game has cleared the flag.
        SetConditionAppearance(FertileConditionText, gameFertile, gameStatusOnline && !_fertile);
        SetConditionAppearance(MuscleConditionText, gameNoMuscleSpasms, gameStatusOnline && !_avoidedMuscleSpasms);
        // PRIME CONFIRMED appears only when fresh game status reports IsEligiblePrime; otherwise
        // the count of satisfied conditions is shown.
        ProgressText.Text = gameStatusOnline && _primeStatus!.IsEligiblePrime ? "PRIME CONFIRMED" : $"{completed} / 5 game confirmed";
    }

    /// <summary>
    /// A failed condition takes the red style even when complete is also true; complete gets an
    /// orange glow, and neither state gets plain text with no effect.
    /// </summary>
    private static void SetConditionAppearance(TextBlock text, bool complete, bool failed = false)
    {
        text.Foreground = Avalonia.Media.Brush.Parse(failed ? "#FF5C67" : (complete ? "#FF8A24" : "#E7E9EC"));
        text.FontWeight = complete || failed ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
        text.Effect = complete ? new Avalonia.Media.DropShadowEffect { Color = Avalonia.Media.Color.Parse("#FF8A24"), BlurRadius = 7, Opacity = .8, OffsetX = 0, OffsetY = 0 } : failed ? new Avalonia.Media.DropShadowEffect { Color = Avalonia.Media.Color.Parse("#FF3344"), BlurRadius = 4, Opacity = .55, OffsetX = 0, OffsetY = 0 } : null;
    }

    /// <summary>
    /// When the game previously reported migration (index 4) or patrol (index 5) done and now does
    /// not, local visits are cleared and the exit wait is armed so progress rebuilds from the
    /// game's reset. Indices 4 and 5 are not copied to fields; RefreshDisplay reads them from
    /// _primeStatus.
    /// </summary>
    private void ApplyGamePrimeStatus(Evolution.Shared.Map.PrimeConditionStatus status)
    {
        var previous = _primeStatus?.Conditions;
        if (previous is { Length: >= 10 })
        {
            if (previous[4] && !status.Conditions[4]) { VisitedMigrationZones.Clear(); _waitForMigrationZoneExitAfterReset = true; }
            if (previous[5] && !status.Conditions[5]) { VisitedPatrolZones.Clear(); _waitForPatrolZoneExitAfterReset = true; }
        }
        _primeStatus = status;
        _visitedSanctuary = status.Conditions[0];
        _bornFromEgg = status.Conditions[1];
        _perfectDiet = status.Conditions[2];
        _massMigration = status.Conditions[3];
        _fertile = status.Conditions[6];
        _avoidedMuscleSpasms = status.Conditions[7];
        _raisedChildren = status.Conditions[8];
        _speciesCredit = status.Conditions[9];
        SaveState();
    }

    /// <summary>
    /// Toggling resizes the window between the collapsed and expanded heights so the details panel
    /// fits.
    /// </summary>
    private void DetailsToggleButton_Click(object? sender, RoutedEventArgs e)
    {
        _detailsExpanded = !_detailsExpanded;
        DetailsPanel.IsVisible = _detailsExpanded;
        DetailsToggleButton.Content = _detailsExpanded ? "Hide Prime Conditions  ▲" : "Show Prime Conditions  ▼";
        Height = _detailsExpanded ? ExpandedHeight : CollapsedHeight;
    }

    /// <summary>
    /// Static so it can run with no window open; clearing _lastLife makes the next valid position
    /// start a new life, and _resetUtc rejects snapshots taken before this call.
    /// </summary>
    public static void ResetForDeployment()
    {
        EnsureStateLoaded();
        ResetPrimeProgress();
        _lastLife = null;
        _resetUtc = DateTimeOffset.UtcNow;
        SaveState();
    }

    /// <summary>
    /// Runs at most once per generation change, and clearing _lastPrimeRefreshUtc forces a
    /// game-status fetch on the next update.
    /// </summary>
    private void SynchronizeReset()
    {
        if (_observedResetGeneration == _resetGeneration) return;
        _observedResetGeneration = _resetGeneration;
        _primeStatus = null;
        _lastPrimeRefreshUtc = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Both exit waits are armed so a zone occupied at reset time is not credited instantly; the
    /// generation bump tells every window to drop cached game status.
    /// </summary>
    private static void ResetPrimeProgress()
    {
        VisitedMigrationZones.Clear();
        VisitedPatrolZones.Clear();
        _visitedSanctuary = false;
        _bornFromEgg = false;
        _perfectDiet = false;
        _massMigration = false;
        _fertile = true;
        _avoidedMuscleSpasms = true;
        _raisedChildren = false;
        _speciesCredit = false;
        _resetGeneration++;
        _waitForMigrationZoneExitAfterReset = true;
        _waitForPatrolZoneExitAfterReset = true;
        SaveState();
    }

    /// <summary>
    /// _stateLoaded is set before reading, so a missing, unreadable or pre-version-4 file is not
    /// retried and in-memory defaults stand.
    /// </summary>
    private static void EnsureStateLoaded()
    {
        if (_stateLoaded) return;
        _stateLoaded = true;
        try
        {
            if (!File.Exists(StateFilePath)) return;
            var state = JsonSerializer.Deserialize<PrimeTrackerState>(File.ReadAllText(StateFilePath));
            if (state is null) return;
            if (state.Version < 4) return;
            _lastLife = state.LastLife;
            _resetUtc = state.ResetUtc;
            // Null arrays from the file are treated as empty; UnionWith keeps any ids already in
            // the sets.
            VisitedMigrationZones.UnionWith(state.VisitedMigrationZones ?? []);
            VisitedPatrolZones.UnionWith(state.VisitedPatrolZones ?? []);
            _visitedSanctuary = state.VisitedSanctuary;
            _bornFromEgg = state.BornFromEgg;
            _perfectDiet = state.PerfectDiet;
            _massMigration = state.MassMigration;
            _fertile = state.Version >= 2 ? state.Fertile : true;
            _avoidedMuscleSpasms = state.Version >= 2 ? state.AvoidedMuscleSpasms : true;
            _waitForMigrationZoneExitAfterReset = state.Version >= 3 && state.WaitForMigrationZoneExitAfterReset;
            _waitForPatrolZoneExitAfterReset = state.Version >= 3 && state.WaitForPatrolZoneExitAfterReset;
        }
        catch
        {
            // Start with a fresh local log if the state file cannot be read.
        }
    }

    /// <summary>
    /// Always writes version 4 with every tracked field; any failure is swallowed, so the on-disk
    /// file can lag behind memory.
    /// </summary>
    private static void SaveState()
    {
        try
        {
            var directory = Path.GetDirectoryName(StateFilePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var state = new PrimeTrackerState
            {
                Version = 4, LastLife = _lastLife, ResetUtc = _resetUtc,
                VisitedMigrationZones = VisitedMigrationZones.ToArray(),
                VisitedPatrolZones = VisitedPatrolZones.ToArray(),
                VisitedSanctuary = _visitedSanctuary,
                BornFromEgg = _bornFromEgg, PerfectDiet = _perfectDiet, MassMigration = _massMigration,
                Fertile = _fertile, AvoidedMuscleSpasms = _avoidedMuscleSpasms,
                WaitForMigrationZoneExitAfterReset = _waitForMigrationZoneExitAfterReset,
                WaitForPatrolZoneExitAfterReset = _waitForPatrolZoneExitAfterReset
            };
            File.WriteAllText(StateFilePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // The overlay should remain usable even if local history cannot be saved.
        }
    }

    /// <summary>
    /// Serialized shape of the state file; Version lets EnsureStateLoaded ignore files older than
    /// version 4.
    /// </summary>
    private sealed class PrimeTrackerState { public int Version { get; set; } public PrimeTrackerLife? LastLife { get; set; } public DateTimeOffset ResetUtc { get; set; } public string[]? VisitedMigrationZones { get; set; } public string[]? VisitedPatrolZones { get; set; } public bool VisitedSanctuary { get; set; } public bool BornFromEgg { get; set; } public bool PerfectDiet { get; set; } public bool MassMigration { get; set; } public bool Fertile { get; set; } public bool AvoidedMuscleSpasms { get; set; } public bool WaitForMigrationZoneExitAfterReset { get; set; } public bool WaitForPatrolZoneExitAfterReset { get; set; } }
    /// <summary>
    /// One zone from the asset: type "c" is a circle using Center and Radius, type "p" a polygon
    /// using Points; any other type never contains a point.
    /// </summary>
    private sealed class ZoneShape
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public Point Center { get; set; }
        public double Radius { get; set; }
        public Point[] Points { get; set; } = Array.Empty<Point>();

        public bool Contains(Point point)
        {
            // Compares squared distances to skip a square root; centre (100,100), radius 10 and
            // point (106,108) give 36 + 64 = 100, which counts as inside because the boundary is
            // included.
            if (Type == "c")
            {
                var x = point.X - Center.X;
                var y = point.Y - Center.Y;
                return x * x + y * y <= Radius * Radius;
            }
            // Even-odd ray casting: each polygon edge crossed by a horizontal ray to the right of
            // the point flips inside; fewer than three points cannot enclose anything.
            if (Points.Length < 3) return false;
            var inside = false;
            for (int i = 0, j = Points.Length - 1; i < Points.Length; j = i++)
            {
                // The first test makes the edge straddle the point's Y, which also guarantees the
                // two Y values differ, so the division never divides by zero.
                if ((Points[i].Y > point.Y) != (Points[j].Y > point.Y) && point.X < (Points[j].X - Points[i].X) * (point.Y - Points[i].Y) / (Points[j].Y - Points[i].Y) + Points[i].X)
                    inside = !inside;
            }
            return inside;
        }
    }

    /// <summary>
    /// GetProperty throws if any of the three groups is missing, which makes the constructor fail.
    /// </summary>
    private void LoadZones()
    {
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://IsleCompanion/Assets/Maps/GatewayZones.json"));
        using var document = JsonDocument.Parse(stream);
        LoadGroup(document.RootElement.GetProperty("migration"), _migrationZones);
        LoadGroup(document.RootElement.GetProperty("patrol"), _patrolZones);
        LoadGroup(document.RootElement.GetProperty("sanctuary"), _sanctuaryZones);
    }

    /// <summary>
    /// Reads each entry's id "g", name "n" and type "t"; circles need x, y and r, and polygons need
    /// a string of space-separated "x,y" pairs parsed with the invariant culture.
    /// </summary>
    private static void LoadGroup(JsonElement group, List<ZoneShape> destination)
    {
        foreach (var entry in group.EnumerateArray())
        {
            var zone = new ZoneShape
            {
                Id = entry.TryGetProperty("g", out var id) ? id.GetString() ?? string.Empty : string.Empty,
                Name = entry.GetProperty("n").GetString() ?? "Unknown zone",
                Type = entry.GetProperty("t").GetString() ?? string.Empty
            };
            // The fallback id combines name and list position, for example "Lake:3", so reordering
            // the asset changes which saved visits match.
            if (string.IsNullOrWhiteSpace(zone.Id)) zone.Id = zone.Name + ":" + destination.Count;
            if (zone.Type == "c")
            {
                zone.Center = new Point(entry.GetProperty("x").GetDouble(), entry.GetProperty("y").GetDouble());
                zone.Radius = entry.GetProperty("r").GetDouble();
            }
            else if (zone.Type == "p")
            {
                // Pairs without exactly two parts are skipped, but a non-numeric part makes
                // double.Parse throw.
                zone.Points = (entry.GetProperty("p").GetString() ?? string.Empty)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => value.Split(','))
                    .Where(parts => parts.Length == 2)
                    .Select(parts => new Point(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)))
                    .ToArray();
            }
            destination.Add(zone);
        }
    }

    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag from the header.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
