namespace PelmeTro.Contracts;

/// <summary>Wire body of an invoke call: a typed A2A operation with its JSON payload as a string.</summary>
public class InvokeRequest
{
    public string? Type { get; set; }
    public string? FromUrl { get; set; }
    public string? PayloadRaw { get; set; }

    public static InvokeRequest Create(string type, string? fromUrl, string payloadRaw) =>
        new() { Type = type, FromUrl = fromUrl, PayloadRaw = payloadRaw };
}
