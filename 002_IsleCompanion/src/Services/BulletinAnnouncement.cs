/*
 * Holds one announcement: most values are set once at creation, Image and Removed can change only
 * within the assembly, and MixOrder gets a random number per instance.
 */
namespace IsleCompanion.Services;

public sealed class BulletinAnnouncement
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Title { get; init; }
    public string Description { get; init; } = "";
    public required string Kind { get; init; }
    public int MixOrder { get; } = Random.Shared.Next();
    public byte[]? Image { get; internal set; }
    public DateTimeOffset? StartsUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
    public Uri? StreamUrl { get; init; }
    public bool Removed { get; internal set; }
}
