using Velreza.Result.Errors;

namespace Velreza.Time;

/// <summary>
/// Helpers for creating Time.NET result errors.
/// </summary>
public static class TimeErrors
{
    /// <summary>
    /// Shared Time.NET error code prefix.
    /// </summary>
    public const string Code = "TM_TIME";

    /// <summary>
    /// Error code used when a requested series or event table is missing.
    /// </summary>
    public const string NotFound = "TM_NOT_FOUND";

    /// <summary>
    /// Error code used when caller input is invalid.
    /// </summary>
    public const string InvalidArgument = "TM_INVALID_ARGUMENT";

    /// <summary>
    /// Creates a Time.NET error with the shared code prefix.
    /// </summary>
    /// <param name="message">Human-readable error message.</param>
    /// <returns>A result error with <see cref="Code"/>.</returns>
    public static SimpleError Error(string message) => new(message, Code);

    /// <summary>
    /// Creates a Time.NET error with a specific nested error code.
    /// </summary>
    /// <param name="message">Human-readable error message.</param>
    /// <param name="code">Specific Time.NET error code.</param>
    /// <returns>A result error carrying the nested code.</returns>
    public static SimpleError Error(string message, string code) => new(message, code);
}
