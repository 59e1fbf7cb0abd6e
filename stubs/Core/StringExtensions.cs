// Stand-in for the maker's string extensions (Jalvavik.Core.Extensions).
namespace Jalvavik.Core.Extensions;

public static class StringExtensions
{
    /// <summary>True for a UUID in its hyphenated form, e.g. 3f2504e0-4f89-11d3-9a0c-0305e82c3301.</summary>
    public static bool IsValidUUID(this string? value) => Guid.TryParseExact(value, "D", out _);

    /// <summary>True for a string with at least one character that is not white space.</summary>
    public static bool IsValidStr(this string? value) => !string.IsNullOrWhiteSpace(value);
}
