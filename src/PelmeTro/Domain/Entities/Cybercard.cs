/*
 * Signed business card an agent presents: identity, principal name and type, public key, endpoints
 * and free-form properties. The signature covers the other content. SetProperty overwrites an
 * existing key instead of throwing.
 */
using PelmeTro.Contracts;

namespace PelmeTro.Domain.Entities;

/// <summary>The agent's signed business card.</summary>
public class Cybercard
{
    public string AgentUrl { get; set; } = string.Empty;
    public string Did { get; set; } = string.Empty;
    public string PrincipalName { get; set; } = string.Empty;
    public PrincipalType PrincipalType { get; set; } = PrincipalType.Person;
    public string PublicKey { get; set; } = string.Empty;
    public List<Endpoint> Endpoints { get; set; } = new();
    public DateTime IssuedAt { get; set; }
    public string Version { get; set; } = "1.0";
    public Dictionary<string, object> Properties { get; set; } = new();
    public string? Signature { get; set; }

    public void SetProperty(string key, object value) => Properties[key] = value;
}
