namespace Velreza.Time;

/// <summary>
/// Index kind configured for an event-table column.
/// </summary>
public enum TimeEventFieldIndexKind
{
    /// <summary>
    /// Exact-value lookup.
    /// </summary>
    Inverted,

    /// <summary>
    /// Full-text search.
    /// </summary>
    FullText,
}
