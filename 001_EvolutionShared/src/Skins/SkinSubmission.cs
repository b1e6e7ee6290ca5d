/*
 * Shapes for skin submission events and the submissions made to them; a submission links to its
 * event through EventId and carries a SkinDesign plus review fields.
 */
using System;

namespace Evolution.Shared.Skins;

public sealed class SkinSubmissionEvent
{
    /// <summary>
    /// Each new instance gets a fresh Guid, and CreatedUtc the construction time, unless a caller
    /// overwrites them.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public int MaxSubmissionsPerPlayer { get; set; } = 1;
    public DateTime StartsUtc { get; set; }
    public DateTime EndsUtc { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string CreatedBySteamId { get; set; } = string.Empty;
}

public sealed class SkinSubmission
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EventId { get; set; }
    public SkinDesign Skin { get; set; } = new();
    public SkinSubmissionStatus Status { get; set; }
    /// <summary>
    /// Review fields and both timestamps are nullable and stay null until set.
    /// </summary>
    public string? ReviewerSteamId { get; set; }
    public string? ReviewNotes { get; set; }
    public DateTime? SubmittedUtc { get; set; }
    public DateTime? ReviewedUtc { get; set; }
}
