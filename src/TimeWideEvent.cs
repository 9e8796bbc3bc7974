namespace Velreza.Time;

/// <summary>
/// Event row returned by the event read APIs.
/// </summary>
/// <param name="EventId">Event row identifier in the target table.</param>
/// <param name="TimestampUnixNanos">Event timestamp expressed as Unix nanoseconds.</param>
/// <param name="Cells">Cells in the order of the table's fields.</param>
public sealed record TimeWideEvent(ulong EventId, long TimestampUnixNanos, IReadOnlyList<TimeCell> Cells);
