namespace IsleCompanion.Models;

/// <summary>
/// One slice of the daily wheel: the coins it pays and its share of the wheel in percent.
/// </summary>
public sealed record DailyWheelSlice(int Coins, double Percent);
