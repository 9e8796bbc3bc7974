namespace Velreza.Time;

/// <summary>
/// Physical event-table schema returned by Time.NET schema APIs.
/// </summary>
/// <param name="TableName">Physical table name, e.g. <c>logs</c>.</param>
/// <param name="Fields">Ordered non-time columns in the event table.</param>
public sealed record TimeEventTableSchema(
    string TableName,
    IReadOnlyList<TimeEventField> Fields);
