namespace Velreza.Time;

/// <summary>
/// Lightweight storage diagnostics for a Time.NET store.
/// </summary>
/// <param name="PrimaryPath">Primary TimeStore file path.</param>
/// <param name="WalPath">Write-ahead log path.</param>
/// <param name="ActiveSeriesCount">Number of active numeric series.</param>
/// <param name="TotalSampleCount">Total sample count across all series statistics.</param>
/// <param name="ActiveEventTableCount">Number of active event tables.</param>
/// <param name="TotalEventCount">Total event count across all event table statistics.</param>
/// <param name="PrimaryLengthBytes">Primary file length in bytes.</param>
/// <param name="WalLengthBytes">WAL length in bytes.</param>
/// <param name="MaxActiveSeries">Configured maximum active numeric series.</param>
/// <param name="PrimaryFormatVersion">Primary format version.</param>
/// <param name="WalFormatVersion">WAL format version.</param>
public sealed record TimeDoctorReport(
    string PrimaryPath,
    string WalPath,
    long ActiveSeriesCount,
    long TotalSampleCount,
    long ActiveEventTableCount,
    long TotalEventCount,
    long PrimaryLengthBytes,
    long WalLengthBytes,
    int MaxActiveSeries,
    ushort PrimaryFormatVersion,
    ushort WalFormatVersion);
