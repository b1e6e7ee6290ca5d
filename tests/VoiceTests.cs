/*
 * Tests hotkeys, the deafen badge and voice-engine control against a real X display. Key and
 * button presses are injected through XTest, and overlay windows are tracked through Avalonia's
 * class-level opened and closed events. Engine commands are read back from the calls.log that
 * StandInEngine directs the engine to write. Each test builds fresh services over its own settings
 * file from NewSettings and polls for asynchronous effects with Until.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using IsleCompanion.Views;

namespace IsleCompanion.Tests;

/// <summary>
/// DisableParallelization keeps xUnit from running this collection alongside any other, because
/// environment variables and the X display are shared by the whole process.
/// </summary>
[CollectionDefinition(nameof(VoiceTests), DisableParallelization = true)]
public sealed class VoiceTestsCollection;

/// <summary>
/// Voice and hotkeys. Keys are pressed on an X display through XTest, as a keyboard would (an
/// Xvfb is started when DISPLAY is unset); the voice engine is the stand-in in stubs/mumble. These
/// tests change PATH and so run alone.
/// </summary>
[Collection(nameof(VoiceTests))]
public sealed class VoiceTests
{
    /// <summary>
    /// These are the standard X keysyms for left Control, Alt and Shift; PressAsync maps each one
    /// to a keycode of the open display.
    /// </summary>
    private const nuint Ctrl = 0xFFE3, Alt = 0xFFE9, Shift = 0xFFE1;

    /// <summary>
    /// Reading Display runs Keyboard's static initializer, so the display, and Xvfb if needed,
    /// exists before a test body builds any service; zero means XOpenDisplay failed.
    /// </summary>
    public VoiceTests() => Assert.NotEqual(0, Keyboard.Display);

    [AvaloniaFact]
    public async Task HotkeyPressesToggleTheLiveMapOverlayAndDeafen()
    {
        var settings = NewSettings();
        // Ctrl + Shift + F8 for the map, apart from the default keys that other tests' main windows may still hold.
        (settings.Settings.MapOverlayHotkeyVirtualKey, settings.Settings.MapOverlayHotkeyModifiers) = (0x77, 0x6);
        using var voice = new VoiceControlService(settings);
        using var hotkeys = NewHotkeys(settings, voice);
        var open = 0;
        // The counter goes up and down with MapOverlayWindow instances; disposing the returned
        // handles removes these class handlers, so later tests are not counted.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<MapOverlayWindow>((_, _) => open++);
        using var closed = Window.WindowClosedEvent.AddClassHandler<MapOverlayWindow>((_, _) => open--);

        // Hotkeys must be applied before any press, and Apply reports its outcome as a string.
        Assert.StartsWith("Hotkeys ready", hotkeys.Apply(settings.Settings));
        await Keyboard.PressAsync(Ctrl, Shift, 0xFFC5);
        await Until(() => open == 1);
        await Keyboard.PressAsync(Ctrl, Shift, 0xFFC5);
        await Until(() => open == 0);
        // This test never sets the deafen binding, so Ctrl+Alt+D comes from the default settings.
        await Keyboard.PressAsync(Ctrl, Alt, 'd');
        await Until(() => voice.IsDeafened);
        await Keyboard.PressAsync(Ctrl, Alt, 'd');
        await Until(() => !voice.IsDeafened);
    }

    [AvaloniaFact]
    public async Task AHotkeyOnAKeyAlreadyInUseIsRefused()
    {
        var settings = NewSettings();
        // Push-to-talk gets the same key and modifiers as deafen, so the two bindings collide. The
        // message and the press below show that the deafen binding is the one refused.
        settings.Settings.VoicePushToTalkVirtualKey = settings.Settings.VoiceDeafenHotkeyVirtualKey;
        settings.Settings.VoicePushToTalkModifiers = settings.Settings.VoiceDeafenHotkeyModifiers;
        using var voice = new VoiceControlService(settings);
        using var hotkeys = NewHotkeys(settings, voice);

        Assert.EndsWith("Refused because its key is already in use: Toggle Deafen.", hotkeys.Apply(settings.Settings));
        await Keyboard.PressAsync(Ctrl, Alt, 'd');
        Assert.False(voice.IsDeafened);
    }

    [AvaloniaFact]
    public async Task TheDeafenBadgeFollowsTheSettingAndTheDeafenState()
    {
        var settings = NewSettings();
        using var voice = new VoiceControlService(settings);
        DeafenOverlayWindow? badge = null;
        using var opened = Window.WindowOpenedEvent.AddClassHandler<DeafenOverlayWindow>((window, _) => badge = window);
        // Only the tracked window clears the reference, so closing an older badge cannot wipe a
        // newer one.
        using var closed = Window.WindowClosedEvent.AddClassHandler<DeafenOverlayWindow>((window, _) => badge = window == badge ? null : badge);
        using var overlay = new DeafenOverlayService(voice, settings);
        // Returns null when there is no badge or its content is not a Border holding a TextBlock.
        string? Text() => ((badge?.Content as Border)?.Child as TextBlock)?.Text;

        // There is no wait here, so the badge must already be open and showing the off state when
        // DeafenOverlayService is constructed.
        Assert.Contains("DEAFEN OFF", Text());
        voice.ToggleDeafen();
        await Until(() => Text()?.Contains("DEAFENED") == true);
        // Turning the setting off must close the badge, and turning it back on must reopen it with
        // the current deafen state rather than a fresh off state.
        settings.Settings.ShowDeafenOverlay = false;
        await Until(() => badge is null);
        settings.Settings.ShowDeafenOverlay = true;
        await Until(() => Text()?.Contains("DEAFENED") == true);
    }

    [Fact]
    public async Task ConnectPushToTalkDeafenAndDisconnectReachTheVoiceEngine()
    {
        await using var backend = await StandInBackend.StartAsync();
        // Constructed before any engine launch, so the changed PATH is in place when the publisher
        // connects.
        using var engine = new StandInEngine();
        var settings = NewSettings();
        settings.Settings.VoiceSettingsEnabled = true;
        settings.Settings.VoicePushToTalkVirtualKey = 0x05; // Mouse 4
        using var voice = new VoiceControlService(settings);
        // Start runs before the click, so the push-to-talk button press is picked up.
        voice.Start();
        using var publisher = NewPublisher(backend.CreateClient(), settings);
        Assert.Equal("Disconnected", publisher.Status);

        await publisher.ConnectVoiceAsync();
        Assert.True(publisher.IsConnected);
        Assert.Equal("Connected", publisher.Status);
        // One press and release should yield starttalking followed by stoptalking.
        await Keyboard.ClickAsync(8); // Mouse 4
        voice.ToggleDeafen();
        // The deafen command is recorded asynchronously, so the test polls before disconnecting.
        await Until(() => engine.Calls.Contains("rpc deaf"));
        await publisher.DisconnectVoiceAsync();

        Assert.True(publisher.IsDisconnected);
        Assert.Equal("Disconnected", publisher.Status);
        // The first call is the connect URL with a user part before @ and the local server on
        // Mumble's usual port; the remaining calls must match this exact order.
        Assert.Matches(@"^connect mumble://[^@]+@127\.0\.0\.1:64738/", engine.Calls[0]);
        Assert.Equal(["rpc starttalking", "rpc stoptalking", "rpc deaf", "close"], engine.Calls.Skip(1));
    }

    [AvaloniaFact]
    public async Task ChosenAudioDevicesAreSavedAndTheEngineRestartsWithThem()
    {
        await using var backend = await StandInBackend.StartAsync();
        using var engine = new StandInEngine();
        var settings = NewSettings();
        using var voice = new VoiceControlService(settings);
        using var publisher = NewPublisher(backend.CreateClient(), settings);
        var page = new SettingsViewModel(settings, NewHotkeys(settings, voice), voice, publisher)
        {
            SelectedInputDevice = new AudioDeviceOption("usb-mic", "USB Microphone", false),
            SelectedOutputDevice = new AudioDeviceOption("headset", "Headset", false)
        };

        // Applying must save both device ids to settings and restart the engine with them.
        await page.ApplyAudioDevicesAsync();

        Assert.Equal("Voice reconnected with microphone: USB Microphone; speakers: Headset.", page.VoiceStatus);
        Assert.Equal(("usb-mic", "headset"), (settings.Settings.VoiceInputDeviceId, settings.Settings.VoiceOutputDeviceId));
        // Only the last recorded call is checked, since the restart comes after any earlier
        // launch.
        Assert.EndsWith("input=usb-mic output=headset", engine.Calls.Last());
        await publisher.DisconnectVoiceAsync();
        // Called with a fresh NewSettings service, whose file holds defaults, rather than the
        // settings this test changed.
        MumbleAudioDeviceService.PrepareManagedVoiceForAppLaunch(NewSettings());
    }

    [Fact]
    public async Task WithoutAVoiceEngineVoiceSaysNotInstalledAndNothingThrows()
    {
        var settings = NewSettings();
        using var publisher = NewPublisher(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }, settings);
        using var voice = new VoiceControlService(settings);
        // No StandInEngine is created here, so the stub folder is not on PATH, and the test
        // expects connect and deafen to fail quietly.
        voice.Start();

        await publisher.ConnectVoiceAsync();
        voice.ToggleDeafen();

        Assert.Equal("Not installed", publisher.Status);
        Assert.Equal("Voice engine not installed", publisher.Title);
        Assert.False(publisher.IsConnected);
    }

    private static SettingsService NewSettings()
    {
        // A new Guid folder per call means no test sees another test's saved values; Load runs
        // before callers read any setting.
        var settings = new SettingsService(Path.Combine(Path.GetTempPath(), "voice-tests-" + Guid.NewGuid().ToString("N"), "settings.json"));
        settings.Load();
        return settings;
    }

    private static OverlayHotkeyService NewHotkeys(SettingsService settings, VoiceControlService voice)
    {
        var session = new AuthSession();
        // The hotkey service needs a MapViewModel for the map overlay; its API client points at a
        // local address and this test makes no real request.
        var api = new EvolutionApiService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }, session, new SessionStorageService(Path.GetTempPath()));
        return new OverlayHotkeyService(new MapViewModel(api, new CurrentPlayerPositionCoordinator(api), settings, false), voice);
    }

    private static MumblePositionPublisher NewPublisher(HttpClient client, SettingsService settings)
    {
        var session = new AuthSession();
        var api = new EvolutionApiService(client, session, new SessionStorageService(Path.GetTempPath()));
        return new MumblePositionPublisher(api, new CurrentPlayerPositionCoordinator(api), session, settings);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks every 20 ms for up to 5000 ms, about 250 waits. The final assert re-checks once,
        // so a late success still passes and a timeout fails.
        for (var waited = 0; !condition() && waited < 5000; waited += 20) await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>
    /// Puts stubs/mumble first on the PATH with its own record, and takes it off again.
    /// </summary>
    private sealed class StandInEngine : IDisposable
    {
        /// <summary>
        /// Captured when the object is created, so Dispose can restore the PATH that was in place
        /// before.
        /// </summary>
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "mumble-standin-" + Guid.NewGuid().ToString("N"));

        public StandInEngine()
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "mumble"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
            // Prepending the stub folder makes it win over any engine found later on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "mumble") + Path.PathSeparator + _path);
            // Gives the stub a folder unique to this instance, where it writes calls.log.
            Environment.SetEnvironmentVariable("MUMBLE_STANDIN_DIR", _directory);
        }

        /// <summary>
        /// Returns an empty array until the stub has written its first call.
        /// </summary>
        public string[] Calls => File.Exists(Path.Combine(_directory, "calls.log")) ? File.ReadAllLines(Path.Combine(_directory, "calls.log")) : [];

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("MUMBLE_STANDIN_DIR", null);
        }
    }

    /// <summary>
    /// Presses keys and mouse buttons on the X display that the app's key state reads.
    /// </summary>
    private static class Keyboard
    {
        /// <summary>
        /// Opened first, so DISPLAY names the display before the app's classes look for one.
        /// </summary>
        public static readonly nint Display = Open();

        [DllImport("libX11.so.6")]
        private static extern nint XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern byte XKeysymToKeycode(nint display, nuint keysym);

        [DllImport("libX11.so.6")]
        private static extern int XFlush(nint display);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeKeyEvent(nint display, uint keycode, bool press, nuint delay);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeButtonEvent(nint display, uint button, bool press, nuint delay);

        public static async Task ClickAsync(uint button)
        {
            // The pauses space events apart so the app reads a separate button-down and button-up
            // state.
            await Task.Delay(200);
            XTestFakeButtonEvent(Display, button, true, 0);
            XFlush(Display);
            await Task.Delay(300);
            XTestFakeButtonEvent(Display, button, false, 0);
            XFlush(Display);
            await Task.Delay(300);
        }

        /// <summary>
        /// Holds the keys (X keysyms) down together, then lets them go. The app first sees them up:
        /// keys already held when hotkeys are applied do not fire.
        /// </summary>
        public static async Task PressAsync(params nuint[] keysyms)
        {
            await Task.Delay(200);
            // Keys go down in the order given, so modifiers passed first are already held when the
            // last key arrives. XFlush sends the queued fake events to the server at once.
            foreach (var keysym in keysyms) XTestFakeKeyEvent(Display, XKeysymToKeycode(Display, keysym), true, 0);
            XFlush(Display);
            await Task.Delay(300);
            // Releasing in reverse order lets the main key go up before the modifiers.
            foreach (var keysym in keysyms.Reverse()) XTestFakeKeyEvent(Display, XKeysymToKeycode(Display, keysym), false, 0);
            XFlush(Display);
            await Task.Delay(300);
        }

        private static nint Open()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // Starts at display 90 and moves to the next number while a socket for that number
                // already exists, so a running server is not reused.
                var number = 90;
                while (File.Exists($"/tmp/.X11-unix/X{number}")) number++;
                // -terminate: the server quits when this test process, its last client, exits.
                Process.Start(new ProcessStartInfo("Xvfb", $":{number} -nolisten tcp -terminate") { UseShellExecute = false, RedirectStandardError = true });
                // Waits up to 10000 ms, in 50 ms steps, for the new server's socket to appear.
                for (var waited = 0; !File.Exists($"/tmp/.X11-unix/X{number}") && waited < 10000; waited += 50) Thread.Sleep(50);
                // Setting DISPLAY lets both XOpenDisplay below and the app's own classes find the
                // same server.
                Environment.SetEnvironmentVariable("DISPLAY", $":{number}");
            }
            var display = XOpenDisplay(Environment.GetEnvironmentVariable("DISPLAY")!);
            Assert.NotEqual(0, display);
            return display;
        }
    }
}
