/*
 * Parses and checks principal types written as an optional registry prefix and a dot-separated
 * hierarchy, and writes them as their canonical string. The constructor splits at the first colon,
 * lower-cases the registry, checks it against the known registries and checks each level against a
 * letter-first pattern. Equality and hashing use the canonical Value, so "core:person" and
 * "person" are equal while hierarchy case still matters. The JSON converter reads null or blank as
 * Person and turns validation errors into JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelmeTro.Contracts;

/// <summary>
/// Principal type as "registry:Hierarchy.Path" (the core registry may be left out).
/// </summary>
[JsonConverter(typeof(PrincipalTypeJsonConverter))]
public sealed partial class PrincipalType : IEquatable<PrincipalType>
{
    public const string CoreRegistry = "core";
    private static readonly string[] Registries = { CoreRegistry, "org", "local" };

    public static PrincipalType Person { get; } = new("person");

    public static IEnumerable<PrincipalType> AllCoreTypes { get; } = new[]
    {
        "person", "client", "organization",
        "Principal.Agent.PersonalAgent", "Principal.Agent.ServiceAgent"
    }.Select(v => new PrincipalType(v)).ToArray();

    public PrincipalType(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Principal type is required", nameof(value));
        var text = value.Trim();
        var colon = text.IndexOf(':');
        // Example: "ORG:Team.Sales" gives registry "org" and hierarchy "Team.Sales". With no colon
        // the registry is core and the whole text is the hierarchy.
        Registry = colon < 0 ? CoreRegistry : text[..colon].ToLowerInvariant();
        Hierarchy = colon < 0 ? text : text[(colon + 1)..];
        if (!Registries.Contains(Registry))
            throw new ArgumentException($"Unknown type registry '{Registry}'", nameof(value));
        // An empty level, as in "core:", "a..b" or a trailing dot, fails the pattern and is
        // rejected.
        if (Hierarchy.Split('.').Any(level => !LevelPattern().IsMatch(level)))
            throw new ArgumentException($"Invalid principal type '{value}'", nameof(value));
    }

    public string Registry { get; }
    public string Hierarchy { get; }
    public string Value => Registry == CoreRegistry ? Hierarchy : Registry + ":" + Hierarchy;

    /// <summary>
    /// The registry is always written out, so CreateChild("Admin") on "person" builds
    /// "core:person.Admin", which parses back to Value "person.Admin".
    /// </summary>
    public PrincipalType CreateChild(string childLevel) => new(Registry + ":" + Hierarchy + "." + childLevel);

    public bool Equals(PrincipalType? other) => other is not null && Value == other.Value;
    public override bool Equals(object? obj) => Equals(obj as PrincipalType);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value;

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_-]*$")]
    private static partial Regex LevelPattern();
}

public sealed class PrincipalTypeJsonConverter : JsonConverter<PrincipalType>
{
    public override PrincipalType? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
        try
        {
            return string.IsNullOrWhiteSpace(text) ? PrincipalType.Person : new PrincipalType(text);
        }
        catch (ArgumentException ex)
        {
            throw new JsonException(ex.Message);
        }
    }

    public override void Write(Utf8JsonWriter writer, PrincipalType value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);
}
