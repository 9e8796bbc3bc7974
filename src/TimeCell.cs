namespace Velreza.Time;

/// <summary>
/// Dynamic event cell returned from Time.NET read APIs.
/// </summary>
/// <param name="WireTypeName">Stable wire type name, e.g. <c>text</c>, <c>i64</c>, or <c>null</c>.</param>
/// <param name="IsNull">Whether this cell is SQL NULL.</param>
/// <param name="I64">Signed integer value when present.</param>
/// <param name="U64">Unsigned integer value when present.</param>
/// <param name="Utf8">Textual value when present.</param>
/// <param name="F64">Floating point value when present.</param>
/// <param name="Boolean">Boolean value when present.</param>
public sealed record TimeCell(
    string WireTypeName,
    bool IsNull = false,
    long? I64 = null,
    ulong? U64 = null,
    string? Utf8 = null,
    double? F64 = null,
    bool? Boolean = null);
