namespace Velreza.Time;

/// <summary>
/// Numeric sample returned by Time.NET read APIs.
/// </summary>
/// <param name="TimestampUnixNanos">Timestamp expressed as Unix nanoseconds.</param>
/// <param name="Value">Sample value.</param>
public readonly record struct TimeSample(long TimestampUnixNanos, double Value);
