/*
 * Walks through the in-memory time store end to end and prints each outcome. It opens a database
 * by a padded path and registers a labelled series. It appends samples, one at a time and as a
 * batch, then reads them back by range and as the latest sample. It then does the same for an
 * event table with an exact-value field and a full-text field. Ok unwraps each Result<T> or
 * throws, so the first unexpected failure ends the run, and Outcome prints a refused valueless
 * Result instead of throwing.
 */
using Velreza.Result;
using Velreza.Time;

ITimeStore store = new InMemoryTimeStore();
// The path is padded on purpose; the tests expect the store to trim it, so later calls with
// "demo.db" reach this same session.
using var session = Ok(store.OpenOrCreate(" demo.db ", maxActiveSeries: 2));
Console.WriteLine($"Open \"demo.db\" gives the same session: {ReferenceEquals(session, Ok(store.Open("demo.db")))}");
// Create on an existing path is refused (the tests expect InvalidArgument), so the result is
// inspected here rather than passed to Ok, which would throw.
Console.WriteLine($"Create \"demo.db\" again: {(store.Create("demo.db").IsSuccess(out _, out var refused) ? "ok" : $"refused, {refused.Code}")}");

var cpu = Ok(session.RegisterSeries(new("cpu", new Dictionary<string, string> { ["host"] = "a", ["dc"] = "x" })));
// Same metric and labels inserted in another order; the tests expect the same id, so label order
// is not part of a series' identity.
var cpuAgain = Ok(session.RegisterSeries(new("cpu", new Dictionary<string, string> { ["dc"] = "x", ["host"] = "a" })));
Console.WriteLine($"Series cpu{{host=a,dc=x}}: id {cpu}, with labels reordered: id {cpuAgain}");

Console.WriteLine($"Append 30 -> 0.7: {Outcome(session.AppendSample(cpu, 30, 0.7))}");
// Timestamps 10, 20 and 40 land around the earlier 30, so the range query below shows that results
// come back sorted by timestamp, not by insertion.
Console.WriteLine($"Append a batch of 3: {Outcome(session.AppendSampleBatch(cpu, [new(10, 0.5), new(20, 0.9), new(40, 0.4)]))}");
Console.WriteLine($"Append NaN: {Outcome(session.AppendSample(cpu, 50, double.NaN))}");
// The half-open range keeps 10, 20 and 30 and drops 40; the refused NaN at 50 was never stored.
Console.WriteLine($"Samples in [10, 40): {string.Join(", ", Ok(session.QueryRange(cpu, 10, 40, 100)))}");
// Gives the sample at 40, the greatest timestamp, even though it was not the last one appended.
Console.WriteLine($"Last sample: {Ok(session.Last(cpu))}");

var logs = Ok(session.RegisterEventTable(new("logs",
[
    new("status", "i64", TimeEventFieldIndexKind.Inverted),
    new("message", "text", TimeEventFieldIndexKind.FullText),
])));
Console.WriteLine($"Event table logs: id {logs}");
foreach (var (time, status, message) in new[] { (1L, 200L, "all good"), (2L, 500L, "disk is full"), (3L, 500L, "disk full now") })
{
    // Cells follow the schema's field order, i64 status first and text message second; event ids
    // count up from 0 within this table.
    var eventId = Ok(session.AppendEvent(logs, time, [new("i64", I64: status), new("text", Utf8: message)]));
    Console.WriteLine($"Appended event {eventId}: {status} {message}");
}

Console.WriteLine($"Events in [2, 4): {string.Join(", ", Ok(session.QueryEvents(logs, 2, 4, 100)).Select(e => e.EventId))}");
// Ordinal 0 is the Inverted status field, and the value to match is passed as text.
Console.WriteLine($"Events with status 500: {string.Join(", ", Ok(session.LookupInverted(logs, 0, "500", 100)).Select(e => e.EventId))}");
// Ordinal 1 is the FullText message field; hits are printed best first.
Console.WriteLine($"Search \"disk full now\": {string.Join(", ", Ok(session.SearchFullText(logs, 1, "disk full now", 100)))}");
Console.WriteLine(Ok(session.Doctor()));

// The exception message carries the error code and text, so a failed step shows why the demo
// stopped.
static T Ok<T>(Result<T> result) =>
    result.IsSuccess(out var value, out var error) ? value : throw new InvalidOperationException($"{error.Code}: {error.Message}");

static string Outcome(Result result) =>
    result.IsError(out var error) ? $"refused, {error.Code}: {error.Message}" : "ok";
