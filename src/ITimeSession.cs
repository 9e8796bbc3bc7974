using Velreza.Result;

namespace Velreza.Time;
using Result = Velreza.Result.Result;

/// <summary>
/// One open time database: numeric series and event tables.
/// </summary>
public interface ITimeSession : IDisposable
{
    /// <summary>
    /// Reports the counts of series, samples, event tables and events.
    /// </summary>
    Result<TimeDoctorReport> Doctor();

    /// <summary>
    /// Returns the id of the series, registering it when it is new.
    /// </summary>
    Result<ulong> RegisterSeries(TimeSeriesKey key);

    /// <summary>
    /// Appends one sample; a NaN or infinite value is refused.
    /// </summary>
    Result AppendSample(ulong seriesId, long timestampUnixNanos, double value);

    /// <summary>
    /// Appends the samples, or none of them when one value is NaN or infinite.
    /// </summary>
    Result AppendSampleBatch(ulong seriesId, IReadOnlyList<TimeSample> samples);

    /// <summary>
    /// Returns the samples in [<paramref name="fromInclusive"/>, <paramref name="toExclusive"/>), by timestamp.
    /// </summary>
    Result<IReadOnlyList<TimeSample>> QueryRange(ulong seriesId, long fromInclusive, long toExclusive, int limit);

    /// <summary>
    /// Returns the sample with the greatest timestamp, or null when the series has none.
    /// </summary>
    Result<TimeSample?> Last(ulong seriesId);

    /// <summary>
    /// Returns the id of the event table, registering it when its name is new.
    /// </summary>
    Result<ulong> RegisterEventTable(TimeEventTableSchema schema);

    /// <summary>
    /// Appends an event with one cell per field and returns its event id.
    /// </summary>
    Result<ulong> AppendEvent(ulong tableId, long timestampUnixNanos, IReadOnlyList<TimeCell> cells);

    /// <summary>
    /// Returns the events in [<paramref name="fromInclusive"/>, <paramref name="toExclusive"/>), by timestamp.
    /// </summary>
    Result<IReadOnlyList<TimeWideEvent>> QueryEvents(ulong tableId, long fromInclusive, long toExclusive, int limit);

    /// <summary>
    /// Returns the events whose Inverted field equals <paramref name="exactValue"/>.
    /// </summary>
    Result<IReadOnlyList<TimeWideEvent>> LookupInverted(ulong tableId, ushort fieldOrdinal, string exactValue, int limit);

    /// <summary>
    /// Returns the events whose FullText field matches <paramref name="query"/>, best first.
    /// </summary>
    Result<IReadOnlyList<TimeSearchHit>> SearchFullText(ulong tableId, ushort fieldOrdinal, string query, int limit);
}
