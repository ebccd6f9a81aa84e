/*
 * One named endpoint on a card: URI, method and optional string metadata.
 */
namespace PelmeTro.Domain.Entities;

public class Endpoint
{
    public string Name { get; set; } = string.Empty;
    public string Uri { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public Dictionary<string, string>? Metadata { get; set; }
}
