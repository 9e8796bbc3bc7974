namespace Velreza.Time;

/// <summary>
/// Shared paging defaults for Time.NET descriptions.
/// </summary>
public static class TimePaging
{
    /// <summary>
    /// Default page size used by bounded TimeQL event queries.
    /// </summary>
    public const int DefaultLimit = 100;

    /// <summary>
    /// Maximum page size accepted by TimeQL event queries.
    /// </summary>
    public const int MaxLimit = 10_000;

    /// <summary>
    /// Normalizes positive caller limits and falls back to the default for invalid values.
    /// </summary>
    /// <param name="limit">Caller-provided page size.</param>
    /// <returns>A valid positive page size.</returns>
    public static int Normalize(int limit) => limit is >= 1 and <= MaxLimit ? limit : DefaultLimit;
}
