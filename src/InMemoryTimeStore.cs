/*
 * Holds in-memory time sessions keyed by the trimmed database path. Create, Open and OpenOrCreate
 * on the same path therefore share one InMemoryTimeSession and its data for as long as the store
 * lives.
 */
using System.Collections.Concurrent;
using Velreza.Result;
using Velreza.Result.Errors;

namespace Velreza.Time;
using Result = Velreza.Result.Result;

/// <summary>
/// In-memory <see cref="ITimeStore"/> for tests and reference semantics.
/// </summary>
public sealed class InMemoryTimeStore : ITimeStore
{
    /// <summary>
    /// Path keys compare ordinally, so paths that differ only in case are separate sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, InMemoryTimeSession> _sessions = new(StringComparer.Ordinal);

    public Result<ITimeSession> Create(string databaseFilePath, int maxActiveSeries = 0)
    {
        var pathResult = RequirePath(databaseFilePath);
        if (!pathResult.IsSuccess(out var key, out var error))
        {
            return Result.Error<ITimeSession>(error);
        }

        // This early check fails fast. TryAdd below still handles a session that another thread
        // adds in between.
        if (_sessions.ContainsKey(key))
        {
            return Result.Error<ITimeSession>(TimeErrors.Error(
                $"Time database '{key}' already exists.",
                TimeErrors.InvalidArgument));
        }

        var session = new InMemoryTimeSession(key, maxActiveSeries);
        if (!_sessions.TryAdd(key, session))
        {
            return Result.Error<ITimeSession>(TimeErrors.Error(
                $"Time database '{key}' already exists.",
                TimeErrors.InvalidArgument));
        }

        return Result.Success<ITimeSession>(session);
    }

    public Result<ITimeSession> Open(string databaseFilePath)
    {
        var pathResult = RequirePath(databaseFilePath);
        if (!pathResult.IsSuccess(out var key, out var error))
        {
            return Result.Error<ITimeSession>(error);
        }

        if (!_sessions.TryGetValue(key, out var session))
        {
            return Result.Error<ITimeSession>(TimeErrors.Error(
                $"Time database '{key}' was not found.",
                TimeErrors.NotFound));
        }

        return Result.Success<ITimeSession>(session);
    }

    /// <summary>
    /// Any Open failure, including a blank path, falls through to Create, which then reports its
    /// own error. If another thread creates the path in between, Create fails with an
    /// already-exists error.
    /// </summary>
    public Result<ITimeSession> OpenOrCreate(string databaseFilePath, int maxActiveSeries = 0)
    {
        var openResult = Open(databaseFilePath);
        return openResult.IsSuccess()
            ? openResult
            : Create(databaseFilePath, maxActiveSeries);
    }

    /// <summary>
    /// Trimming makes " data.db " and "data.db" the same key.
    /// </summary>
    private static Result<string> RequirePath(string databaseFilePath)
    {
        if (string.IsNullOrWhiteSpace(databaseFilePath))
        {
            return Result.Error<string>(TimeErrors.Error(
                "Database path is required.",
                TimeErrors.InvalidArgument));
        }

        return Result.Success(databaseFilePath.Trim());
    }
}
