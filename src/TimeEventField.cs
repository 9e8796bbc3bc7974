namespace Velreza.Time;

/// <summary>
/// Event-table column returned by Time.NET schema APIs.
/// </summary>
/// <param name="Name">Column name.</param>
/// <param name="WireTypeName">Stable wire type name, e.g. <c>text</c> or <c>f64</c>.</param>
/// <param name="IndexKind">Index kind configured for this column.</param>
public sealed record TimeEventField(string Name, string WireTypeName, TimeEventFieldIndexKind IndexKind);
