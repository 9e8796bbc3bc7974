// Stand-in for the maker's Result library, which no registry serves: only the members Velreza.Time calls.
using System.Diagnostics.CodeAnalysis;
using Velreza.Result.Errors;

namespace Velreza.Result;

/// <summary>
/// The outcome of an operation with no value: success, or the error that stopped it.
/// </summary>
public sealed class Result
{
    private readonly SimpleError? _error;

    private Result(SimpleError? error) => _error = error;

    public static Result Success() => new(null);

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result Error(SimpleError error) => new(error);

    public static Result<T> Error<T>(SimpleError error) => new(default, error);

    public bool IsSuccess() => _error is null;

    public bool IsError([NotNullWhen(true)] out SimpleError? error)
    {
        error = _error;
        return error is not null;
    }
}

/// <summary>
/// The outcome of an operation: its value, or the error that stopped it.
/// </summary>
public sealed class Result<T>
{
    private readonly T? _value;
    private readonly SimpleError? _error;

    internal Result(T? value, SimpleError? error)
    {
        _value = value;
        _error = error;
    }

    public bool IsSuccess() => _error is null;

    public bool IsSuccess([MaybeNullWhen(false)] out T value, [NotNullWhen(false)] out SimpleError? error)
    {
        value = _value!;
        error = _error;
        return error is null;
    }
}
