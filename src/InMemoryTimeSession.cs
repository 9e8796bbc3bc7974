/*
 * Keeps time series samples and wide event tables in memory behind a single lock, acting as a time
 * session. Series are registered under a canonical text key and get sequential ids, and samples
 * are then appended to and queried from a per-series list. Event tables are registered by name
 * with a schema, and their events are appended and then looked up by time range, by exact cell
 * text or by a simple full-text score. Every public method that reads or changes the dictionaries
 * takes _gate, so the dictionaries keyed by table id stay in step with each other. Ids start at
 * zero in each session and only count upward.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Velreza.Result;
using Velreza.Result.Errors;

namespace Velreza.Time;
using Result = Velreza.Result.Result;

internal sealed class InMemoryTimeSession : ITimeSession
{
    /// <summary>
    /// Zero or a negative number means no limit, because RegisterSeries enforces the limit only
    /// when it is positive.
    /// </summary>
    private readonly int _maxActiveSeries;
    /// <summary>
    /// These are the next ids to hand out, and they are read and incremented only under _gate.
    /// </summary>
    private ulong _nextSeriesId;
    private ulong _nextTableId;
    private readonly Lock _gate = new();
    /// <summary>
    /// Maps the key built by Canonicalize to a series id. RegisterSeries fills this map and
    /// _samplesBySeriesId in one step, so each registered id has a sample list.
    /// </summary>
    private readonly Dictionary<string, ulong> _seriesIdByCanonicalKey = new(StringComparer.Ordinal);
    private readonly Dictionary<ulong, List<TimeSample>> _samplesBySeriesId = new();
    /// <summary>
    /// RegisterEventTable fills the four table dictionaries together. That is why later code can
    /// index _eventsByTableId and _nextEventIdByTableId directly once it has found a schema.
    /// </summary>
    private readonly Dictionary<string, ulong> _eventTableIdByName = new(StringComparer.Ordinal);
    private readonly Dictionary<ulong, TimeEventTableSchema> _schemaByTableId = new();
    private readonly Dictionary<ulong, List<TimeWideEvent>> _eventsByTableId = new();
    /// <summary>
    /// Each table has its own event counter, so event ids start at zero in every table.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _nextEventIdByTableId = new();

    internal InMemoryTimeSession(string key, int maxActiveSeries)
    {
        Key = key;
        _maxActiveSeries = maxActiveSeries;
    }

    internal string Key { get; }

    /// <summary>
    /// The counts are taken under the lock, so they describe one consistent moment. File lengths
    /// and format versions are reported as zero.
    /// </summary>
    public Result<TimeDoctorReport> Doctor()
    {
        lock (_gate)
        {
            return Result.Success(new TimeDoctorReport(
                Key,
                string.Empty,
                ActiveSeriesCount: _seriesIdByCanonicalKey.Count,
                TotalSampleCount: _samplesBySeriesId.Values.Sum(list => (long)list.Count),
                ActiveEventTableCount: _schemaByTableId.Count,
                TotalEventCount: _eventsByTableId.Values.Sum(list => (long)list.Count),
                PrimaryLengthBytes: 0,
                WalLengthBytes: 0,
                MaxActiveSeries: _maxActiveSeries,
                PrimaryFormatVersion: 0,
                WalFormatVersion: 0));
        }
    }

    /// <summary>
    /// Registration is idempotent: the same metric and label set, in any label order, returns the
    /// existing id. The series limit is checked only when a new id would be created.
    /// </summary>
    public Result<ulong> RegisterSeries(TimeSeriesKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (string.IsNullOrWhiteSpace(key.MetricName))
        {
            return Result.Error<ulong>(TimeErrors.Error("Metric name is required.", TimeErrors.InvalidArgument));
        }

        // Canonicalize runs outside the lock because it touches only the key.
        var canonical = Canonicalize(key);

        lock (_gate)
        {
            if (_seriesIdByCanonicalKey.TryGetValue(canonical, out var existing))
            {
                return Result.Success(existing);
            }

            // Example: with a limit of 2 and two series registered, a third distinct key fails,
            // while registering either existing key again still succeeds.
            if (_maxActiveSeries > 0 && _seriesIdByCanonicalKey.Count >= _maxActiveSeries)
            {
                return Result.Error<ulong>(TimeErrors.Error(
                    $"Active series limit reached ({_maxActiveSeries}).",
                    TimeErrors.InvalidArgument));
            }

            var id = _nextSeriesId++;
            _seriesIdByCanonicalKey[canonical] = id;
            _samplesBySeriesId[id] = [];
            return Result.Success(id);
        }
    }

    /// <summary>
    /// The value is checked before the lock is taken. Timestamps are neither checked nor ordered
    /// here, so a list may hold samples out of time order and samples with the same timestamp.
    /// </summary>
    public Result AppendSample(ulong seriesId, long timestampUnixNanos, double value)
    {
        var valueResult = ValidateSampleValue(value);
        if (!valueResult.IsSuccess())
        {
            return valueResult;
        }

        lock (_gate)
        {
            if (!_samplesBySeriesId.TryGetValue(seriesId, out var list))
            {
                return Result.Error(TimeErrors.Error($"Series {seriesId} was not found.", TimeErrors.NotFound));
            }

            list.Add(new TimeSample(timestampUnixNanos, value));
            return Result.Success();
        }
    }

    public Result AppendSampleBatch(ulong seriesId, IReadOnlyList<TimeSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // Every value is checked before anything is stored, so a batch with one bad value appends
        // nothing.
        foreach (var sample in samples)
        {
            var valueResult = ValidateSampleValue(sample.Value);
            if (!valueResult.IsSuccess())
            {
                return valueResult;
            }
        }

        lock (_gate)
        {
            if (!_samplesBySeriesId.TryGetValue(seriesId, out var list))
            {
                return Result.Error(TimeErrors.Error($"Series {seriesId} was not found.", TimeErrors.NotFound));
            }

            list.AddRange(samples);
            return Result.Success();
        }
    }

    /// <summary>
    /// Returns the samples in the half-open window [fromInclusive, toExclusive), sorted by
    /// timestamp because appends keep arrival order, and capped by the normalized limit. The result
    /// is a new array, so later appends do not show up in it.
    /// </summary>
    public Result<IReadOnlyList<TimeSample>> QueryRange(
        ulong seriesId,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        lock (_gate)
        {
            if (!_samplesBySeriesId.TryGetValue(seriesId, out var list))
            {
                return Result.Error<IReadOnlyList<TimeSample>>(TimeErrors.Error(
                    $"Series {seriesId} was not found.",
                    TimeErrors.NotFound));
            }

            var normalizedLimit = TimePaging.Normalize(limit);
            // OrderBy is stable, so samples with equal timestamps keep their append order.
            IReadOnlyList<TimeSample> rows = list
                .Where(s => s.TimestampUnixNanos >= fromInclusive && s.TimestampUnixNanos < toExclusive)
                .OrderBy(s => s.TimestampUnixNanos)
                .Take(normalizedLimit)
                .ToArray();
            return Result.Success(rows);
        }
    }

    /// <summary>
    /// Returns the sample with the largest timestamp, not the one appended most recently. A
    /// registered series with no samples gives a successful null.
    /// </summary>
    public Result<TimeSample?> Last(ulong seriesId)
    {
        lock (_gate)
        {
            if (!_samplesBySeriesId.TryGetValue(seriesId, out var list))
            {
                return Result.Error<TimeSample?>(TimeErrors.Error(
                    $"Series {seriesId} was not found.",
                    TimeErrors.NotFound));
            }

            if (list.Count == 0)
            {
                return Result.Success<TimeSample?>(null);
            }

            // Because the sort is stable, this returns the last-appended sample among those that
            // share the largest timestamp.
            var sample = list.OrderBy(s => s.TimestampUnixNanos).Last();
            return Result.Success<TimeSample?>(sample);
        }
    }

    /// <summary>
    /// The schema is validated outside the lock. A second registration under an existing name
    /// returns the first id and keeps the first schema, without comparing the fields.
    /// </summary>
    public Result<ulong> RegisterEventTable(TimeEventTableSchema schema)
    {
        var validate = ValidateSchema(schema);
        if (!validate.IsSuccess())
        {
            validate.IsError(out var error);
            return Result.Error<ulong>(error);
        }

        lock (_gate)
        {
            if (_eventTableIdByName.TryGetValue(schema.TableName, out var existing))
            {
                return Result.Success(existing);
            }

            var id = _nextTableId++;
            _eventTableIdByName[schema.TableName] = id;
            _schemaByTableId[id] = schema;
            _eventsByTableId[id] = [];
            _nextEventIdByTableId[id] = 0;
            return Result.Success(id);
        }
    }

    /// <summary>
    /// Cells are matched to the schema only by count, not by field kind. The event id comes from
    /// the table's counter. The cells are copied into a new collection, so later changes to the
    /// caller's list do not reach the stored event.
    /// </summary>
    public Result<ulong> AppendEvent(ulong tableId, long timestampUnixNanos, IReadOnlyList<TimeCell> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);

        lock (_gate)
        {
            if (!_schemaByTableId.TryGetValue(tableId, out var schema))
            {
                return Result.Error<ulong>(TimeErrors.Error(
                    $"Event table {tableId} was not found.",
                    TimeErrors.NotFound));
            }

            if (cells.Count != schema.Fields.Count)
            {
                return Result.Error<ulong>(TimeErrors.Error(
                    $"Expected {schema.Fields.Count} cell(s) but got {cells.Count}.",
                    TimeErrors.InvalidArgument));
            }

            var eventId = _nextEventIdByTableId[tableId]++;
            _eventsByTableId[tableId].Add(new TimeWideEvent(eventId, timestampUnixNanos, [.. cells]));
            return Result.Success(eventId);
        }
    }

    /// <summary>
    /// Applies the same half-open window, ordering and limit as QueryRange to a table's events.
    /// </summary>
    public Result<IReadOnlyList<TimeWideEvent>> QueryEvents(
        ulong tableId,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        lock (_gate)
        {
            if (!_eventsByTableId.TryGetValue(tableId, out var list))
            {
                return Result.Error<IReadOnlyList<TimeWideEvent>>(TimeErrors.Error(
                    $"Event table {tableId} was not found.",
                    TimeErrors.NotFound));
            }

            var normalizedLimit = TimePaging.Normalize(limit);
            IReadOnlyList<TimeWideEvent> rows = list
                .Where(e => e.TimestampUnixNanos >= fromInclusive && e.TimestampUnixNanos < toExclusive)
                .OrderBy(e => e.TimestampUnixNanos)
                .Take(normalizedLimit)
                .ToArray();
            return Result.Success(rows);
        }
    }

    /// <summary>
    /// Scans every event in the table rather than using a stored index. The field must be declared
    /// Inverted, and matching compares the CellText output ordinally. For example, an I64 cell
    /// holding 42 matches the string "42".
    /// </summary>
    public Result<IReadOnlyList<TimeWideEvent>> LookupInverted(
        ulong tableId,
        ushort fieldOrdinal,
        string exactValue,
        int limit)
    {
        ArgumentNullException.ThrowIfNull(exactValue);
        lock (_gate)
        {
            var fieldResult = ResolveField(tableId, fieldOrdinal, TimeEventFieldIndexKind.Inverted);
            if (!fieldResult.IsSuccess(out _, out var error))
            {
                return Result.Error<IReadOnlyList<TimeWideEvent>>(error);
            }

            var normalizedLimit = TimePaging.Normalize(limit);
            // Indexing the dictionaries and Cells directly works here because ResolveField proved
            // that the table and ordinal exist, and AppendEvent made each event's cell count equal
            // to the field count.
            IReadOnlyList<TimeWideEvent> rows = _eventsByTableId[tableId]
                .Where(e => string.Equals(
                    CellText(e.Cells[fieldOrdinal]),
                    exactValue,
                    StringComparison.Ordinal))
                .OrderBy(e => e.TimestampUnixNanos)
                .Take(normalizedLimit)
                .ToArray();
            return Result.Success(rows);
        }
    }

    /// <summary>
    /// Scores each event's field text with ScoreFullText and drops zero scores. It then ranks hits
    /// by score, highest first, breaking ties by earliest timestamp, and applies the limit.
    /// </summary>
    public Result<IReadOnlyList<TimeSearchHit>> SearchFullText(
        ulong tableId,
        ushort fieldOrdinal,
        string query,
        int limit)
    {
        ArgumentNullException.ThrowIfNull(query);
        lock (_gate)
        {
            var fieldResult = ResolveField(tableId, fieldOrdinal, TimeEventFieldIndexKind.FullText);
            if (!fieldResult.IsSuccess(out _, out var error))
            {
                return Result.Error<IReadOnlyList<TimeSearchHit>>(error);
            }

            var normalizedLimit = TimePaging.Normalize(limit);
            var hits = new List<TimeSearchHit>();
            foreach (var evt in _eventsByTableId[tableId])
            {
                var score = ScoreFullText(CellText(evt.Cells[fieldOrdinal]), query);
                if (score > 0d)
                {
                    hits.Add(new TimeSearchHit(evt.EventId, evt.TimestampUnixNanos, score));
                }
            }

            IReadOnlyList<TimeSearchHit> ranked = hits
                .OrderByDescending(h => h.Score)
                .ThenBy(h => h.TimestampUnixNanos)
                .Take(normalizedLimit)
                .ToArray();
            return Result.Success(ranked);
        }
    }

    /// <summary>
    /// Nothing is released, and the session stays in its store, so opening the same path again sees
    /// the same data.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Shared check used by the lookup methods, which already hold _gate when they call it. It
    /// confirms that the table exists, that the ordinal is within the schema's fields and that the
    /// field has the required index kind.
    /// </summary>
    private Result<TimeEventField> ResolveField(
        ulong tableId,
        ushort fieldOrdinal,
        TimeEventFieldIndexKind requiredKind)
    {
        if (!_schemaByTableId.TryGetValue(tableId, out var schema))
        {
            return Result.Error<TimeEventField>(TimeErrors.Error(
                $"Event table {tableId} was not found.",
                TimeErrors.NotFound));
        }

        if (fieldOrdinal >= schema.Fields.Count)
        {
            return Result.Error<TimeEventField>(TimeErrors.Error(
                $"Field ordinal {fieldOrdinal} is out of range.",
                TimeErrors.InvalidArgument));
        }

        var field = schema.Fields[fieldOrdinal];
        if (field.IndexKind != requiredKind)
        {
            return Result.Error<TimeEventField>(TimeErrors.Error(
                $"Field '{field.Name}' does not have index kind {requiredKind}.",
                TimeErrors.InvalidArgument));
        }

        return Result.Success(field);
    }

    /// <summary>
    /// NaN and both infinities are rejected. Every other double is accepted, including negative
    /// zero and subnormals.
    /// </summary>
    private static Result ValidateSampleValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return Result.Error(TimeErrors.Error(
                "Sample value must be a finite IEEE-754 number.",
                TimeErrors.InvalidArgument));
        }

        return Result.Success();
    }

    /// <summary>
    /// Rejects a blank table name, a null or empty field list, blank field names, and names that
    /// repeat under ordinal, case-sensitive comparison. It returns the first problem it finds.
    /// </summary>
    private static Result ValidateSchema(TimeEventTableSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);

        if (string.IsNullOrWhiteSpace(schema.TableName))
        {
            return Result.Error(TimeErrors.Error(
                "Table name is required.",
                TimeErrors.InvalidArgument));
        }

        if (schema.Fields is null || schema.Fields.Count == 0)
        {
            return Result.Error(TimeErrors.Error(
                "Event table requires at least one field.",
                TimeErrors.InvalidArgument));
        }

        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in schema.Fields)
        {
            if (string.IsNullOrWhiteSpace(field.Name))
            {
                return Result.Error(TimeErrors.Error(
                    "Field name is required.",
                    TimeErrors.InvalidArgument));
            }

            if (!seenNames.Add(field.Name))
            {
                return Result.Error(TimeErrors.Error(
                    $"Duplicate field name '{field.Name}'.",
                    TimeErrors.InvalidArgument));
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Builds the text key that identifies a series: the trimmed metric name followed by each label
    /// as |key=value, in ordinal key order. For example, metric " cpu " with labels host=a and dc=x
    /// gives "cpu|dc=x|host=a", whatever order the labels arrived in. Label keys and values are not
    /// trimmed or escaped.
    /// </summary>
    private static string Canonicalize(TimeSeriesKey key)
    {
        var sb = new StringBuilder(key.MetricName.Length + 32);
        sb.Append(key.MetricName.Trim());

        foreach (var kv in key.Labels.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
        {
            sb.Append('|');
            sb.Append(kv.Key);
            sb.Append('=');
            sb.Append(kv.Value);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Turns a cell into the text used for matching, taking the first non-null member in the order
    /// checked below. Numbers use the invariant culture. A null cell, or one with no value, becomes
    /// empty text, which never scores in full-text search but does match an empty exact value.
    /// </summary>
    private static string CellText(TimeCell cell)
    {
        if (cell.IsNull)
        {
            return string.Empty;
        }

        if (cell.Utf8 is not null)
        {
            return cell.Utf8;
        }

        if (cell.I64 is not null)
        {
            return cell.I64.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (cell.U64 is not null)
        {
            return cell.U64.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (cell.F64 is not null)
        {
            return cell.F64.Value.ToString(CultureInfo.InvariantCulture);
        }

        // This yields "True" or "False", so an ordinal exact lookup for "true" does not match.
        if (cell.Boolean is not null)
        {
            return cell.Boolean.Value.ToString(CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns 1 when the whole query appears anywhere in the text, ignoring case. Otherwise it
    /// returns the share of space-separated query tokens that equal some text token, again ignoring
    /// case.
    /// </summary>
    private static double ScoreFullText(string text, string query)
    {
        if (text.Length == 0 || query.Length == 0)
        {
            return 0d;
        }

        if (text.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return 1d;
        }

        var queryTokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (queryTokens.Length == 0)
        {
            return 0d;
        }

        var textTokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Example: text "disk full on node7" with query "node7 down" is not a substring match, and
        // one of two tokens matches, so the score is 0.5. A repeated query token counts each time
        // it appears.
        var matches = queryTokens.Count(qt => textTokens.Any(tt => string.Equals(tt, qt, StringComparison.OrdinalIgnoreCase)));
        return matches == 0 ? 0d : matches / (double)queryTokens.Length;
    }
}
