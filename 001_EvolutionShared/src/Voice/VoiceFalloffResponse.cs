/*
 * Returns per-speaker gain values with an update time; Speakers defaults to an empty array rather
 * than null.
 */
using System;
using System.Collections.Generic;

namespace Evolution.Shared.Voice
{
    public sealed class VoiceFalloffResponse
    {
        public DateTimeOffset UpdatedUtc { get; set; }
        public IReadOnlyList<VoiceSpeakerGain> Speakers { get; set; } = Array.Empty<VoiceSpeakerGain>();
    }
}
