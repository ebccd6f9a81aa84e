/*
 * Wraps a relation kind as trimmed, lower-case text, so " Common " and "common" give the same
 * Value. No list of allowed kinds is checked. The JSON converter reads null or blank as Common and
 * writes only the string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTro.Contracts;

/// <summary>Kind of relation between two agents, carried as its normalized string value.</summary>
[JsonConverter(typeof(RelationTypeJsonConverter))]
public sealed class RelationType
{
    public static RelationType Common { get; } = new("common");

    public RelationType(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Relation type is required", nameof(value));
        Value = Normalize(value);
    }

    public string Value { get; }

    /// <summary>
    /// Unlike the constructor, Normalize accepts null or blank input and returns an empty string
    /// for it.
    /// </summary>
    public static string Normalize(string value) => (value ?? string.Empty).Trim().ToLowerInvariant();

    public override string ToString() => Value;
}

public sealed class RelationTypeJsonConverter : JsonConverter<RelationType>
{
    public override RelationType? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
        return string.IsNullOrWhiteSpace(text) ? RelationType.Common : new RelationType(text);
    }

    public override void Write(Utf8JsonWriter writer, RelationType value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);
}
