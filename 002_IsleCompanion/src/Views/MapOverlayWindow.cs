/*
 * Shows an overlay window with a pannable, zoomable map and polls the view model every two seconds
 * to place a marker at the player's live position. Map content is laid out in a fixed 1920×1923
 * map space on MapSurface, and one scale-then-translate transform maps it into viewport pixels.
 * The shared fields _zoom, _offsetX and _offsetY drive ApplyTransform. In follow mode each new
 * position re-centers the map with a 350 ms animation; right-button panning turns follow mode off
 * and the reset button turns it back on. Window size, zoom and offsets are saved to a JSON file
 * and read back when the window is constructed, but zoom and offsets are applied only once the
 * viewport first has a nonzero size.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using IsleCompanion.Controls;

namespace IsleCompanion.Views;

public partial class MapOverlayWindow : Window
{
    /// <summary>
    /// Size of the map coordinate space: converted player points, waypoints and zone overlays are
    /// all placed in it, and left clicks outside it are ignored.
    /// </summary>
    private const double MapWidth = 1920;
    private const double MapHeight = 1923;
    private const double MinimumZoom = 0.12;
    private const double MaximumZoom = 2.0;
    private const double WaypointSize = 14;

    private readonly MapViewModel _viewModel;
    private readonly DispatcherTimer _positionTimer = new();
    private readonly DispatcherTimer _followAnimationTimer = new();
    private readonly GatewayMapConverter _converter = new();
    private readonly ScaleTransform _mapScale = new(0.2, 0.2);
    private readonly TranslateTransform _mapTranslation = new();
    /// <summary>
    /// A 0/1 flag used through Interlocked so that at most one position fetch runs at a time; it is
    /// an int because Interlocked.Exchange has no bool overload.
    /// </summary>
    private int _positionUpdateActive;
    /// <summary>
    /// Screen position = map position × _zoom + offset, with the offsets in viewport pixels.
    /// </summary>
    private double _zoom = 0.2;
    private bool _isPanning;
    private Point _lastPointerPosition;
    private double _offsetX;
    private double _offsetY;
    /// <summary>
    /// Set once the viewport first has a real size; until then nothing is saved and centering is
    /// never animated.
    /// </summary>
    private bool _viewInitialized;
    private bool _followPlayer = true;
    /// <summary>
    /// Null when there is no file, when it fails to parse, or when any value is not finite.
    /// </summary>
    private readonly MapOverlayViewState? _savedViewState;
    /// <summary>
    /// Last converted player point; it is kept even after the marker is hidden for a stale
    /// position, so reset and zoom can still center on it.
    /// </summary>
    private Point? _latestPlayerPoint;
    private DateTimeOffset _followAnimationStartedUtc;
    private double _followStartOffsetX;
    private double _followStartOffsetY;
    private double _followTargetOffsetX;
    private double _followTargetOffsetY;

    /// <summary>
    /// SpecialFolderOption.Create only ensures the base folder exists; SaveViewState creates the
    /// subfolder before writing.
    /// </summary>
    private static readonly string ViewStateFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), 
        "EvolutionCompanion", 
        "map-overlay-view.json");

    /// <summary>
    /// For the XAML compiler and designer only; the app opens the overlay with its MapViewModel.
    /// </summary>
    public MapOverlayWindow()
    {
        // This path wires no events, so nothing here touches the null view model.
        _viewModel = null!;
        InitializeComponent();
    }

    public MapOverlayWindow(MapViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        // Keeps the marker's center fixed when its size changes, because Canvas left/top set its
        // top-left corner. For example, growing from 14 to 20 wide moves left by (14 − 20) / 2 =
        // −3.
        PlayerMarker.SizeChanged += (_, e) =>
        {
            // The first layout of a marker placed while hidden only gives it the size it was placed with.
            if (e.PreviousSize.Width <= 0 || e.PreviousSize.Height <= 0) return;
            var left = Canvas.GetLeft(PlayerMarker);
            var top = Canvas.GetTop(PlayerMarker);
            if (double.IsFinite(left)) Canvas.SetLeft(PlayerMarker, left + (e.PreviousSize.Width - e.NewSize.Width) / 2);
            if (double.IsFinite(top)) Canvas.SetTop(PlayerMarker, top + (e.PreviousSize.Height - e.NewSize.Height) / 2);
        };

        // Only the window size can be applied this early; zoom and offsets need the viewport's
        // bounds and wait for InitializeView.
        _savedViewState = LoadViewState();
        if (_savedViewState is not null)
        {
            Width = Math.Clamp(_savedViewState.WindowWidth, MinWidth, MaxWidth);
            Height = Math.Clamp(_savedViewState.WindowHeight, MinHeight, MaxHeight);
        }

        // Scale comes first, then translation, so the offsets stay in unscaled viewport pixels;
        // CenterPlayer, ZoomAt and panning all rely on this.
        var transforms = new TransformGroup();
        transforms.Children.Add(_mapScale);
        transforms.Children.Add(_mapTranslation);
        MapSurface.RenderTransform = transforms;

        // Zones are drawn once in map space and scale along with MapSurface.
        GatewayZoneOverlayRenderer.Render(MigrationZoneCanvas, PatrolZoneCanvas, SanctuaryZoneCanvas, MapWidth, MapHeight);

        _positionTimer.Interval = TimeSpan.FromSeconds(2);
        _positionTimer.Tick += PositionTimer_Tick;
        _followAnimationTimer.Interval = TimeSpan.FromMilliseconds(16);
        _followAnimationTimer.Tick += FollowAnimationTimer_Tick;

        Opened += MapOverlayWindow_Opened;
        Closed += MapOverlayWindow_Closed;
        SizeChanged += MapOverlayWindow_SizeChanged;
        MapViewport.SizeChanged += MapViewport_SizeChanged;
        _viewModel.WaypointChanged += ViewModel_WaypointChanged;
    }

    /// <summary>
    /// The view is initialized first so that centering has bounds to work with. The first position
    /// is fetched right away instead of after the first 2 s tick.
    /// </summary>
    private async void MapOverlayWindow_Opened(object? sender, EventArgs e)
    {
        InitializeView();
        RestoreWaypoint();
        await UpdatePositionOnceAsync();
        _positionTimer.Start();
    }

    /// <summary>
    /// State is saved before the handlers are detached, while the bounds and offsets are still
    /// current.
    /// </summary>
    private void MapOverlayWindow_Closed(object? sender, EventArgs e)
    {
        _positionTimer.Stop();
        _followAnimationTimer.Stop();
        SaveViewState();
        _positionTimer.Tick -= PositionTimer_Tick;
        _followAnimationTimer.Tick -= FollowAnimationTimer_Tick;
        SizeChanged -= MapOverlayWindow_SizeChanged;
        MapViewport.SizeChanged -= MapViewport_SizeChanged;
        _viewModel.WaypointChanged -= ViewModel_WaypointChanged;
    }

    private void ViewModel_WaypointChanged(object? sender, EventArgs e) => RestoreWaypoint();

    /// <summary>
    /// Writes the file on every window resize after initialization.
    /// </summary>
    private void MapOverlayWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (_viewInitialized)
        {
            SaveViewState();
        }
    }

    /// <summary>
    /// A zero previous size marks the viewport's first layout, which may come before or after
    /// Opened; InitializeView runs only once either way.
    /// </summary>
    private void MapViewport_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (e.PreviousSize.Width <= 0 || e.PreviousSize.Height <= 0)
        {
            InitializeView();
        }
        if (_viewInitialized && _followPlayer && _latestPlayerPoint is { } point)
        {
            CenterPlayer(point, false);
        }
    }

    private void InitializeView()
    {
        if (_viewInitialized || MapViewport.Bounds.Width <= 0 || MapViewport.Bounds.Height <= 0)
        {
            return;
        }

        if (_savedViewState is not null)
        {
            // Saved offsets are not clamped, so a restored view can leave the map partly or wholly
            // off screen.
            _zoom = Math.Clamp(_savedViewState.Zoom, MinimumZoom, MaximumZoom);
            _offsetX = _savedViewState.OffsetX;
            _offsetY = _savedViewState.OffsetY;
            ApplyTransform();
        }
        else
        {
            FitMapToWindow();
        }

        _viewInitialized = true;
    }

    private async void PositionTimer_Tick(object? sender, EventArgs e)
    {
        await UpdatePositionOnceAsync();
    }

    private async Task UpdatePositionOnceAsync()
    {
        // Exchange returns the previous value. If a fetch is already running, this call returns at
        // once, so ticks or reset clicks during a slow load are dropped, not queued.
        if (Interlocked.Exchange(ref _positionUpdateActive, 1) != 0) return;

        try
        {
            await UpdatePositionAsync();
        }
        finally
        {
            // Runs even when the update throws, so a failure never blocks later ticks.
            Volatile.Write(ref _positionUpdateActive, 0);
        }
    }

    private async Task UpdatePositionAsync()
    {
        try
        {
            var position = await _viewModel.LoadCurrentPlayerAsync();
            // A position older than 30 s is treated the same as no position.
            if (position is null || DateTimeOffset.UtcNow - position.UpdatedUtc > TimeSpan.FromSeconds(30))
            {
                PlayerMarker.IsVisible = false;
                StatusText.Text = "Waiting for live position...";
                return;
            }

            var mapPoint = _converter.Convert(position.GameX, position.GameY);
            _latestPlayerPoint = mapPoint;
            // Subtracting half the marker size centers the marker on the point.
            Canvas.SetLeft(PlayerMarker, mapPoint.X - PlayerMarker.Width / 2);
            Canvas.SetTop(PlayerMarker, mapPoint.Y - PlayerMarker.Height / 2);
            PlayerMarker.IsVisible = true;
            StatusText.Text = position.DinosaurSpecies;

            if (_followPlayer)
            {
                CenterPlayer(mapPoint, true);
            }
        }
        catch
        {
            // Any failure hides the marker; the next tick simply tries again.
            PlayerMarker.IsVisible = false;
            StatusText.Text = "Reconnecting to live position...";
        }
    }

    /// <summary>
    /// Solves viewport center = point × _zoom + offset. For example, with a 400×400 viewport, zoom
    /// 0.2 and point (960, 960), the offsets are 200 − 192 = 8. An animated call starts from the
    /// current offsets, so restarting mid-animation carries on smoothly.
    /// </summary>
    private void CenterPlayer(Point mapPoint, bool animate)
    {
        var targetX = (MapViewport.Bounds.Width / 2) - (mapPoint.X * _zoom);
        var targetY = (MapViewport.Bounds.Height / 2) - (mapPoint.Y * _zoom);
        if (!animate || !_viewInitialized)
        {
            _followAnimationTimer.Stop();
            _offsetX = targetX;
            _offsetY = targetY;
            ApplyTransform();
            return;
        }

        _followStartOffsetX = _offsetX;
        _followStartOffsetY = _offsetY;
        _followTargetOffsetX = targetX;
        _followTargetOffsetY = targetY;
        _followAnimationStartedUtc = DateTimeOffset.UtcNow;
        _followAnimationTimer.Start();
    }

    private void FollowAnimationTimer_Tick(object? sender, EventArgs e)
    {
        // Progress runs over 350 ms and uses a cubic ease-out: at 175 ms progress is 0.5 and eased
        // is 1 − 0.5³ = 0.875.
        var progress = Math.Clamp((DateTimeOffset.UtcNow - _followAnimationStartedUtc).TotalMilliseconds / 350, 0, 1);
        var eased = 1 - Math.Pow(1 - progress, 3);
        _offsetX = _followStartOffsetX + ((_followTargetOffsetX - _followStartOffsetX) * eased);
        _offsetY = _followStartOffsetY + ((_followTargetOffsetY - _followStartOffsetY) * eased);
        ApplyTransform();
        if (progress >= 1) _followAnimationTimer.Stop();
    }

    private void FitMapToWindow()
    {
        // The floor of 1 keeps the ratios positive before the viewport has a size.
        var viewportWidth = Math.Max(MapViewport.Bounds.Width, 1);
        var viewportHeight = Math.Max(MapViewport.Bounds.Height, 1);
        // The smaller ratio makes the whole map fit, and the map is then centered. For a 390×390
        // viewport, zoom = 390/1923 ≈ 0.203, so the map is about 389.4 wide and offsetX ≈ 0.3.
        _zoom = Math.Clamp(Math.Min(viewportWidth / MapWidth, viewportHeight / MapHeight), MinimumZoom, MaximumZoom);
        _offsetX = (viewportWidth - (MapWidth * _zoom)) / 2;
        _offsetY = (viewportHeight - (MapHeight * _zoom)) / 2;
        ApplyTransform();
    }

    private void ApplyTransform()
    {
        _mapScale.ScaleX = _zoom;
        _mapScale.ScaleY = _zoom;
        _mapTranslation.X = _offsetX;
        _mapTranslation.Y = _offsetY;
        // The inverse scale keeps the markers the same size on screen at every zoom.
        PlayerMarker.RenderTransform = new ScaleTransform(1 / _zoom, 1 / _zoom);
        WaypointMarker.RenderTransform = new ScaleTransform(1 / _zoom, 1 / _zoom);
        LocationLabelLayer.SetZoomScale(_zoom);
    }

    /// <summary>
    /// Keeps the map point under the anchor fixed on screen. Anchor (100,100) with offset 0 and
    /// zoom 0.2 gives map (500,500); at zoom 0.236 the offset becomes 100 − 118 = −18. A change
    /// under 0.0001, as when the zoom is already clamped at a bound, does nothing. In follow mode
    /// the player is re-centered and the anchor is ignored.
    /// </summary>
    private void ZoomAt(Point anchor, double factor)
    {
        var newZoom = Math.Clamp(_zoom * factor, MinimumZoom, MaximumZoom);
        if (Math.Abs(newZoom - _zoom) < 0.0001) return;

        var mapX = (anchor.X - _offsetX) / _zoom;
        var mapY = (anchor.Y - _offsetY) / _zoom;
        _offsetX = anchor.X - (mapX * newZoom);
        _offsetY = anchor.Y - (mapY * newZoom);
        _zoom = newZoom;
        if (_followPlayer && _latestPlayerPoint is { } point)
        {
            CenterPlayer(point, false);
        }
        else
        {
            ApplyTransform();
        }
        SaveViewState();
    }

    private void MapViewport_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        var position = e.GetPosition(MapViewport);
        // A positive delta zooms in by 1.18; a zero or negative delta zooms out by its reciprocal.
        ZoomAt(position, e.Delta.Y > 0 ? 1.18 : 1 / 1.18);
        e.Handled = true;
    }

    private void MapViewport_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(MapViewport);
        // Only the right button pans; the left button is left for placing waypoints on MapSurface.
        if (!point.Properties.IsRightButtonPressed) return;

        // Panning turns follow mode off until the reset button is pressed.
        _followPlayer = false;
        _followAnimationTimer.Stop();
        _isPanning = true;
        _lastPointerPosition = e.GetPosition(MapViewport);
        // Capture keeps move and release events coming even when the pointer leaves the viewport.
        e.Pointer.Capture(MapViewport);
        e.Handled = true;
    }

    private void MapViewport_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isPanning) return;

        var position = e.GetPosition(MapViewport);
        // Pointer deltas are added to the offsets unchanged, because the translation is applied
        // after the scale.
        _offsetX += position.X - _lastPointerPosition.X;
        _offsetY += position.Y - _lastPointerPosition.Y;
        _lastPointerPosition = position;
        ApplyTransform();
        e.Handled = true;
    }

    private void MapViewport_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isPanning) return;
        _isPanning = false;
        e.Pointer.Capture(null);
        // Saves once when the drag ends, not on every move.
        SaveViewState();
        e.Handled = true;
    }

    private void MapSurface_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var current = e.GetCurrentPoint(MapSurface);
        if (!current.Properties.IsLeftButtonPressed) return;

        var position = e.GetPosition(MapSurface);
        // The position is taken relative to MapSurface, the same space the marker is placed in, so
        // it is checked against the map bounds.
        if (position.X < 0 || position.X > MapWidth || position.Y < 0 || position.Y > MapHeight) return;

        Canvas.SetLeft(WaypointMarker, position.X - (WaypointSize / 2));
        Canvas.SetTop(WaypointMarker, position.Y - (WaypointSize / 2));
        WaypointMarker.IsVisible = true;
        ClearWaypointButton.IsEnabled = true;
        _viewModel.SetWaypoint(position.X, position.Y);
        e.Handled = true;
    }

    private void ClearWaypointButton_Click(object? sender, RoutedEventArgs e)
    {
        WaypointMarker.IsVisible = false;
        ClearWaypointButton.IsEnabled = false;
        _viewModel.ClearWaypoint();
    }

    private void WindowBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press on the border itself drags the window; presses routed up from child
        // controls such as buttons or the map are ignored.
        if (e.Source != sender) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        BeginMoveDrag(e);
        e.Handled = true;
    }

    private void ZoomInButton_Click(object? sender, RoutedEventArgs e)
    {
        // 1.25 and 0.8 are reciprocals, so zooming in and then out returns to the same zoom unless
        // a bound clamped one of the steps.
        ZoomAt(new Point(MapViewport.Bounds.Width / 2, MapViewport.Bounds.Height / 2), 1.25);
    }

    private void ZoomOutButton_Click(object? sender, RoutedEventArgs e)
    {
        ZoomAt(new Point(MapViewport.Bounds.Width / 2, MapViewport.Bounds.Height / 2), 0.8);
    }

    /// <summary>
    /// Re-enables follow mode. When no point is known yet, a fetch is started instead, and it
    /// centers with animation if it succeeds; it is skipped if a fetch is already running.
    /// </summary>
    private async void ResetViewButton_Click(object? sender, RoutedEventArgs e)
    {
        _followPlayer = true;
        if (_latestPlayerPoint is { } point)
        {
            CenterPlayer(point, false);
        }
        else
        {
            await UpdatePositionOnceAsync();
        }
        SaveViewState();
    }

    private void ResizeGrip_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        BeginResizeDrag(WindowEdge.SouthEast, e);
        e.Handled = true;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Rebuilds the marker and button state from the view model; called on open and whenever the
    /// view model raises WaypointChanged.
    /// </summary>
    private void RestoreWaypoint()
    {
        if (!_viewModel.HasWaypoint)
        {
            WaypointMarker.IsVisible = false;
            ClearWaypointButton.IsEnabled = false;
            return;
        }

        Canvas.SetLeft(WaypointMarker, _viewModel.WaypointX - (WaypointSize / 2));
        Canvas.SetTop(WaypointMarker, _viewModel.WaypointY - (WaypointSize / 2));
        WaypointMarker.IsVisible = true;
        ClearWaypointButton.IsEnabled = true;
    }

    private void SaveViewState()
    {
        // Skipping the save before initialization or with non-finite values means a window closed
        // before layout never overwrites good saved state.
        if (!_viewInitialized || !IsFinite(_zoom) || !IsFinite(_offsetX) || !IsFinite(_offsetY) ||
            Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(ViewStateFilePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var state = new MapOverlayViewState
            {
                WindowWidth = Math.Clamp(Bounds.Width, MinWidth, MaxWidth),
                WindowHeight = Math.Clamp(Bounds.Height, MinHeight, MaxHeight),
                Zoom = Math.Clamp(_zoom, MinimumZoom, MaximumZoom),
                OffsetX = _offsetX,
                OffsetY = _offsetY
            };
            // Write failures are swallowed, so the only thing lost is the saved view.
            File.WriteAllText(ViewStateFilePath, JsonSerializer.Serialize(state));
        }
        catch
        {
        }
    }

    private static MapOverlayViewState? LoadViewState()
    {
        try
        {
            // Any missing, unreadable or non-finite state gives null, and InitializeView then fits
            // the map to the window.
            if (!File.Exists(ViewStateFilePath)) return null;
            var state = JsonSerializer.Deserialize<MapOverlayViewState>(File.ReadAllText(ViewStateFilePath));
            return state is not null && IsFinite(state.WindowWidth) && IsFinite(state.WindowHeight) && IsFinite(state.Zoom) &&
                   IsFinite(state.OffsetX) && IsFinite(state.OffsetY) ? state : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// The property defaults apply to any field missing from the JSON.
    /// </summary>
    private sealed class MapOverlayViewState
    {
        public double WindowWidth { get; set; } = 390;
        public double WindowHeight { get; set; } = 390;
        public double Zoom { get; set; } = 0.2;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
    }
}
