using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// System.Text.Json with the contracts' own names; fields are included, as some contracts use them.
/// </summary>
public static class Serializer
{
    public static JsonSerializerOptions DefaultJson { get; } = new() { IncludeFields = true };

    public static JsonSerializerOptions IndentedJson { get; } = new() { IncludeFields = true, WriteIndented = true };

    public static string ToJson(this object? value, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? DefaultJson);
    }

    /// <summary>
    /// Null, empty or malformed text gives default instead of an exception.
    /// </summary>
    public static T? ToObject<T>(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, DefaultJson);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
