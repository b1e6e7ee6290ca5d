/*
 * Describes one selectable audio device; SystemDefault is a shared, preset default entry.
 */
namespace IsleCompanion.Services;

public sealed record AudioDeviceOption(string Id, string Name, bool IsDefault)
{
    public static AudioDeviceOption SystemDefault { get; } = new(string.Empty, "System Default", true);
}
