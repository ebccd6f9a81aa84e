using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTro.Contracts;

/// <summary>The JSON shape shared by the REST API, SignalR payloads and A2A bodies.</summary>
public static class ContractJson
{
    public static JsonSerializerOptions Options { get; } = Apply(new JsonSerializerOptions(JsonSerializerDefaults.Web));

    public static JsonSerializerOptions Apply(JsonSerializerOptions options)
    {
        if (!options.Converters.OfType<JsonStringEnumConverter>().Any())
            options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
