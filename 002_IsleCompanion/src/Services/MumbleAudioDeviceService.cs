using System.Diagnostics;
using System.Text.Json;

namespace IsleCompanion.Services;

/// <summary>
/// The microphones and speakers the voice engine can use, and the choice handed to it. On Linux
/// the sound server lists them (pactl) and the engine is started with PULSE_SOURCE and
/// PULSE_SINK set to the choice; elsewhere only the system default is offered.
/// </summary>
public sealed class MumbleAudioDeviceService
{
    /// <summary>
    /// The profile of the engine that ships with the app, which MumbleAudioDefaults tunes once.
    /// </summary>
    private static string ManagedProfilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mumble", "Mumble", "mumble_settings.json");

    public IReadOnlyList<AudioDeviceOption> GetInputDevices() => List("sources");

    public IReadOnlyList<AudioDeviceOption> GetOutputDevices() => List("sinks");

    public async Task ApplyAndReconnectAsync(AudioDeviceOption input, AudioDeviceOption output, MumblePositionPublisher publisher)
    {
        UseDevices(input.Id, output.Id);
        // The engine picks its devices when it starts, so it is closed and started again.
        await publisher.DisconnectVoiceAsync();
        await publisher.ConnectVoiceAsync();
    }

    /// <summary>
    /// Before the first connect: the saved devices, and on Windows the bundled engine's audio
    /// defaults.
    /// </summary>
    public static void PrepareManagedVoiceForAppLaunch(SettingsService settings)
    {
        UseDevices(settings.Settings.VoiceInputDeviceId, settings.Settings.VoiceOutputDeviceId);
        if (OperatingSystem.IsWindows() && MumbleVoiceEngine.Locate() is not null)
            MumbleAudioDefaults.Migrate(ManagedProfilePath);
    }

    private static void UseDevices(string inputId, string outputId)
    {
        // An empty id is the system default, which the engine uses when nothing is set.
        MumbleVoiceEngine.StartEnvironment["PULSE_SOURCE"] = string.IsNullOrEmpty(inputId) ? null : inputId;
        MumbleVoiceEngine.StartEnvironment["PULSE_SINK"] = string.IsNullOrEmpty(outputId) ? null : outputId;
    }

    private static IReadOnlyList<AudioDeviceOption> List(string kind)
    {
        var devices = new List<AudioDeviceOption> { AudioDeviceOption.SystemDefault };
        if (!OperatingSystem.IsLinux()) return devices;

        string json;
        try
        {
            var info = new ProcessStartInfo("pactl") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in new[] { "-f", "json", "list", kind }) info.ArgumentList.Add(argument);
            using var process = Process.Start(info)!;
            json = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(5000) || process.ExitCode != 0) return devices;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No pactl: no sound server tools, so only the default is offered.
            return devices;
        }

        foreach (var device in JsonDocument.Parse(json).RootElement.EnumerateArray())
        {
            var name = device.GetProperty("name").GetString() ?? "";
            // A sink's monitor is listed as a source but is no microphone.
            if (name.Length == 0 || name.EndsWith(".monitor", StringComparison.Ordinal)) continue;
            devices.Add(new AudioDeviceOption(name, device.TryGetProperty("description", out var description) ? description.GetString() ?? name : name, false));
        }
        return devices;
    }
}
