/*
 * Exercises InMemoryTimeStore through ITimeStore and ITimeSession, one behaviour per test: path
 * handling, series registration and limits, sample appends and queries, event tables, inverted
 * lookup, full-text scoring and the doctor report. Each test builds its own session from the
 * instance's store. It asserts through the Ok and Code helpers, which check that a result
 * succeeded or failed and hand back its value or error code.
 */
using System.Globalization;
using Velreza.Result;

namespace Velreza.Time.Tests;
using Result = Velreza.Result.Result;

public sealed class TimeStoreTests
{
    /// <summary>
    /// Field 0 is the Inverted i64 status and field 1 is the FullText text message; Cells builds
    /// rows in this order, and the ordinals 0 and 1 used below refer to these fields.
    /// </summary>
    private static readonly TimeEventTableSchema Logs = new("logs",
    [
        new("status", "i64", TimeEventFieldIndexKind.Inverted),
        new("message", "text", TimeEventFieldIndexKind.FullText),
    ]);

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with an empty store and may
    /// reuse paths such as "test.db".
    /// </summary>
    private readonly ITimeStore _store = new InMemoryTimeStore();

    [Fact]
    public void OpensOneDatabaseByTrimmedPathAndRefusesBadPaths()
    {
        var created = Ok(_store.Create(" a.db "));
        Assert.Same(created, Ok(_store.Open("a.db")));
        Assert.Same(created, Ok(_store.OpenOrCreate("a.db ")));
        Assert.NotSame(created, Ok(_store.OpenOrCreate("b.db")));

        Assert.Equal(TimeErrors.InvalidArgument, Code(_store.Create(" ")));
        Assert.Equal(TimeErrors.InvalidArgument, Code(_store.Open("")));
        // Trimming makes "a.db" the path already created above, so a second Create is refused
        // rather than returning it.
        Assert.Equal(TimeErrors.InvalidArgument, Code(_store.Create("a.db")));
        // Path matching is case-sensitive: "A.db" is not "a.db".
        Assert.Equal(TimeErrors.NotFound, Code(_store.Open("A.db")));
    }

    [Fact]
    public void RegistersOneSeriesPerKeyWithinTheLimit()
    {
        var session = Create(maxActiveSeries: 2);
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.RegisterSeries(Key(" "))));
        var cpu = Ok(session.RegisterSeries(Key("cpu", ("host", "a"), ("dc", "x"))));
        // The name is trimmed and label order is ignored, so this is the cpu key again.
        Assert.Equal(cpu, Ok(session.RegisterSeries(Key(" cpu", ("dc", "x"), ("host", "a")))));
        var mem = Ok(session.RegisterSeries(Key("mem")));
        Assert.NotEqual(cpu, mem);

        Assert.Equal(TimeErrors.InvalidArgument, Code(session.RegisterSeries(Key("cpu", ("host", "b")))));
        Assert.Equal(mem, Ok(session.RegisterSeries(Key("mem"))));
    }

    [Fact]
    public void AppendsFiniteSamplesOnlyToKnownSeries()
    {
        var session = Create();
        var id = Ok(session.RegisterSeries(Key("cpu")));
        Assert.True(session.AppendSample(id, 1, 0.5).IsSuccess());
        Assert.True(session.AppendSampleBatch(id, [new(2, 1), new(3, 2)]).IsSuccess());

        Assert.Equal(TimeErrors.InvalidArgument, Code(session.AppendSample(id, 4, double.NaN)));
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.AppendSample(id, 4, double.PositiveInfinity)));
        // One infinite value rejects the whole batch: the next query returns only 1, 2 and 3, so
        // the finite sample at 4 was not kept either.
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.AppendSampleBatch(id, [new(4, 3), new(5, double.NegativeInfinity)])));
        // A limit of 0 returns every match, as here and in the later queries.
        Assert.Equal(new TimeSample[] { new(1, 0.5), new(2, 1), new(3, 2) }, Ok(session.QueryRange(id, 0, 10, 0)));

        Assert.Equal(TimeErrors.NotFound, Code(session.AppendSample(99, 1, 1)));
        // An unknown series is reported even for an empty batch.
        Assert.Equal(TimeErrors.NotFound, Code(session.AppendSampleBatch(99, [])));
    }

    [Fact]
    public void QueriesAHalfOpenRangeSortedByTimestamp()
    {
        var session = Create();
        var id = Ok(session.RegisterSeries(Key("cpu")));
        session.AppendSampleBatch(id, [new(20, 1), new(19, 2), new(5, 3), new(10, 4)]);

        // With [10, 20), 10 and 19 are kept and 20 is excluded; the output is sorted although the
        // samples went in as 20, 19, 5, 10.
        Assert.Equal(new TimeSample[] { new(10, 4), new(19, 2) }, Ok(session.QueryRange(id, 10, 20, 0)));
        // The limit keeps the earliest matches first.
        Assert.Equal(new TimeSample[] { new(10, 4) }, Ok(session.QueryRange(id, 10, 20, 1)));
        // A reversed range yields an empty list, not an error.
        Assert.Empty(Ok(session.QueryRange(id, 20, 10, 5)));
        Assert.Equal(TimeErrors.NotFound, Code(session.QueryRange(99, 0, 1, 1)));
    }

    [Fact]
    public void LastIsTheGreatestTimestamp()
    {
        var session = Create();
        var id = Ok(session.RegisterSeries(Key("cpu")));
        Assert.Null(Ok(session.Last(id)));

        session.AppendSample(id, 30, 1);
        session.AppendSample(id, 10, 2);
        // 30 was appended before 10, yet it is returned because Last picks the greatest timestamp.
        Assert.Equal(new TimeSample(30, 1), Ok(session.Last(id)));
        Assert.Equal(TimeErrors.NotFound, Code(session.Last(99)));
    }

    [Fact]
    public void RegistersEventTablesWithCheckedSchemas()
    {
        var session = Create();
        var logs = Ok(session.RegisterEventTable(Logs));
        // A known table name returns the existing id, and the one-field schema passed here is
        // ignored; the two-cell append below succeeds against the first schema.
        Assert.Equal(logs, Ok(session.RegisterEventTable(Logs with { Fields = [Logs.Fields[0]] })));
        Assert.True(session.AppendEvent(logs, 1, Cells(200, "kept the first schema")).IsSuccess(out _, out _));
        Assert.NotEqual(logs, Ok(session.RegisterEventTable(Logs with { TableName = "audit" })));

        TimeEventField field = new("a", "text", TimeEventFieldIndexKind.Inverted);
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.RegisterEventTable(new(" ", [field]))));
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.RegisterEventTable(new("t", []))));
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.RegisterEventTable(new("t", [field with { Name = "" }]))));
        // Duplicate field names are refused, as are a blank table name, no fields and a blank
        // field name above.
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.RegisterEventTable(new("t", [field, field]))));
    }

    [Fact]
    public void AppendsEventsWithIdsCountedPerTable()
    {
        var session = Create();
        var logs = Ok(session.RegisterEventTable(Logs));
        var audit = Ok(session.RegisterEventTable(Logs with { TableName = "audit" }));
        Assert.Equal(0UL, Ok(session.AppendEvent(logs, 1, Cells(200, "ok"))));
        Assert.Equal(1UL, Ok(session.AppendEvent(logs, 2, Cells(500, "disk full"))));
        // Ids are counted per table, so audit's first event is 0 again.
        Assert.Equal(0UL, Ok(session.AppendEvent(audit, 3, Cells(200, "ok"))));

        // Two fields need two cells; one cell is refused.
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.AppendEvent(logs, 4, [new TimeCell("i64", I64: 1)])));
        Assert.Equal(TimeErrors.NotFound, Code(session.AppendEvent(99, 4, Cells(200, "ok"))));
    }

    [Fact]
    public void QueriesEventsInATimeRange()
    {
        var session = Create();
        var logs = Ok(session.RegisterEventTable(Logs));
        session.AppendEvent(logs, 20, Cells(200, "late"));
        session.AppendEvent(logs, 10, Cells(200, "early"));
        session.AppendEvent(logs, 30, Cells(200, "out of range"));

        var events = Ok(session.QueryEvents(logs, 10, 30, 0));
        // Event 1 (time 10) sorts before event 0 (time 20); event 2 at time 30 falls outside the
        // half-open end.
        Assert.Equal(new ulong[] { 1, 0 }, events.Select(e => e.EventId));
        Assert.Equal("early", events[0].Cells[1].Utf8);
        Assert.Equal(TimeErrors.NotFound, Code(session.QueryEvents(99, 0, 1, 1)));
    }

    [Fact]
    public void LooksUpExactValuesOnInvertedFieldsOnly()
    {
        var session = Create();
        var logs = Ok(session.RegisterEventTable(Logs));
        session.AppendEvent(logs, 2, Cells(500, "disk full"));
        session.AppendEvent(logs, 1, Cells(200, "ok"));
        session.AppendEvent(logs, 3, Cells(500, "retry"));

        Assert.Equal(new ulong[] { 0, 2 }, Ok(session.LookupInverted(logs, 0, "500", 0)).Select(e => e.EventId));
        // Ordinal 1 is a FullText field, so exact lookup is refused; ordinal 2 on the next line is
        // past the last field.
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.LookupInverted(logs, 1, "ok", 0)));
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.LookupInverted(logs, 2, "ok", 0)));
        Assert.Equal(TimeErrors.NotFound, Code(session.LookupInverted(99, 0, "500", 0)));
    }

    [Fact]
    public void MatchesCellsByTheirInvariantText()
    {
        var session = Create();
        var table = Ok(session.RegisterEventTable(new("m", [new("v", "f64", TimeEventFieldIndexKind.Inverted)])));
        session.AppendEvent(table, 1, [new TimeCell("f64", F64: 1.5)]);
        session.AppendEvent(table, 2, [new TimeCell("null", IsNull: true, Utf8: "1.5")]);

        var culture = CultureInfo.CurrentCulture;
        // Under de-DE the current culture writes 1.5 as "1,5", so matching "1.5" shows cells are
        // compared by invariant-culture text.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(0UL, Assert.Single(Ok(session.LookupInverted(table, 0, "1.5", 0))).EventId);
            // A null cell matches the empty string even though its Utf8 holds "1.5".
            Assert.Equal(1UL, Assert.Single(Ok(session.LookupInverted(table, 0, "", 0))).EventId);
        }
        finally
        {
            // Restores the thread's culture so later tests are not affected.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void SearchesFullTextBestFirstThenEarlier()
    {
        var session = Create();
        var logs = Ok(session.RegisterEventTable(Logs));
        session.AppendEvent(logs, 4, Cells(500, "Disk is FULL"));
        session.AppendEvent(logs, 3, Cells(500, "the disk full now"));
        session.AppendEvent(logs, 2, Cells(200, "disks fullness"));
        session.AppendEvent(logs, 1, Cells(500, "full"));
        session.AppendEvent(logs, 0, Cells(500, "DISK FULL NOW"));

        var hits = Ok(session.SearchFullText(logs, 1, "disk full now", 0));
        // Score is the share of query words found as whole words, ignoring case: ids 4 and 1 have
        // all 3, id 0 has disk and full (2/3), id 3 has full (1/3), and id 2 ("disks fullness")
        // has none and is left out. The tie between 4 (time 0) and 1 (time 3) is broken by earlier
        // timestamp.
        Assert.Equal(new ulong[] { 4, 1, 0, 3 }, hits.Select(h => h.EventId));
        Assert.Equal(new[] { 1, 1, 2 / 3d, 1 / 3d }, hits.Select(h => h.Score));
        Assert.Equal(4UL, Assert.Single(Ok(session.SearchFullText(logs, 1, "disk full now", 1))).EventId);
        // Ordinal 0 is the Inverted status field, so full-text search on it is refused.
        Assert.Equal(TimeErrors.InvalidArgument, Code(session.SearchFullText(logs, 0, "500", 0)));
    }

    [Fact]
    public void DoctorReportsTheCounts()
    {
        var session = Ok(_store.Create(" ops.db ", 2));
        var cpu = Ok(session.RegisterSeries(Key("cpu")));
        var mem = Ok(session.RegisterSeries(Key("mem")));
        session.AppendSampleBatch(cpu, [new(1, 1), new(2, 2), new(3, 3)]);
        session.AppendSample(mem, 1, 1);
        var logs = Ok(session.RegisterEventTable(Logs));
        var audit = Ok(session.RegisterEventTable(Logs with { TableName = "audit" }));
        session.AppendEvent(logs, 1, Cells(200, "ok"));
        session.AppendEvent(logs, 2, Cells(200, "ok"));
        session.AppendEvent(logs, 3, Cells(200, "ok"));
        session.AppendEvent(audit, 1, Cells(200, "ok"));

        // The path comes back trimmed, and 2, 4, 2, 4 match the two series, 3 + 1 samples, two
        // tables and 3 + 1 events set up above.
        Assert.Equal(new TimeDoctorReport("ops.db", "", 2, 4, 2, 4, 0, 0, 2, 0, 0), Ok(session.Doctor()));
    }

    private ITimeSession Create(int maxActiveSeries = 0) => Ok(_store.Create("test.db", maxActiveSeries));

    /// <summary>
    /// ToDictionary throws on a repeated label key, so each key must be distinct.
    /// </summary>
    private static TimeSeriesKey Key(string metricName, params (string Key, string Value)[] labels) =>
        new(metricName, labels.ToDictionary(label => label.Key, label => label.Value));

    private static TimeCell[] Cells(long status, string message) => [new("i64", I64: status), new("text", Utf8: message)];

    private static T Ok<T>(Result<T> result)
    {
        // The error message becomes the assertion text, so a failing test shows why the store
        // refused.
        Assert.True(result.IsSuccess(out var value, out var error), error?.Message);
        // The value is non-null here because the assertion above has already passed.
        return value!;
    }

    private static string Code<T>(Result<T> result)
    {
        // Asserts failure before reading the code, so a test whose call unexpectedly succeeds
        // fails here.
        Assert.False(result.IsSuccess(out _, out var error));
        return error!.Code;
    }

    private static string Code(Result result)
    {
        // Variant for results with no value, read through IsError.
        Assert.True(result.IsError(out var error));
        return error.Code;
    }
}
