/*
 * Lists the allowed decoration season names, checks a name against them by exact ordinal match,
 * picks a default season from the current time, and defines records pairing a season with a
 * revision number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evolution.Shared.Seasons
{
    public static class DecorationSeasons
    {
        public const string None = "None";
        public const string Halloween = "Halloween";
        public const string Thanksgiving = "Thanksgiving";

        public static IReadOnlyList<string> All { get; } =
        [
            None,
            Halloween,
            Thanksgiving,
        ];

        public static bool IsValid(string season)
        {
            // Ordinal comparison is case-sensitive, so "halloween" is rejected while "Halloween"
            // passes.
            return All.Contains(season, StringComparer.Ordinal);
        }

        // The legacy default preserves current behavior before this setting exists.
        public static string LegacyDefault(DateTimeOffset now)
        {
            DateTimeOffset activeUntil = new DateTimeOffset(2026, 11, 15, 5, 0, 0, TimeSpan.Zero);
            // Strict less-than: at the cutoff instant and after it the result is None.
            return now < activeUntil ? Halloween : None;
        }
    }

    public sealed record SeasonalDecorationSettings(string Season, long Revision);

    public sealed record SetSeasonalDecorationsRequest(string Season, long ExpectedRevision);
}
