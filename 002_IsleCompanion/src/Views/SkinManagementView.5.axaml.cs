using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using IsleCompanion.Components;
using IsleCompanion.Models;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class SkinManagementView : UserControl
{
    SkinManagementViewModel? _vm;
    SkinGridRebuildKey _lastSkinGridRebuildKey;

    static readonly FuncTemplate<Panel?> SkinGridItemsPanel = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Left
    });

    public SkinManagementView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Unsubscribe from old VM
        if (_vm is not null)
        {
            // Handlers are detached from the previous view model so it cannot keep driving this
            // view after the DataContext changes.
            _vm.NotifyAvailable -= ShowNotification;
            _vm.NotifyError -= ShowError;
            _vm.LocalChanged -= OnLocalChanged;
            _vm.RemoteChanged -= OnRemoteChanged;
            _vm.PropertyChanged -= VmOnPropertyChanged;
        }

        _vm = DataContext as SkinManagementViewModel;

        // Subscribe to new VM
        if (_vm is not null)
        {
            _vm.NotifyAvailable += ShowNotification;
            _vm.NotifyError += ShowError;
            _vm.LocalChanged += OnLocalChanged;
            _vm.RemoteChanged += OnRemoteChanged;
            _vm.PropertyChanged += VmOnPropertyChanged;
        }

        base.OnDataContextChanged(e);
    }

    void VmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SkinManagementViewModel.ActiveTab) || _vm is null) return;
        // Selecting a tab marks its view active; other tab names leave both flags unchanged.
        if (_vm.ActiveTab == "Local") _vm.LocalViewActive = true;
        else if (_vm.ActiveTab == "Remote") _vm.RemoteViewActive = true;
    }

    // --- Drag & Drop ---

    void OnDragOver(object? sender, DragEventArgs e)
    {
        var files = e.Data.GetFiles();
        // Copy is offered as soon as any dragged file ends in .zip, matching the check OnDrop
        // repeats.
        bool isZip = files != null && files.Any(f => f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
        e.DragEffects = isZip ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    void OnDragEnter(object? sender, DragEventArgs e)
    {
        var dz = this.FindControl<Border>("DropZone");
        if (dz != null)
        {
            var files = e.Data.GetFiles();
            bool isZip = files != null && files.Any(f => f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (isZip)
            {
                dz.BorderBrush = Avalonia.Media.Brush.Parse("#c4316c");
                dz.BorderThickness = new Avalonia.Thickness(2);
            }
        }
        e.Handled = true;
    }

    void OnDragLeave(object? sender, DragEventArgs e)
    {
        var dz = this.FindControl<Border>("DropZone");
        if (dz != null)
        {
            dz.BorderBrush = Avalonia.Media.Brush.Parse("#3c3c5c");
            dz.BorderThickness = new Avalonia.Thickness(1);
        }
        e.Handled = true;
    }

    async void OnDrop(object? sender, DragEventArgs e)
    {
        // The highlight is reset before any early return so the drop zone never stays in its
        // drag-over style.
        OnDragLeave(sender, e);

        var files = e.Data.GetFiles();

        if (files is null || !files.Any(f => f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
        {
            e.Handled = true;
            return;
        }

        string zipPath;
        // Only the first zip in a multi-file drop is imported; any other dropped files are
        // ignored.
        var first = files.First(f => f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

        // Files without a local path are copied into a temp folder so the import always receives a
        // filesystem path; a file with the same name there is overwritten.
        if (first.TryGetLocalPath() is { } localPath)
            zipPath = localPath;
        else
        {
            // Remote share path — copy to temp first
            var tempDir = Path.Combine(Path.GetTempPath(), "IsleCompanionLG");
            Directory.CreateDirectory(tempDir);
            var temp = Path.Combine(tempDir, first.Name);
            await using var src = await first.OpenReadAsync();
            await using var dst = File.Create(temp);
            await src.CopyToAsync(dst);
            zipPath = temp;
        }

        _vm?.ImportFromZip(zipPath);
        e.Handled = true;
    }

    // --- File import ---

    async void OnImportScripts(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(
            new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Import .scs skin files",
                AllowMultiple = true,
                FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("SCS Skin Files") { Patterns = ["*.scs"] }]
            });

        foreach (var f in files)
        {
            var path = f.TryGetLocalPath();
            // Picked files without a local path are skipped silently.
            if (path is not null)
                _vm?.ImportFromScs(path);
        }

        e.Handled = true;
    }

    // --- Skin grid rebuild ---

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        ProcessSkinGridRoster();
    }

    void OnRemoteChanged()
    {
        if (_vm is not null) _vm.HasPendingRemoteChanges = true;
        if (_vm?.RemoteViewActive == true)
        {
            // Setting false then true forces a property-changed notification even though the value
            // was already true, so observers of RemoteViewActive react again;
            // HasPendingRemoteChanges is set first so it is visible when they do.
            _vm.RemoteViewActive = false;
            _vm.RemoteViewActive = true;
        }
        else
            ProcessSkinGridRoster();
    }

    void OnLocalChanged() => ProcessSkinGridRoster();

    void ProcessSkinGridRoster()
    {
        var localGrid = this.FindControl<ItemsRepeater>("LocalSkinGrid");
        if (localGrid == null) return;
        var scrollViewer = localGrid.Parent as ScrollViewer;
        // Before layout the viewport width is zero, so no key is stored and the next size change
        // can still trigger a rebuild.
        if (scrollViewer?.Viewport.Width is not double width || width <= 0) return;

        var key = new SkinGridRebuildKey(width, _vm?.SelectedCharacter, _vm?.SelectedPreset);
        // The grid is rebuilt only when width, character or preset differ from the last rebuild;
        // record struct equality compares all three fields, so repeated size events at the same
        // width do nothing.
        if (key == _lastSkinGridRebuildKey) return;
        _lastSkinGridRebuildKey = key;

        var grid = this.FindControl<WrapPanel>("RemoteGridLayout");
        if (grid == null) return;

        grid.Children.Clear();
        double fwWidth = scrollViewer?.Viewport.Width ?? width;
        // Each card slot is taken as 110 units wide, so a 450-wide viewport gives 4 cards;
        // Math.Max keeps at least one card when the viewport is narrower than 110.
        int itemsPerRow = Math.Max(1, (int)(fwWidth / 110));
        for (int i = 0; i < itemsPerRow; i++)
        {
            grid.Children.Add(new SkinPreviewCard());
        }
    }
}

// Record equality compares contents, so we don't have to depend on reference identity.
readonly record struct SkinGridRebuildKey(double Width, PedalCharacter? Character, RackPreset? Preset);
