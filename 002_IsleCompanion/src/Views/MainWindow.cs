/*
 * Builds the main window's whole visual tree in code and drives its launch-time dialogs. The
 * sidebar's navigation buttons bind to the view model's active flags and commands, and the content
 * host binds to CurrentView. Most colors follow resources live. Patch notes are checked once per
 * window. The daily spin overlay disables the shell and waits on a TaskCompletionSource until the
 * overlay asks to close, then refreshes the wallet. Closing the window removes the overlay, closes
 * all overlay windows and disposes a disposable view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using IsleCompanion.Controls;
using Geometry = Avalonia.Media.Geometry;
using Path = Avalonia.Controls.Shapes.Path;

namespace IsleCompanion.Views
{
    public partial class MainWindow : Window
    {
        private DailySpinOverlay? _dailySpinOverlay;
        /// <summary>
        /// Set when an overlay opens and never cleared, so the launch check skips the spin once the
        /// user has opened it this session.
        /// </summary>
        private bool _dailySpinOpened;
        private bool _launchSpinChecked;
        private bool _patchNotesChecked;
        /// <summary>
        /// Completed by CloseDailySpin and awaited by OpenDailySpinAsync; it stays null while no
        /// overlay is open.
        /// </summary>
        private TaskCompletionSource? _dailySpinClosed;

        private Grid ShellContent = null!;
        private ContentControl PetPreviewHost = null!;
        private ContentControl DailySpinHost = null!;

        public MainWindow()
        {
            InitializeComponent();
        }

        public async Task ShowPatchNotesOnLaunchAsync()
        {
            if (_patchNotesChecked || !IsVisible)
                return;

            // Set before the check runs, so a failed check is not retried on a later call.
            _patchNotesChecked = true;
            try
            {
                var notes = new PatchNotesService();
                if (notes.ShouldShow())
                {
                    var window = new PatchNotesWindow(notes.CurrentVersion, PatchNotesService.ReadNotes());
                    await window.ShowDialog(this);
                }

                // Reached only when nothing above threw, whether or not the dialog was shown.
                notes.MarkSeen();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[PatchNotes] Launch check failed: {ex}");
            }
        }

        public async Task ShowDailySpinOnLaunchAsync()
        {
            if (_launchSpinChecked || _dailySpinOpened || !IsVisible)
                return;

            if (DataContext is not MainViewModel vm)
                return;

            // Set only after a view model is present, so an early call can retry, but before the
            // await, so a second call during the check returns.
            _launchSpinChecked = true;

            // Rechecked after the await because the user may have opened the spin or hidden the
            // window meanwhile.
            if (!await vm.IsDailySpinReadyAsync() || _dailySpinOpened || !IsVisible)
                return;

            await ShowDailySpinAsync();
        }

        private async void DailySpin_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await ShowDailySpinAsync();
        }

        public Task ShowDailySpinAsync() => OpenDailySpinAsync();

        private async Task OpenDailySpinAsync()
        {
            if (!IsVisible || DataContext is not MainViewModel vm)
                return;

            // An open overlay is refocused rather than replaced, so only one overlay and one
            // pending close exist at a time.
            if (_dailySpinOverlay != null)
            {
                _dailySpinOverlay.Focus();
                return;
            }

            _dailySpinOpened = true;
            var closed = new TaskCompletionSource();
            var overlay = new DailySpinOverlay(vm.CreateDailySpin());
            _dailySpinClosed = closed;
            _dailySpinOverlay = overlay;
            overlay.CloseRequested += (_, _) => CloseDailySpin();
            // Disables the shell underneath so it cannot be used while the overlay covers it.
            ShellContent.IsEnabled = false;
            DailySpinHost.Content = overlay;
            DailySpinHost.IsVisible = true;
            overlay.Focus();

            try
            {
                // Resumes only after CloseDailySpin completes the source; any exception from the
                // wallet refresh is swallowed below.
                await closed.Task;
                await vm.RefreshWalletAfterDailySpinAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every step tolerates an already closed overlay, so OnClosed can call this
        /// unconditionally.
        /// </summary>
        private void CloseDailySpin()
        {
            if (_dailySpinOverlay is not null)
            {
                _dailySpinOverlay.Dispose();
                _dailySpinOverlay = null;
            }

            DailySpinHost.Content = null;
            DailySpinHost.IsVisible = false;
            ShellContent.IsEnabled = true;

            // The field is cleared before completion so the resumed OpenDailySpinAsync finds no
            // pending close.
            var closed = _dailySpinClosed;
            _dailySpinClosed = null;
            closed?.TrySetResult();
        }

        // Shows the update prompt parented to this window so the update
        // dialog stacks with the main app window instead of showing up orphaned.
        public async Task<bool> ConfirmUpdateAsync(string version)
        {
            var dialog = new UpdatePromptWindow(version);
            return await dialog.ShowDialog<bool>(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            CloseDailySpin();
            OverlayWindowManager.CloseAll();

            if (DataContext is IDisposable disposable)
                disposable.Dispose();

            base.OnClosed(e);
        }

        /// <summary>
        /// Child order sets stacking. The backdrop is drawn first inside ShellContent, and
        /// DailySpinHost is added last to root so it covers everything.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();
            NameScope.SetNameScope(this, nameScope);

            Width = 1320;
            Height = 820;
            MinWidth = 1100;
            MinHeight = 700;
            Title = "Evolution Companion";
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://IsleCompanion/Assets/EvolutionCompanion.ico")));
            BindResource(this, TemplatedControl.BackgroundProperty, this, "WindowBackgroundBrush");

            var navigationStyle = new Style(x => x.OfType<Button>().Class("navigation"));
            navigationStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 7)));
            navigationStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 36d));
            Styles.Add(navigationStyle);

            var root = new Grid();
            Content = root;

            ShellContent = new Grid
            {
                Name = "ShellContent",
                RowDefinitions = new RowDefinitions("*,Auto"),
                ColumnDefinitions = new ColumnDefinitions("270,*")
            };
            nameScope.Register("ShellContent", ShellContent);
            root.Children.Add(ShellContent);

            var backdrop = new Image
            {
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false
            };
            SpanShell(backdrop);
            BindResource(backdrop, Image.SourceProperty, backdrop, "ShellBackdrop");
            BindResource(backdrop, Visual.RenderTransformProperty, backdrop, "ShellBackdropTransform");
            BindResource(backdrop, Visual.OpacityProperty, backdrop, "ShellBackdropOpacity");
            ShellContent.Children.Add(backdrop);

            var backdropTint = new Border
            {
                Background = new ImmutableSolidColorBrush(0x18101213),
                IsHitTestVisible = false
            };
            SpanShell(backdropTint);
            ShellContent.Children.Add(backdropTint);

            var thanksgivingLeaves = new ThanksgivingLeaves();
            SpanShell(thanksgivingLeaves);
            thanksgivingLeaves.Bind(Visual.IsVisibleProperty, new Binding("ThanksgivingDecorationsActive"));
            ShellContent.Children.Add(thanksgivingLeaves);

            var thanksgivingCorner = new ThanksgivingCorner
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0)
            };
            Grid.SetRow(thanksgivingCorner, 0);
            Grid.SetColumn(thanksgivingCorner, 1);
            thanksgivingCorner.Bind(Visual.IsVisibleProperty, new Binding("ThanksgivingDecorationsActive"));
            ShellContent.Children.Add(thanksgivingCorner);

            var halloweenGhosts = new HalloweenSidebarGhosts();
            SpanShell(halloweenGhosts);
            halloweenGhosts.Bind(Visual.IsVisibleProperty, new Binding("HalloweenDecorationsActive"));
            ShellContent.Children.Add(halloweenGhosts);

            var halloweenWeb = new HalloweenShellWeb
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            halloweenWeb.Bind(Visual.IsVisibleProperty, new Binding("HalloweenDecorationsActive"));
            Grid.SetRow(halloweenWeb, 0);
            Grid.SetColumn(halloweenWeb, 1);
            ShellContent.Children.Add(halloweenWeb);

            var sidebarGlow = new Border
            {
                Width = 112,
                Margin = new Thickness(214, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            };
            SpanShell(sidebarGlow);
            sidebarGlow.Background = CreateHorizontalGradient(sidebarGlow,
                ("ThemeColor00C45112", 0),
                ("ThemeColor06C45112", 0.22),
                ("ThemeColor18D46118", 0.42),
                ("ThemeColor27DB6B1C", 0.5),
                ("ThemeColor18D46118", 0.58),
                ("ThemeColor06C45112", 0.78),
                ("ThemeColor00C45112", 1));
            sidebarGlow.OpacityMask = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0x00FFFFFF), 0),
                    new GradientStop(Color.FromUInt32(0x65FFFFFF), 0.18),
                    new GradientStop(Color.FromUInt32(0xFFFFFFFF), 0.48),
                    new GradientStop(Color.FromUInt32(0xFFFFFFFF), 0.58),
                    new GradientStop(Color.FromUInt32(0x55FFFFFF), 0.82),
                    new GradientStop(Color.FromUInt32(0x00FFFFFF), 1)
                }
            };
            ShellContent.Children.Add(sidebarGlow);

            var sidebar = new Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18)
            };
            Grid.SetRow(sidebar, 0);
            Grid.SetRowSpan(sidebar, 2);
            Grid.SetColumn(sidebar, 0);
            ShellContent.Children.Add(sidebar);

            var sidebarGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
            sidebar.Child = sidebarGrid;

            var header = new StackPanel
            {
                Margin = new Thickness(4, 4, 4, 22),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Spacing = 7
            };
            Grid.SetRow(header, 0);
            sidebarGrid.Children.Add(header);

            var crest = new Grid
            {
                Width = 194,
                Height = 194,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            header.Children.Add(crest);

            var crestGlow = new Border
            {
                Width = 142,
                Height = 142,
                CornerRadius = new CornerRadius(71),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            BindResource(crestGlow, Border.BackgroundProperty, crestGlow, "ThemeBrush0CDC6018");
            BindResource(crestGlow, Border.BoxShadowProperty, crestGlow, "ShellLogoGlow");
            crest.Children.Add(crestGlow);

            var crestImage = new Image
            {
                Source = LoadAssetBitmap("EvolutionIsleCrestV2Tight.png"),
                Width = 194,
                Height = 194,
                HorizontalAlignment = HorizontalAlignment.Center,
                Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapInterpolationMode(crestImage, BitmapInterpolationMode.HighQuality);
            crest.Children.Add(crestImage);

            var playersPerch = new Border
            {
                Padding = new Thickness(10, 6),
                Margin = new Thickness(4, 2, 4, 0),
                CornerRadius = new CornerRadius(7),
                Background = new ImmutableSolidColorBrush(0xB0101417),
                BorderThickness = new Thickness(1)
            };
            playersPerch.Classes.Add("petPerchSidebar");
            BindResource(playersPerch, Border.BorderBrushProperty, playersPerch, "ThemeBrush493529");
            header.Children.Add(playersPerch);

            var playersRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 7
            };
            playersPerch.Child = playersRow;

            var playersLabel = new TextBlock
            {
                Text = "PLAYERS ONLINE",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(playersLabel, TextBlock.ForegroundProperty, playersLabel, "SecondaryTextBrush");
            playersRow.Children.Add(playersLabel);

            var playersCount = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            playersCount.Bind(TextBlock.TextProperty, new Binding("ServerPlayerCount"));
            BindResource(playersCount, TextBlock.ForegroundProperty, playersCount, "ThemeBrushFF9A3D");
            playersRow.Children.Add(playersCount);

            var navigation = new StackPanel { Spacing = 3 };
            Grid.SetRow(navigation, 1);
            sidebarGrid.Children.Add(navigation);

            var navigationLabel = new TextBlock
            {
                Text = "NAVIGATION",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(8, 0, 0, 8)
            };
            BindResource(navigationLabel, TextBlock.ForegroundProperty, navigationLabel, "SecondaryTextBrush");
            navigation.Children.Add(navigationLabel);

            navigation.Children.Add(CreateNavigationButton("IsMapActive", "ShowMapCommand",
                CreateNavigationContent(CreateNavIcon("M14.106 5.553 C14.669 5.835 15.331 5.835 15.894 5.553 L19.553 3.723 A1 1 0 0 1 21 4.619 V17.383 A1 1 0 0 1 20.447 18.277 L15.894 20.554 C15.331 20.835 14.669 20.835 14.106 20.554 L9.894 18.448 C9.331 18.167 8.669 18.167 8.106 18.448 L4.447 20.278 A1 1 0 0 1 3 19.381 V6.618 A1 1 0 0 1 3.553 5.724 L8.106 3.447 C8.669 3.166 9.331 3.166 9.894 3.447 Z M15 5.764 V20.764 M9 3.236 V18.236"), "Map")));

            navigation.Children.Add(CreateNavigationButton("IsStoreActive", "ShowStoreCommand",
                CreateNavigationContent(CreateNavIcon("M16 10 A4 4 0 0 1 8 10 M3.103 6.034 H20.897 M3.4 5.467 C3.141 5.812 3 6.233 3 6.667 V20 A2 2 0 0 0 5 22 H19 A2 2 0 0 0 21 20 V6.667 C21 6.234 20.86 5.813 20.6 5.467 L18.6 2.8 A2 2 0 0 0 17 2 H7 A2 2 0 0 0 5.4 2.8 Z"), "Skin Store")));

            navigation.Children.Add(CreateNavigationButton("IsBlackMarketActive", "ShowBlackMarketCommand",
                CreateNavigationContent(CreateNavIcon("M12 2 V22 M17 5 H9.5 A3.5 3.5 0 0 0 9.5 12 H14.5 A3.5 3.5 0 0 1 14.5 19 H6"), "Black Market")));

            var bulletinBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFE84545),
                CornerRadius = new CornerRadius(11),
                MinWidth = 21,
                Height = 21,
                Padding = new Thickness(5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            bulletinBadge.Bind(Visual.IsVisibleProperty, new Binding("BulletinBoard.HasActionsRequired"));
            bulletinBadge.Bind(ToolTip.TipProperty, new Binding("BulletinBoard.BadgeDescription"));
            bulletinBadge.Bind(AutomationProperties.NameProperty, new Binding("BulletinBoard.BadgeDescription"));

            var bulletinBadgeText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            bulletinBadgeText.Bind(TextBlock.TextProperty, new Binding("BulletinBoard.BadgeText"));
            bulletinBadge.Child = bulletinBadgeText;

            var bulletinContent = CreateNavigationContent(CreateNavIcon("M16 3 L21 8 L18 9 L15 12 L15 16 L8 9 L12 9 L15 6 Z M11.5 12.5 L4 20"), "Bulletin Board");
            bulletinContent.Spacing = 9;
            bulletinContent.Children.Add(bulletinBadge);

            var bulletinButton = CreateNavigationButton("IsBulletinBoardActive", "ShowBulletinBoardCommand", bulletinContent);
            bulletinButton.Bind(Visual.IsVisibleProperty, new Binding("IsBulletinPreviewAvailable"));
            navigation.Children.Add(bulletinButton);

            var petHubIcon = new Image
            {
                Source = LoadAssetBitmap("EvoCoinFootprint.png"),
                Width = 21,
                Height = 23,
                Stretch = Stretch.Uniform
            };
            var petHubButton = CreateNavigationButton("IsPetHubActive", "ShowPetHubCommand",
                CreateNavigationContent(petHubIcon, "Pet Hub"));
            petHubButton.Bind(Visual.IsVisibleProperty, new Binding("IsPetHubAvailable"));
            navigation.Children.Add(petHubButton);

            navigation.Children.Add(CreateNavigationButton("IsCollectionActive", "ShowCollectionCommand",
                CreateNavigationContent(CreateNavIcon("M3 3 H21 A1 1 0 0 1 22 4 V7 A1 1 0 0 1 21 8 H3 A1 1 0 0 1 2 7 V4 A1 1 0 0 1 3 3 Z M4 8 V19 A2 2 0 0 0 6 21 H18 A2 2 0 0 0 20 19 V8 M10 12 H14"), "Collection")));

            var dinoStorageIcon = CreateNavIcon("M11 21.73 C11.62 22.09 12.38 22.09 13 21.73 L20 17.73 A2 2 0 0 0 21 16 V8 A2 2 0 0 0 20 6.27 L13 2.27 A2 2 0 0 0 11 2.27 L4 6.27 A2 2 0 0 0 3 8 V16 A2 2 0 0 0 4 17.73 Z M12 22 V12 M3.29 7 L12 12 L20.71 7 M7.5 4.27 L16.5 9.42");
            dinoStorageIcon.Width = 21;
            navigation.Children.Add(CreateNavigationButton("IsDinoStorageActive", "ShowMyDinosaursCommand",
                CreateNavigationContent(dinoStorageIcon, "Dino Storage")));

            navigation.Children.Add(CreateNavigationButton("IsSettingsActive", "ShowSettingsCommand",
                CreateNavigationContent(CreateNavIcon("M9.671 4.136 A2.34 2.34 0 0 1 14.33 4.136 A2.34 2.34 0 0 0 17.649 6.051 A2.34 2.34 0 0 1 19.979 10.084 A2.34 2.34 0 0 0 19.979 13.915 A2.34 2.34 0 0 1 17.649 17.948 A2.34 2.34 0 0 0 14.33 19.863 A2.34 2.34 0 0 1 9.671 19.863 A2.34 2.34 0 0 0 6.351 17.948 A2.34 2.34 0 0 1 4.021 13.915 A2.34 2.34 0 0 0 4.021 10.084 A2.34 2.34 0 0 1 6.35 6.051 A2.34 2.34 0 0 0 9.671 4.136 M12 9 A3 3 0 1 0 12 15 A3 3 0 1 0 12 9"), "Settings")));

            var staffSection = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 8, 0, 12)
            };
            Grid.SetRow(staffSection, 2);
            staffSection.Bind(Visual.IsVisibleProperty, new Binding("IsAdmin"));
            sidebarGrid.Children.Add(staffSection);

            var staffDivider = new Border
            {
                Height = 1,
                Margin = new Thickness(6, 0, 6, 8)
            };
            BindResource(staffDivider, Border.BackgroundProperty, staffDivider, "PanelBorderBrush");
            staffSection.Children.Add(staffDivider);

            staffSection.Children.Add(CreateNavigationButton("IsAdminHubActive", "ShowAdminControlCommand",
                CreateNavigationContent(CreateNavIcon("M20 13 C20 18 16.5 20.5 12.34 21.95 A1 1 0 0 1 11.67 21.94 C7.5 20.5 4 18 4 13 V6 A1 1 0 0 1 5 5 C7 5 9.5 3.8 11.24 2.28 A1.17 1.17 0 0 1 12.76 2.28 C14.51 3.81 17 5 19 5 A1 1 0 0 1 20 6 Z M9 12 L11 14 L15 10"), "Admin Hub")));

            var ownerHubButton = CreateNavigationButton("IsOwnerHubActive", "ShowOwnerManagementCommand",
                CreateNavigationContent(CreateNavIcon("M11.562 3.266 A.5 .5 0 0 1 12.438 3.266 L15.39 8.87 A1 1 0 0 0 16.906 9.164 L21.183 5.5 A.5 .5 0 0 1 21.981 6.019 L19.147 16.265 A1 1 0 0 1 18.191 16.999 H5.81 A1 1 0 0 1 4.853 16.265 L2.02 6.02 A.5 .5 0 0 1 2.818 5.501 L7.094 9.165 A1 1 0 0 0 8.61 8.871 Z M5 21 H19"), "Owner Hub"));
            ownerHubButton.Bind(Visual.IsVisibleProperty, new Binding("IsOwner"));
            staffSection.Children.Add(ownerHubButton);

            var versionFooter = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            Grid.SetRow(versionFooter, 3);
            sidebarGrid.Children.Add(versionFooter);

            var versionCard = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF171719),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8)
            };
            BindResource(versionCard, Border.BorderBrushProperty, versionCard, "ThemeBrush4A3525");
            versionFooter.Children.Add(versionCard);

            var versionStack = new StackPanel { Spacing = 2 };
            versionCard.Child = versionStack;

            var versionLabel = new TextBlock
            {
                Text = "CURRENT VERSION",
                FontSize = 9,
                FontWeight = FontWeight.Bold
            };
            BindResource(versionLabel, TextBlock.ForegroundProperty, versionLabel, "SecondaryTextBrush");
            versionStack.Children.Add(versionLabel);

            var versionText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            versionText.Bind(TextBlock.TextProperty, new Binding("DisplayVersion"));
            BindResource(versionText, TextBlock.ForegroundProperty, versionText, "PrimaryTextBrush");
            versionStack.Children.Add(versionText);

            var updateButton = new Button
            {
                Width = 40,
                Height = 40,
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new ImmutableSolidColorBrush(0xFF2A2B2D),
                BorderThickness = new Thickness(1),
                FontSize = 23,
                FontWeight = FontWeight.Bold,
                Content = "↻"
            };
            Grid.SetColumn(updateButton, 1);
            updateButton.Bind(Button.CommandProperty, new Binding("CheckForUpdatesCommand"));
            BindResource(updateButton, TemplatedControl.BorderBrushProperty, updateButton, "ThemeBrushD97A1D");
            BindResource(updateButton, TemplatedControl.ForegroundProperty, updateButton, "ThemeBrushFF9A3D");
            updateButton.Bind(ToolTip.TipProperty, new Binding("UpdateStatus"));
            versionFooter.Children.Add(updateButton);

            var contentArea = new Border { Background = new ImmutableSolidColorBrush(0x00FFFFFF) };
            Grid.SetRow(contentArea, 0);
            Grid.SetColumn(contentArea, 1);
            ShellContent.Children.Add(contentArea);

            var contentGrid = new Grid();
            contentArea.Child = contentGrid;

            var contentEdgeGlow = new Border
            {
                Width = 42,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            };
            contentEdgeGlow.Background = CreateHorizontalGradient(contentEdgeGlow,
                ("ThemeColor20B85A1B", 0),
                ("ThemeColor0DC45112", 0.32),
                ("ThemeColor00C45112", 1));
            contentGrid.Children.Add(contentEdgeGlow);

            var contentEdge = new Border
            {
                Width = 1,
                HorizontalAlignment = HorizontalAlignment.Left,
                Opacity = 0.72,
                IsHitTestVisible = false
            };
            BindResource(contentEdge, Border.BackgroundProperty, contentEdge, "ThemeBrush6B472D");
            contentGrid.Children.Add(contentEdge);

            var contentTopLine = new Border
            {
                Height = 2,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false
            };
            contentTopLine.Background = CreateHorizontalGradient(contentTopLine,
                ("ThemeColor00D96616", 0),
                ("ThemeColorD0F1842B", 0.48),
                ("ThemeColor00D96616", 1));
            contentGrid.Children.Add(contentTopLine);

            var pageHost = new ContentControl();
            pageHost.Bind(ContentControl.ContentProperty, new Binding("CurrentView"));
            contentGrid.Children.Add(pageHost);

            var statusBar = new Border
            {
                Background = new ImmutableSolidColorBrush(0xE0111315),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 11)
            };
            Grid.SetRow(statusBar, 1);
            Grid.SetColumn(statusBar, 1);
            BindResource(statusBar, Border.BorderBrushProperty, statusBar, "ThemeBrush493529");
            ShellContent.Children.Add(statusBar);

            var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            statusBar.Child = statusGrid;

            var statusItems = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusGrid.Children.Add(statusItems);

            statusItems.Children.Add(CreateStatusText("GameStatus", "Game: {0}"));

            var voiceDot = new Ellipse
            {
                Width = 5,
                Height = 5,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(voiceDot, Shape.FillProperty, voiceDot, "ThemeBrushD76A18");
            statusItems.Children.Add(voiceDot);

            statusItems.Children.Add(CreateStatusText("VoicePublisher.Status", "Voice: {0}"));

            statusItems.Children.Add(new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = new ImmutableSolidColorBrush(0xFF4DAF61),
                VerticalAlignment = VerticalAlignment.Center
            });

            statusItems.Children.Add(CreateStatusText("CompanionStatus", "Companion: {0}"));

            var dailySpinButton = new Button
            {
                Content = "Daily Spin",
                Margin = new Thickness(12, 0, 0, 0),
                Padding = new Thickness(16, 6)
            };
            Grid.SetColumn(dailySpinButton, 1);
            dailySpinButton.Click += DailySpin_Click;
            BindResource(dailySpinButton, TemplatedControl.BackgroundProperty, dailySpinButton, "ThemeBrushA84408");
            BindResource(dailySpinButton, TemplatedControl.ForegroundProperty, dailySpinButton, "ThemeBrushFFF1D6");
            statusGrid.Children.Add(dailySpinButton);

            PetPreviewHost = new ContentControl
            {
                Name = "PetPreviewHost",
                Margin = new Thickness(0, 0, 0, 55),
                VerticalAlignment = VerticalAlignment.Stretch,
                IsVisible = false,
                IsHitTestVisible = false
            };
            nameScope.Register("PetPreviewHost", PetPreviewHost);
            root.Children.Add(PetPreviewHost);

            DailySpinHost = new ContentControl
            {
                Name = "DailySpinHost",
                IsVisible = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            nameScope.Register("DailySpinHost", DailySpinHost);
            root.Children.Add(DailySpinHost);

            nameScope.Complete();
        }

        /// <summary>
        /// ShellContent is a 2x2 grid, so this makes the control cover the sidebar, content and
        /// status bar.
        /// </summary>
        private static void SpanShell(Control control)
        {
            Grid.SetRowSpan(control, 2);
            Grid.SetColumnSpan(control, 2);
        }

        /// <summary>
        /// Binding to the resource observable means the value updates whenever the resource behind
        /// the key changes.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, IResourceHost host, string key)
            => target.Bind(property, host.GetResourceObservable(key));

        /// <summary>
        /// Runs left to right. Offsets are fixed, and each stop's color is bound to its key, so a
        /// stop ("ThemeColor27DB6B1C", 0.5) sits at the middle and recolors with that resource.
        /// </summary>
        private static LinearGradientBrush CreateHorizontalGradient(IResourceHost host, params (string Key, double Offset)[] stops)
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
            };

            foreach (var (key, offset) in stops)
            {
                var stop = new GradientStop { Offset = offset };
                BindResource(stop, GradientStop.ColorProperty, host, key);
                brush.GradientStops.Add(stop);
            }

            return brush;
        }

        private static Bitmap LoadAssetBitmap(string fileName)
            => new(AssetLoader.Open(new Uri($"avares://IsleCompanion/Assets/{fileName}")));

        private static Path CreateNavIcon(string data)
        {
            var icon = new Path { Data = Geometry.Parse(data) };
            icon.Classes.Add("navIcon");
            return icon;
        }

        private static StackPanel CreateNavigationContent(Control icon, string text)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            content.Children.Add(icon);
            content.Children.Add(new TextBlock { Text = text });
            return content;
        }

        private static Button CreateNavigationButton(string activePath, string commandPath, Control content)
        {
            var button = new Button { Content = content };
            button.Classes.Add("navigation");
            // Toggles the "active" class with the bound boolean, so the current page's button can
            // be styled differently.
            button.BindClass("active", new Binding(activePath), null!);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        private static TextBlock CreateStatusText(string path, string format)
        {
            var text = new TextBlock();
            // The format wraps the bound value, so a value Running under "Game: {0}" shows as
            // "Game: Running".
            text.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
            BindResource(text, TextBlock.ForegroundProperty, text, "SecondaryTextBrush");
            return text;
        }
    }
}
