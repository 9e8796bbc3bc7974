using Velreza.Result;

namespace Velreza.Time;

/// <summary>
/// Opens time databases by path and hands out their sessions.
/// </summary>
public interface ITimeStore
{
    /// <summary>
    /// Creates a new database; zero or a negative <paramref name="maxActiveSeries"/> means no limit.
    /// </summary>
    Result<ITimeSession> Create(string databaseFilePath, int maxActiveSeries = 0);

    /// <summary>
    /// Opens an existing database.
    /// </summary>
    Result<ITimeSession> Open(string databaseFilePath);

    /// <summary>
    /// Opens the database, or creates it when it does not exist.
    /// </summary>
    Result<ITimeSession> OpenOrCreate(string databaseFilePath, int maxActiveSeries = 0);
}
