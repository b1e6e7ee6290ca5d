/*
 * Rewrites a voice-chat settings JSON file once per Revision with fixed audio, network, idle,
 * push-to-talk window and positional-audio values. Migrate parses the file, keeps a one-time
 * backup, calls Apply on the parsed object, writes the result through a temp file and finally
 * writes a marker file named after Revision. HasApplied checks for that marker, so later runs skip
 * the file. Changing Revision makes the next call apply the values again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IsleCompanion.Services;

internal static class MumbleAudioDefaults
{
    internal const string Revision = "20260928";

    internal static bool HasApplied(string path) => File.Exists(path + ".evolution-audio-" + Revision);

    internal static void Migrate(string path)
    {
        // A missing settings file is skipped, and so is one that already has this revision's
        // marker.
        if (!File.Exists(path) || HasApplied(path)) return;
        // A file whose top level is not an object throws before any backup or write happens.
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new InvalidDataException("Mumble audio profile must be a JSON object.");
        string backup = path + ".before-audio-20260928";
        // The backup is made only once, so later runs never overwrite the copy of the earliest
        // file.
        if (!File.Exists(backup)) File.Copy(path, backup);
        Apply(root);
        string temp = path + ".audio-defaults.tmp";
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
        // Written last, so if any earlier step throws, the marker is absent and the next call
        // tries again.
        File.WriteAllText(path + ".evolution-audio-" + Revision, Revision);
    }

    internal static void Apply(JsonObject root)
    {
        // Returns the object stored under key; when it is missing or not an object, an empty
        // object is stored in its place and returned.
        JsonObject Section(string key) => root[key] as JsonObject ?? (JsonObject)(root[key] = new JsonObject());
        var audio = Section("audio");
        // Each key below is overwritten unconditionally, and keys that are not named keep their
        // existing values.
        audio["input_system"] = "WASAPI";
        audio["output_system"] = "WASAPI";
        audio["exclusive_input"] = true;
        audio["exclusive_output"] = true;
        audio["transmit_mode"] = "PTT";
        audio["double_push_delay"] = 0;
        audio["ptt_hold"] = 0;
        audio["audio_quality"] = 192000;
        audio["allow_low_delay_mode"] = false;
        audio["loudness"] = 500;
        audio["echo_cancel_mode"] = "Speex_MixedChannel";
        audio["noise_cancel_mode"] = "RNN";
        audio["transmit_cue_when_ptt"] = false;
        audio["transmit_cue_when_vad"] = false;
        audio["play_mute_cue"] = false;
        audio["volume"] = 0.94;
        audio["output_delay"] = 5;
        audio["external_applications_volume"] = 1.0;
        audio["attenuate_external_applications"] = false;
        audio["attenuate_external_applications_on_talk"] = false;
        audio["attenuate_users_on_priority_speaker"] = false;

        var network = Section("network");
        network["frames_per_packet"] = 6;
        network["jitter_buffer_size"] = 1;

        var idle = Section("idle");
        idle["idle_time"] = 300;
        idle["idle_action"] = "Nothing";
        idle["undo_idle_action_upon_activity"] = false;
        Section("ptt_window")["display_ptt_window"] = false;
        var positional = Section("positional_audio");
        positional["enable_positional_audio"] = false;
        positional["use_headphone_mode"] = false;
        positional["minimum_distance"] = 0.0;
        positional["maximum_distance"] = 10.0;
        positional["minimum_volume"] = 0.000;
        positional["bloom"] = 0.75;
        positional["transmit_position"] = true;
    }
}
