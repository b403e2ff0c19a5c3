using System.Text.Json;

namespace Dormetor.Data;

/// <summary>Serializes a string list to/from a JSON string-array column.</summary>
internal static class JsonStringList
{
    public static string Serialize(IReadOnlyList<string> values) => JsonSerializer.Serialize(values);
    /// <summary>
    /// A stored JSON null deserializes to null and becomes an empty array; malformed text throws.
    /// </summary>
    public static string[] Deserialize(string json) => JsonSerializer.Deserialize<string[]>(json) ?? [];
}
