namespace Velreza.Time;

/// <summary>
/// Identity of a numeric series: a metric name and its labels.
/// </summary>
/// <param name="MetricName">Metric name, e.g. <c>cpu</c>.</param>
/// <param name="Labels">Label values by label key, in any order.</param>
public sealed record TimeSeriesKey(string MetricName, IReadOnlyDictionary<string, string> Labels);
