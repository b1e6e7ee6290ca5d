using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using IsleCompanion.Services;

namespace IsleCompanion.Tests;

public class LocalServicesTests
{
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("local-services-").FullName, name);

    [Fact]
    public void SettingsMissingOrNullInTheFileFallBackToTheirDefaults()
    {
        var path = TempFile("settings.json");
        File.WriteAllText(path, """{ "MapRefreshIntervalSeconds": null, "VoiceInputDeviceName": null, "ShowDeafenOverlay": false }""");
        var service = new SettingsService(path);
        service.Load();

        Assert.Equal(5, service.Settings.MapRefreshIntervalSeconds);
        Assert.Equal("System Default", service.Settings.VoiceInputDeviceName);
        Assert.Equal("Ctrl + Alt + M", service.Settings.MapOverlayHotkeyDisplay);
        Assert.False(service.Settings.ShowDeafenOverlay);
    }

    [Fact]
    public void ApplyingAThemeRecoloursTheResourcesTheViewsBindTo()
    {
        var app = new Application();
        AppAccentPreview.Initialize(app);
        var border = new Border();
        border.Bind(Border.BackgroundProperty, app.GetResourceObservable("ThemeBrushD96616"));
        Assert.Equal(Color.Parse("#D96616"), ((ISolidColorBrush)border.Background!).Color);

        try
        {
            AppAccentPreview.Apply("ice-blue");
            var blue = ((ISolidColorBrush)border.Background!).Color;
            Assert.True(blue.B > blue.R, $"ice-blue shows {blue}");
            Assert.Equal(blue.ToUInt32().ToString("X8"), AppAccentPreview.ColorFor("#D96616")[1..]);
        }
        finally
        {
            AppAccentPreview.Apply("orange");
        }

        Assert.Equal(Color.Parse("#D96616"), ((ISolidColorBrush)border.Background!).Color);
    }

    [Fact]
    public void PatchNotesShowOncePerVersion()
    {
        var path = TempFile("patch-notes-seen.txt");
        Assert.True(new PatchNotesService(path).ShouldShow());
        new PatchNotesService(path).MarkSeen();
        Assert.False(new PatchNotesService(path).ShouldShow());

        File.WriteAllText(path, "0.0.1");
        Assert.True(new PatchNotesService(path).ShouldShow());
    }
}
