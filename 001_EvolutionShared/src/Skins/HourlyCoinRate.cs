/*
 * Records for the hourly coin rate: the current rate with its revision and who changed it, an
 * update request, and a change entry holding previous and new rates.
 */
using System;

namespace Evolution.Shared.Skins;

public sealed record HourlyCoinRate(
    int CoinsPerHour,
    int Revision,
    string ChangedBy,
    DateTimeOffset? ChangedUtc,
    DateTimeOffset? EventEndsUtc = null,
    int? ReturnCoinsPerHour = null);

/// <summary>
/// DurationHours and the optional fields on the other records stay null unless given.
/// </summary>
public sealed record UpdateHourlyCoinRate(
    int CoinsPerHour,
    int ExpectedRevision,
    int? DurationHours = null);

public sealed record HourlyCoinRateChange(
    int PreviousRate,
    int CoinsPerHour,
    int Revision,
    string ChangedBy,
    DateTimeOffset ChangedUtc,
    DateTimeOffset? EventEndsUtc = null);
