// Stand-in for the maker's Result library, which no registry serves: only the members Velreza.Time calls.
namespace Velreza.Result.Errors;

/// <summary>
/// An error carried by a failed result.
/// </summary>
/// <param name="Message">Human-readable error message.</param>
/// <param name="Code">Error code, e.g. <c>TM_NOT_FOUND</c>.</param>
public sealed record SimpleError(string Message, string Code);
