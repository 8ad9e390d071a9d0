using System.Text.Json;

namespace XWinUI.Helpers;

/// <summary>
/// System.Text.Json with one shared options instance. Nothing is swallowed: malformed input throws
/// <see cref="JsonException"/>, which callers such as DataStore catch and report.
/// </summary>
public static class XJson
{
    private static readonly JsonSerializerOptions Options = new();

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Returns <see langword="null"/>/default for the JSON literal <c>null</c>.</summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
