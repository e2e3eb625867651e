/*
 * Turns a stored sold-volume accumulator into an integer sell quote. The volume halves once per
 * half-life since its last tick, and each saturation volume sold halves the base price. An empty
 * market pays a demand markup instead, and the result is clamped between a floor and a ceiling,
 * then rounded. Trend quotes twice to compare now with an hour ago.
 */
using System;

namespace belvarex.ShipTrading;

/// <summary>
/// The reactive market curve: a decaying sold-volume accumulator per (market, resource). The
/// sell price halves for every saturation volume sold and is clamped between a floor and a
/// ceiling. Pure — pricing never enqueues, so it is safe to compute on the render thread.
/// </summary>
public static class MarketPricing
{
    public const int MaxPrice = 1_000_000;

    /// <summary>
    /// The accumulator with its elapsed halvings applied; the persisted
    /// <see cref="MarketEntry.SoldVolume"/> itself is left unchanged.
    /// </summary>
    public static double Decayed(MarketEntry entry, double halfLifeHours, long nowMs)
    {
        // Milliseconds become hours; one elapsed half-life halves the stored volume, and two
        // quarter it.
        double elapsedHours = (nowMs - entry.LastTickUnixMs) / 3600000.0;
        return entry.SoldVolume * Math.Pow(0.5, elapsedHours / halfLifeHours);
    }

    public static int SellPrice(MarketEntry entry, MarketDef market, MarketResourceDef resource, long nowMs)
    {
        if (resource.BasePrice <= 0)
        {
            return 0;
        }

        double volume = Decayed(entry, market.HalfLifeHours, nowMs);
        if (double.IsNaN(volume))
        {
            volume = 0.0;
        }

        // a per-resource saturation volume overrides the market's own
        double saturation = resource.SaturationVolume ?? market.SaturationVolume;
        // A saturation volume that is zero, negative or not finite turns the halving off, so any
        // nonzero volume quotes the full base price.
        double excess = saturation > 0 && double.IsFinite(saturation) ? volume / saturation : 0.0;
        double raw;
        if (volume < 0.0001)
        {
            // empty: demand pays a fixed markup, capped at double the base price
            raw = resource.BasePrice * (1.0 + Math.Min(market.DemandBonus, 1.0));
        }
        else
        {
            // Example: base 100, saturation 50 and decayed volume 50 give excess 1 and a raw price
            // of 50.
            raw = resource.BasePrice * Math.Pow(2.0, -excess);
        }

        // the floor: base price over the divisor, never below one coin
        double floor = market.FloorDivisor > 0
            ? Math.Max(1.0, Math.Ceiling((double)resource.BasePrice / market.FloorDivisor))
            : 1.0;
        double max = resource.BasePrice * market.DemandMaxMult;
        // The negated test also catches a NaN ceiling, which then falls back to the floor.
        if (!(max >= floor))
        {
            max = floor;
        }

        // the ceiling never passes MaxPrice
        max = Math.Min(max, MaxPrice);
        // When MaxPrice has pushed the ceiling below the floor, the ceiling wins, so Clamp always
        // gets a lower bound no higher than its upper one.
        double lowerBound = Math.Min(floor, max);
        if (double.IsNaN(raw))
        {
            raw = lowerBound;
        }

        // take the ceiling so the integer price covers the quote
        double price = (int)Math.Ceiling(Math.Clamp(raw, lowerBound, max));
        return RoundToSignificantDigits((int)price);
    }

    /// <summary>Rounds prices of 100 and above to two significant digits; smaller prices
    /// come back exact.</summary>
    private static int RoundToSignificantDigits(int value)
    {
        if (value < 100)
        {
            return value;
        }

        // Example: 1234 has magnitude 100, and 12.34 rounds to 12, giving 1200; 155 has magnitude
        // 10, and 15.5 rounds away from zero to 160.
        int magnitude = (int)Math.Pow(10.0, Math.Floor(Math.Log10(value)) - 1);
        return (int)Math.Round((double)value / magnitude, MidpointRounding.AwayFromZero) * magnitude;
    }

    /// <summary>Compares the spot price against the one an hour ago.</summary>
    public static string Trend(MarketEntry entry, MarketDef market, MarketResourceDef resource, long nowMs)
    {
        long hour = 3_600_000L;
        int now = SellPrice(entry, market, resource, nowMs);
        // Both quotes use the same stored entry, but the earlier one applies an hour less decay,
        // so it sees more volume.
        int before = SellPrice(entry, market, resource, nowMs - hour);
        return now > before ? "up" : now < before ? "down" : "flat";
    }
}
