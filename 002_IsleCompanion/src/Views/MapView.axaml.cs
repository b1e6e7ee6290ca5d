/*
 * Shows a pannable, zoomable map with the player's own marker, a waypoint, colored markers for
 * other players filtered by species (admin only), and zone shapes read from a JSON asset. Zoom and
 * pan live in _zoomLevel, _offsetX and _offsetY; every change goes through ApplyTransform, which
 * moves the map content, counter-scales the markers and copies the state into the view model.
 * Loading restores or fits the view once layout has run, performs one update, then starts a
 * five-second refresh timer. Unloading stops the timer and bumps a generation counter so that load
 * work still awaiting is dropped, and an interlocked flag stops updates from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Evolution.Shared.Map;
using IsleCompanion.Models;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class MapView : UserControl
{
    /// <summary>
    /// On-screen width and height of the waypoint marker; half of it is subtracted so the marker's
    /// center sits on the chosen point.
    /// </summary>
    private const double WaypointSize = 12.0;
    private const double ZoomStepPercent = 20.0;
    /// <summary>
    /// Zone coordinates in the JSON use this source size and are scaled onto the map canvas size:
    /// 1920/1000 = 1.92 horizontally and 1923/1003 ≈ 1.917 vertically.
    /// </summary>
    private const double ZoneSourceWidth = 1000.0;
    private const double ZoneSourceHeight = 1003.0;
    private const double ZoneMapWidth = 1920.0;
    private const double ZoneMapHeight = 1923.0;

    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _translate = new();
    private readonly TransformGroup _transformGroup = new();
    private readonly DispatcherTimer _playerUpdateTimer = new();
    /// <summary>
    /// An int so Interlocked can flip it: 1 while an update runs, 0 otherwise.
    /// </summary>
    private int _mapUpdateActive;
    /// <summary>
    /// Raised on every load and unload; async continuations compare it with the value they captured
    /// and stop if it has moved on.
    /// </summary>
    private int _loadGeneration;
    private bool _isMapActive;
    /// <summary>
    /// Admin markers are drawn only for species in this case-insensitive set.
    /// </summary>
    private readonly HashSet<string> _selectedSpecies =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Most recent admin positions, kept so that a filter change can redraw markers without
    /// fetching again.
    /// </summary>
    private IReadOnlyList<AdminPlayerMapPosition> _latestAdminPlayers =
        Array.Empty<AdminPlayerMapPosition>();

    private bool _speciesFiltersInitialized;
    /// <summary>
    /// While true, species seen for the first time are added to the selection, so "all" keeps
    /// meaning all.
    /// </summary>
    private bool _selectAllSpecies = true;

    /// <summary>
    /// Percent above fit zoom: 9900 lets admins reach 100× fit, 400 limits others to 5× fit, since
    /// the clamps use fit × (1 + percent/100).
    /// </summary>
    private double MaximumZoomPercent => DataContext is MapViewModel { IsAdmin: true } ? 9_900.0 : 400.0;
    /// <summary>
    /// Each step below 5× fit adds 20% of fit zoom (fit 0.5: 0.5 → 0.6 → 0.7). Above that, admins
    /// step by ×1.2, and zooming out stops at 5× fit (fit 0.5: 2.5 → 3.0 → back to 2.5), so the
    /// linear steps take over again from there. At exactly 5× fit, zoom-in is geometric and
    /// zoom-out is linear.
    /// </summary>
    private double NextZoom(bool zoomIn)
    {
        var maximumZoom = _fitZoomLevel * 5.0;
        if (DataContext is MapViewModel { IsAdmin: true } && (zoomIn ? _zoomLevel >= maximumZoom : _zoomLevel > maximumZoom))
            return zoomIn ? _zoomLevel * 1.2 : Math.Max(maximumZoom, _zoomLevel / 1.2);
        return _zoomLevel + ((zoomIn ? 1 : -1) * _fitZoomLevel * ZoomStepPercent / 100.0);
    }

    /// <summary>
    /// A species' hash selects one of these eight colors in GetSpeciesBrush.
    /// </summary>
    private static readonly string[] AdminMarkerColors =
    [
        "#FF6B6B", // coral red
        "#FFD93D", // yellow
        "#6BCB77", // green
        "#4D96FF", // blue
        "#B983FF", // purple
        "#FF8CC6", // pink
        "#4DD0E1", // teal
        "#FF9F43" // orange
    ];

    /// <summary>
    /// _zoomLevel is the current scale; _fitZoomLevel is the scale at which the whole map fits the
    /// viewport, and the basis for the zoom limits and the percent label.
    /// </summary>
    private double _zoomLevel = 1.0;
    private double _fitZoomLevel = 1.0;
    /// <summary>
    /// Translation in viewport pixels after scaling; a map point appears at point × zoom + offset.
    /// </summary>
    private double _offsetX;
    private double _offsetY;
    private bool _isPanning;
    private Point _lastPanPoint;

    public MapView()
    {
        InitializeComponent();
        // Shifts the marker by half of any size change so its center stays put: a width change
        // from 12 to 20 moves Left by −4.
        PlayerMarker.SizeChanged += (_, e) =>
        {
            // The first layout of a marker placed while hidden only gives it the size it was placed with.
            if (e.PreviousSize.Width <= 0 || e.PreviousSize.Height <= 0) return;
            var left = Canvas.GetLeft(PlayerMarker); var top = Canvas.GetTop(PlayerMarker);
            if (double.IsFinite(left)) Canvas.SetLeft(PlayerMarker, left + (e.PreviousSize.Width - e.NewSize.Width) / 2);
            if (double.IsFinite(top)) Canvas.SetTop(PlayerMarker, top + (e.PreviousSize.Height - e.NewSize.Height) / 2);
        };
        // Zone shapes are built once, before any load.
        InitializeZoneOverlays();

        // Scale is added before translate, so the offsets are not scaled; ZoomAtPoint and panning
        // depend on that order.
        _transformGroup.Children.Add(_scale);
        _transformGroup.Children.Add(_translate);

        MapContent.RenderTransform = _transformGroup;

        Loaded += MapView_Loaded;
        Unloaded += MapView_Unloaded;

        _playerUpdateTimer.Interval = TimeSpan.FromSeconds(5);

        _playerUpdateTimer.Tick += PlayerUpdateTimer_Tick;
    }

    /// <summary>
    /// async void event handler; generation records which load this is, so a later unload or reload
    /// can cancel the remaining steps.
    /// </summary>
    private async void MapView_Loaded(object sender, RoutedEventArgs e)
    {
        _isMapActive = true;
        var generation = ++_loadGeneration;

        if (DataContext is MapViewModel viewModel)
        {
            // Removing first keeps repeated loads from attaching the handler twice.
            viewModel.WaypointChanged -= ViewModel_WaypointChanged;
            viewModel.WaypointChanged += ViewModel_WaypointChanged;
        }

        // The restore runs as a later dispatcher job at Loaded priority, not inside the handler,
        // and is skipped if the view was unloaded or reloaded before it ran.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_isMapActive && generation == _loadGeneration)
                RestoreOrFitMap();
        }, DispatcherPriority.Loaded);

        // The view may have been unloaded while the restore was pending.
        if (!_isMapActive || generation != _loadGeneration)
        {
            return;
        }

        await UpdateMapOnceAsync();

        // The timer starts only after the first update, and only if this load is still the current
        // one.
        if (_isMapActive && generation == _loadGeneration)
            _playerUpdateTimer.Start();
    }

    private void MapView_Unloaded(object sender, RoutedEventArgs e)
    {
        _isMapActive = false;
        // Invalidates any load still awaiting, so it will not start the timer after the view is
        // gone.
        _loadGeneration++;
        SaveMapSessionState();
        _playerUpdateTimer.Stop();
        if (DataContext is MapViewModel viewModel)
        {
            viewModel.WaypointChanged -= ViewModel_WaypointChanged;
        }
    }

    private void ViewModel_WaypointChanged(object? sender, EventArgs e) => RestoreWaypoint();

    /// <summary>
    /// async void timer handler; UpdateMapAsync catches update exceptions, so none escape here.
    /// </summary>
    private async void PlayerUpdateTimer_Tick(
        object? sender,
        EventArgs e)
    {
        await UpdateMapOnceAsync();
    }

    private async Task UpdateMapOnceAsync()
    {
        // Exchange sets the flag and returns its previous value; if an update is already running,
        // this call returns at once rather than queueing.
        if (Interlocked.Exchange(ref _mapUpdateActive, 1) != 0)
        {
            return;
        }

        try
        {
            await UpdateMapAsync();
        }
        finally
        {
            // Cleared in finally so a thrown exception cannot leave updates blocked for good.
            Volatile.Write(ref _mapUpdateActive, 0);
        }
    }

    /// <summary>
    /// Moves the personal marker, then refreshes or clears the admin overlay. An exception
    /// anywhere, such as a failed player load, skips the rest of that pass, and the next tick tries
    /// again.
    /// </summary>
    private async Task UpdateMapAsync()
    {
        if (DataContext is not MapViewModel viewModel)
        {
            return;
        }

        try
        {
            await UpdatePersonalMarkerAsync(viewModel);

            if (viewModel.IsAdmin && viewModel.IsAdminOverlayEnabled)
            {
                _latestAdminPlayers =
                    await viewModel.LoadAdminPlayersAsync();

                // Filters are updated before rendering so that new species are already selected
                // when markers are drawn.
                UpdateSpeciesFilters(_latestAdminPlayers);
                RenderAdminMarkers();
            }
            else
            {
                // Without admin rights or with the overlay off, the cached positions and markers
                // are dropped.
                _latestAdminPlayers = Array.Empty<AdminPlayerMapPosition>();
                AdminMarkerCanvas.Children.Clear();
            }
        }
        catch (Exception)
        {
            // Network interruptions are expected while the app is running.
        }
    }

    /// <summary>
    /// Turns game coordinates into map canvas coordinates, using a new converter on each call.
    /// </summary>
    private static Avalonia.Point ConvertPosition(
        double gameX,
        double gameY)
    {
        return new GatewayMapConverter().Convert(
            gameX,
            gameY);
    }

    private async Task UpdatePersonalMarkerAsync(MapViewModel viewModel)
    {
        var player = await viewModel.LoadCurrentPlayerAsync();

        // No current player hides the marker; its last position stays in place.
        if (player == null)
        {
            PlayerMarker.IsVisible = false;
            return;
        }

        PlayerMarker.IsVisible = true;

        var point = ConvertPosition(
            player.GameX,
            player.GameY);

        // The marker is centered on the converted point using its own width and height.
        Canvas.SetLeft(
            PlayerMarker,
            point.X - PlayerMarker.Width / 2);

        Canvas.SetTop(
            PlayerMarker,
            point.Y - PlayerMarker.Height / 2);
    }

    /// <summary>
    /// Only adds a checkbox for a species that does not have one yet; existing boxes are never
    /// removed. New species are sorted within each batch and placed after the existing boxes. Blank
    /// names are ignored, and duplicates that differ only in case are merged.
    /// </summary>
    private void UpdateSpeciesFilters(
        IReadOnlyList<AdminPlayerMapPosition> players)
    {
        var availableSpecies = players
            .Select(player => player.DinosaurSpecies)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .ToArray();

        // Existing boxes are identified by the species string in their Tag.
        var existingSpecies = SpeciesFilterList.Children
            .OfType<CheckBox>()
            .Select(checkBox => checkBox.Tag as string)
            .Where(value => value != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase)!;

        foreach (var species in availableSpecies)
        {
            if (existingSpecies.Contains(species))
            {
                continue;
            }

            // Until the filter is initialized, treat all visible species as selected.
            if (_selectAllSpecies || !_speciesFiltersInitialized)
            {
                // New species join the selection when "all" is active or on the first fill.
                _selectedSpecies.Add(species);
            }

            // IsChecked is set before the handler is attached, so creating the box does not
            // trigger a redraw.
            var checkBox = new CheckBox
            {
                Content = species,
                Tag = species,
                IsChecked = _selectedSpecies.Contains(species)
            };

            checkBox.IsCheckedChanged += SpeciesCheckBox_IsCheckedChanged;
            SpeciesFilterList.Children.Add(checkBox);
        }

        _speciesFiltersInitialized = true;
        UpdateSpeciesFilterButton();
    }

    /// <summary>
    /// Keeps the selection set in step with the box. "All" becomes true only when every box is
    /// selected: with 3 boxes and 3 selected it is true, and with 2 it is false.
    /// </summary>
    private void SpeciesCheckBox_IsCheckedChanged(
        object? sender,
        RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: string species } checkBox)
        {
            return;
        }

        if (checkBox.IsChecked == true)
        {
            _selectedSpecies.Add(species);
        }
        else
        {
            _selectedSpecies.Remove(species);
        }

        var totalSpeciesCount = SpeciesFilterList.Children
            .OfType<CheckBox>()
            .Count();
        _selectAllSpecies = totalSpeciesCount > 0 && _selectedSpecies.Count == totalSpeciesCount;

        UpdateSpeciesFilterButton();
        RenderAdminMarkers();
    }

    private void SelectAllSpecies_Click(object? sender, RoutedEventArgs e)
    {
        // Clearing first drops any names that no longer have a box.
        _selectedSpecies.Clear();

        foreach (var checkBox in SpeciesFilterList.Children.OfType<CheckBox>())
        {
            if (checkBox.Tag is not string species)
                continue;

            _selectedSpecies.Add(species);
            // Each box that changes state raises SpeciesCheckBox_IsCheckedChanged, which recounts
            // the flag and redraws once per box.
            checkBox.IsChecked = true;
        }

        // Set after the loop: each box that turns checked recounts the flag from a partial set.
        _selectAllSpecies = true;

        UpdateSpeciesFilterButton();
        RenderAdminMarkers();
    }

    private void ClearSpecies_Click(object? sender, RoutedEventArgs e)
    {
        // Each unchecked box also raises the handler, which removes a species that is already gone
        // and recounts the flag as false.
        _selectAllSpecies = false;
        _selectedSpecies.Clear();

        foreach (var checkBox in SpeciesFilterList.Children.OfType<CheckBox>())
        {
            checkBox.IsChecked = false;
        }

        UpdateSpeciesFilterButton();
        RenderAdminMarkers();
    }

    /// <summary>
    /// async void handler; a failed or overlapping update is absorbed by UpdateMapOnceAsync and
    /// UpdateMapAsync.
    /// </summary>
    private async void AdminOverlayToggle_Changed(object? sender, RoutedEventArgs e)
    {
        // The switch raises this before its two-way binding writes back, so the view model takes
        // the switch's new value first.
        if (DataContext is MapViewModel model) model.IsAdminOverlayEnabled = AdminOverlayToggle.IsChecked == true;
        if (DataContext is not MapViewModel viewModel ||
            !viewModel.IsAdminOverlayEnabled)
        {
            _latestAdminPlayers = Array.Empty<AdminPlayerMapPosition>();
            AdminMarkerCanvas.Children.Clear();
            return;
        }

        // If a timer update is already running, this returns without fetching, and the overlay
        // fills on that update or the next tick.
        await UpdateMapOnceAsync();
    }

    private void UpdateSpeciesFilterButton()
    {
        var totalSpeciesCount = SpeciesFilterList.Children.OfType<CheckBox>().Count();

        // "Select All" flag is the source of truth; fall back to explicit set membership
        // when the set was built purely via individual checkbox toggles.
        SpeciesFilterButton.Content =
            _selectAllSpecies && totalSpeciesCount > 0
                ? "Species: All"
                : _selectedSpecies.Count == 0
                    ? "Species: None"
                    : $"Species: {_selectedSpecies.Count}";
    }

    /// <summary>
    /// Rebuilds every marker from the cached positions. Players whose species is not selected are
    /// skipped, including those with blank species, since blank names never enter the set.
    /// </summary>
    private void RenderAdminMarkers()
    {
        AdminMarkerCanvas.Children.Clear();

        if (DataContext is not MapViewModel viewModel ||
            !viewModel.IsAdmin ||
            !viewModel.IsAdminOverlayEnabled)
        {
            return;
        }

        foreach (var player in _latestAdminPlayers)
        {
            if (!_selectedSpecies.Contains(player.DinosaurSpecies))
            {
                continue;
            }

            var point = ConvertPosition(
                player.GameX,
                player.GameY);

            var marker = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(6),
                Background = GetSpeciesBrush(player.DinosaurSpecies),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1.5),
                IsHitTestVisible = true,
                RenderTransform = new ScaleTransform(1 / _zoomLevel, 1 / _zoomLevel)
            };

            ToolTip.SetTip(
                marker,
                $"{player.PlayerName}\n{player.DinosaurSpecies}");

            Canvas.SetLeft(marker, point.X - marker.Width / 2);
            Canvas.SetTop(marker, point.Y - marker.Height / 2);

            AdminMarkerCanvas.Children.Add(marker);
        }
    }

    /// <summary>
    /// The hash ignores case, so "Rex" and "rex" get the same color. Masking the sign bit keeps the
    /// index non-negative: a hash of −5 becomes 2147483643, and 2147483643 % 8 = 3, which gives
    /// blue. String hashes in .NET vary between processes, so colors are stable only within one
    /// run.
    /// </summary>
    private static IBrush GetSpeciesBrush(
        string dinosaurSpecies)
    {
        var hash = StringComparer.OrdinalIgnoreCase
            .GetHashCode(dinosaurSpecies);

        var colorIndex =
            (hash & int.MaxValue) % AdminMarkerColors.Length;

        return new SolidColorBrush(
            Color.Parse(AdminMarkerColors[colorIndex]));
    }

    /// <summary>
    /// Fit zoom is recomputed because the viewport may differ from the one that was saved. A saved
    /// zoom is clamped into the current range, while the saved offsets are restored unchanged.
    /// </summary>
    private void RestoreOrFitMap()
    {
        _fitZoomLevel = CalculateFitZoom();

        if (DataContext is not MapViewModel viewModel || !viewModel.HasMapViewState)
        {
            FitMapToView();
            RestoreWaypoint();
            return;
        }

        _zoomLevel = Math.Clamp(viewModel.MapZoomLevel, _fitZoomLevel, _fitZoomLevel * (1.0 + MaximumZoomPercent / 100.0));
        _offsetX = viewModel.MapOffsetX;
        _offsetY = viewModel.MapOffsetY;
        ApplyTransform();
        RestoreWaypoint();
    }

    /// <summary>
    /// The waypoint coordinates are MapCanvas coordinates, as stored by MapCanvas_PointerPressed,
    /// so the marker can be placed directly.
    /// </summary>
    private void RestoreWaypoint()
    {
        if (DataContext is not MapViewModel viewModel || !viewModel.HasWaypoint)
        {
            WaypointMarker.IsVisible = false;
            ClearWaypointButton.IsEnabled = false;
            return;
        }

        Canvas.SetLeft(WaypointMarker, viewModel.WaypointX - WaypointSize / 2.0);
        Canvas.SetTop(WaypointMarker, viewModel.WaypointY - WaypointSize / 2.0);
        WaypointMarker.IsVisible = true;
        ClearWaypointButton.IsEnabled = true;
    }

    /// <summary>
    /// Called on every transform and on unload; setting HasMapViewState makes the next load restore
    /// this view instead of fitting.
    /// </summary>
    private void SaveMapSessionState()
    {
        if (DataContext is not MapViewModel viewModel)
            return;

        viewModel.HasMapViewState = true;
        viewModel.MapZoomLevel = _zoomLevel;
        viewModel.MapOffsetX = _offsetX;
        viewModel.MapOffsetY = _offsetY;
    }

    /// <summary>
    /// Does nothing until the viewport has a measured size. Example: content 2000×1000 in an
    /// 800×600 viewport gives fit 0.4, a scaled size of 800×400 and offsets of (0, 100), which
    /// centers it vertically.
    /// </summary>
    private void FitMapToView()
    {
        if (MapViewport.Bounds.Width <= 0 ||
            MapViewport.Bounds.Height <= 0)
        {
            return;
        }

        _fitZoomLevel = CalculateFitZoom();
        _zoomLevel = _fitZoomLevel;

        var scaledWidth = MapContent.Width * _zoomLevel;
        var scaledHeight = MapContent.Height * _zoomLevel;

        _offsetX = (MapViewport.Bounds.Width - scaledWidth) / 2.0;
        _offsetY = (MapViewport.Bounds.Height - scaledHeight) / 2.0;

        ApplyTransform();
    }

    /// <summary>
    /// Falls back to 1.0 when either size is not positive; otherwise it takes the smaller ratio so
    /// the whole map fits on both axes.
    /// </summary>
    private double CalculateFitZoom() =>
        MapViewport.Bounds.Width <= 0 || MapViewport.Bounds.Height <= 0 || MapContent.Width <= 0 || MapContent.Height <= 0
        ? 1.0
        : Math.Min(MapViewport.Bounds.Width / MapContent.Width, MapViewport.Bounds.Height / MapContent.Height);

    /// <summary>
    /// Keeps the map point under the cursor in place. With offset 0, zoom 1 and cursor at 100, the
    /// map point is 100; at zoom 2 the offset becomes 100 − 200 = −100, and 100 × 2 − 100 = 100.
    /// </summary>
    private void ZoomAtPoint(
        double requestedZoom,
        Point cursorPosition)
    {
        var newZoom = Math.Clamp(requestedZoom, _fitZoomLevel, _fitZoomLevel * (1.0 + MaximumZoomPercent / 100.0));

        // Once a clamp limit is reached, a further request changes nothing and is ignored.
        if (Math.Abs(newZoom - _zoomLevel) < 0.001)
            return;

        var worldX = (cursorPosition.X - _offsetX) / _zoomLevel;
        var worldY = (cursorPosition.Y - _offsetY) / _zoomLevel;

        _zoomLevel = newZoom;

        _offsetX = cursorPosition.X - (worldX * _zoomLevel);
        _offsetY = cursorPosition.Y - (worldY * _zoomLevel);

        ApplyTransform();
    }

    /// <summary>
    /// Copies the zoom and offsets into the transforms and counter-scales every marker. Because it
    /// also saves session state, each pan step writes to the view model.
    /// </summary>
    private void ApplyTransform()
    {
        _scale.ScaleX = _zoomLevel;
        _scale.ScaleY = _zoomLevel;

        _translate.X = _offsetX;
        _translate.Y = _offsetY;

        PlayerMarker.RenderTransform = new ScaleTransform(1 / _zoomLevel, 1 / _zoomLevel);
        // The waypoint keeps the 45° turn its markup gives it, so it stays a diamond.
        WaypointMarker.RenderTransform = new TransformGroup { Children = { new RotateTransform(45), new ScaleTransform(1 / _zoomLevel, 1 / _zoomLevel) } };
        LocationLabelLayer.SetZoomScale(_zoomLevel);

        foreach (var marker in AdminMarkerCanvas.Children.OfType<Control>())
            marker.RenderTransform = new ScaleTransform(1 / _zoomLevel, 1 / _zoomLevel);

        // The label shows zoom relative to fit: fit reads 0% and 5× fit reads 400%.
        var zoomPercent = Math.Clamp((_zoomLevel / _fitZoomLevel - 1.0) * 100.0, 0.0, MaximumZoomPercent);

        ZoomPercentageText.Text =
            $"{zoomPercent:0}%";
        SaveMapSessionState();
    }

    /// <summary>
    /// Only the sign of the wheel delta counts, with one step per event; a delta of zero counts as
    /// zooming out.
    /// </summary>
    private void MapViewport_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        var position = e.GetPosition(MapViewport);

        ZoomAtPoint(NextZoom(e.Delta.Y > 0), position);

        e.Handled = true;
    }

    private void ZoomInButton_Click(object? sender, RoutedEventArgs e)
    {
        // Button zooms are anchored at the viewport center.
        ZoomAtPoint(
            NextZoom(true),
            GetCenter());
    }

    private void ZoomOutButton_Click(object? sender, RoutedEventArgs e)
    {
        ZoomAtPoint(
            NextZoom(false),
            GetCenter());
    }

    private void ResetZoomButton_Click(object? sender, RoutedEventArgs e)
    {
        FitMapToView();
    }

    /// <summary>
    /// Panning uses the right button; the left button is left free for placing waypoints.
    /// </summary>
    private void MapViewport_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(MapViewport);

        if (!point.Properties.IsRightButtonPressed)
            return;

        _isPanning = true;
        _lastPanPoint = e.GetPosition(MapViewport);

        // Capturing the pointer keeps move events arriving while the pointer is outside the
        // viewport.
        e.Pointer.Capture(MapViewport);
        e.Handled = true;
    }

    private void MapViewport_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isPanning)
            return;

        var currentPoint = e.GetPosition(MapViewport);
        var delta = currentPoint - _lastPanPoint;

        // Offsets are in unscaled viewport pixels, so the map follows the pointer one to one.
        _offsetX += delta.X;
        _offsetY += delta.Y;
        _lastPanPoint = currentPoint;

        ApplyTransform();

        e.Handled = true;
    }

    private void MapViewport_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Any button release ends panning and releases the capture.
        _isPanning = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void MapCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(MapCanvas);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // The position is in MapCanvas's own coordinates, so the waypoint stays on the same map
        // spot however the map is zoomed or panned.
        var position = e.GetPosition(MapCanvas);

        Canvas.SetLeft(WaypointMarker, position.X - WaypointSize / 2);
        Canvas.SetTop(WaypointMarker, position.Y - WaypointSize / 2);

        WaypointMarker.IsVisible = true;
        ClearWaypointButton.IsEnabled = true;

        if (DataContext is MapViewModel viewModel)
            viewModel.SetWaypoint(position.X, position.Y);

        e.Handled = true;
    }

    private void ClearWaypointButton_Click(object? sender, RoutedEventArgs e)
    {
        WaypointMarker.IsVisible = false;
        ClearWaypointButton.IsEnabled = false;

        if (DataContext is MapViewModel viewModel)
        {
            viewModel.ClearWaypoint();
        }
    }

    private Point GetCenter() =>
        new(MapViewport.Bounds.Width / 2,
            MapViewport.Bounds.Height / 2);

    /// <summary>
    /// The overlay windows are given this same view model.
    /// </summary>
    private void OpenMapOverlay_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MapViewModel viewModel)
        {
            OverlayWindowManager.ShowMapOverlay(viewModel);
        }
    }

    private void OpenPrimeTrackerOverlay_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MapViewModel viewModel)
        {
            OverlayWindowManager.ShowPrimeTracker(viewModel);
        }
    }

    /// <summary>
    /// Any failure, such as a missing asset or property or a bad number, is swallowed. Groups drawn
    /// before the failure stay, and later groups are not drawn.
    /// </summary>
    private void InitializeZoneOverlays()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://IsleCompanion/Assets/Maps/GatewayZones.json"));
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            RenderZoneGroup(document.RootElement.GetProperty("migration"), MigrationZoneCanvas, "#5272D653", "#E672D653");
            RenderZoneGroup(document.RootElement.GetProperty("patrol"), PatrolZoneCanvas, "#38EF6F6C", "#DDEF6F6C");
            RenderZoneGroup(document.RootElement.GetProperty("sanctuary"), SanctuaryZoneCanvas, "#47A855F7", "#E6A855F7");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Type "c" is a circle built from x, y and r; type "p" is a polygon from space-separated "x,y"
    /// pairs; other types are ignored. The brushes are shared by all shapes in the group, and the
    /// shapes take no pointer input.
    /// </summary>
    private static void RenderZoneGroup(System.Text.Json.JsonElement shapes, Canvas target, string fillColor, string strokeColor)
    {
        var fill = new SolidColorBrush(Color.Parse(fillColor)); var stroke = new SolidColorBrush(Color.Parse(strokeColor));
        // Zone data uses its own source size; scale it onto the map canvas size.
        const double scaleX = ZoneMapWidth / ZoneSourceWidth, scaleY = ZoneMapHeight / ZoneSourceHeight;
        foreach (var shape in shapes.EnumerateArray())
        {
            var type = shape.GetProperty("t").GetString() ?? string.Empty;
            if (string.Equals(type, "c", StringComparison.Ordinal))
            {
                var x = shape.GetProperty("x").GetDouble() * scaleX; var y = shape.GetProperty("y").GetDouble() * scaleY;
                // The radius is scaled separately on each axis, so circles become slight ellipses:
                // r = 10 gives rx 19.2 and ry ≈ 19.17.
                var rx = shape.GetProperty("r").GetDouble() * scaleX; var ry = shape.GetProperty("r").GetDouble() * scaleY;
                var ellipse = new Avalonia.Controls.Shapes.Ellipse { Width = rx * 2, Height = ry * 2, Fill = fill, Stroke = stroke, StrokeThickness = 2, IsHitTestVisible = false };
                Canvas.SetLeft(ellipse, x - rx); Canvas.SetTop(ellipse, y - ry);
                target.Children.Add(ellipse);
            }
            else if (string.Equals(type, "p", StringComparison.Ordinal))
            {
                // Pairs without exactly two parts are dropped; numbers are parsed in the invariant
                // culture so a comma never acts as a decimal separator.
                var points = (shape.GetProperty("p").GetString() ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => value.Split(',')).Where(parts => parts.Length == 2)
                    .Select(parts => new Point(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture) * scaleX, double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) * scaleY)).ToArray();
                // Fewer than three points cannot enclose an area, so such shapes are skipped.
                if (points.Length < 3) continue;
                var geometry = new StreamGeometry();
                // The figure is filled and closed back to the first point.
                using (var context = geometry.Open()) { context.BeginFigure(points[0], true); for (var i = 1; i < points.Length; i++) context.LineTo(points[i]); context.EndFigure(true); }
                target.Children.Add(new Avalonia.Controls.Shapes.Path { Data = geometry, Fill = fill, Stroke = stroke, StrokeThickness = 2, IsHitTestVisible = false });
            }
        }
    }
}
