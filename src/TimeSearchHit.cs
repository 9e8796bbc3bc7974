namespace Velreza.Time;

/// <summary>
/// Ranked event-search hit returned by Time.NET FTS helpers.
/// </summary>
/// <param name="EventId">Event row identifier in the target table.</param>
/// <param name="TimestampUnixNanos">Event timestamp expressed as Unix nanoseconds.</param>
/// <param name="Score">Native search score.</param>
public sealed record TimeSearchHit(ulong EventId, long TimestampUnixNanos, double Score);
