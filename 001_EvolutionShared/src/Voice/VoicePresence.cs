/*
 * Present is nullable, allowing an unknown result beside true and false.
 */
using System;

namespace Evolution.Shared.Voice
{
    public sealed record VoicePresence(bool? Present, DateTimeOffset CheckedUtc, DateTimeOffset? ObservedUtc);
}
