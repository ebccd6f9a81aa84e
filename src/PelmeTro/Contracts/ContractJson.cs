/*
 * Holds the serializer settings shared by all contracts: web defaults (camelCase names,
 * case-insensitive reads) plus enums as strings and LocalizedString as plain text. Apply can also
 * patch options supplied by a host.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Localization;

namespace PelmeTro.Contracts;

/// <summary>The JSON shape shared by the REST API, SignalR payloads and A2A bodies.</summary>
public static class ContractJson
{
    public static JsonSerializerOptions Options { get; } = Apply(new JsonSerializerOptions(JsonSerializerDefaults.Web));

    public static JsonSerializerOptions Apply(JsonSerializerOptions options)
    {
        // The type checks let Apply run more than once on the same options without adding
        // duplicate converters.
        if (!options.Converters.OfType<JsonStringEnumConverter>().Any())
            options.Converters.Add(new JsonStringEnumConverter());
        if (!options.Converters.OfType<LocalizedStringConverter>().Any())
            options.Converters.Add(new LocalizedStringConverter());
        return options;
    }

    /// <summary>A localized text travels as the text itself.</summary>
    private sealed class LocalizedStringConverter : JsonConverter<LocalizedString>
    {
        /// <summary>
        /// Only the text is read back, and the resource name is left empty because the wire carries
        /// just the value.
        /// </summary>
        public override LocalizedString Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            new(string.Empty, reader.GetString() ?? string.Empty);

        public override void Write(Utf8JsonWriter writer, LocalizedString value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Value);
    }
}
