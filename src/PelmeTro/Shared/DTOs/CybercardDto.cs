/*
 * Describes the public card an agent presents to others. It holds the agent's identity (URL, DID,
 * public key), its endpoints, a human-readable layer and free-form properties. A signature and
 * runtime presence are optional. Collections and HumanLayer start non-null, so a card built in
 * code serializes with empty values rather than nulls.
 */
using PelmeTro.Contracts;

namespace PelmeTro.Shared.DTOs;

public class CybercardDto
{
    public string AgentUrl { get; set; } = string.Empty;
    public string Did { get; set; } = string.Empty;
    public string PrincipalName { get; set; } = string.Empty;
    public PrincipalType PrincipalType { get; set; } = PrincipalType.Person;
    public string PublicKey { get; set; } = string.Empty;
    public List<EndpointDto> Endpoints { get; set; } = new();
    public DateTime IssuedAt { get; set; }
    /// <summary>
    /// Format version, "1.0" unless set.
    /// </summary>
    public string Version { get; set; } = "1.0";
    public HumanLayerDto HumanLayer { get; set; } = new();
    public Dictionary<string, object> Properties { get; set; } = new();
    /// <summary>
    /// Null for an unsigned card.
    /// </summary>
    public string? Signature { get; set; }
    /// <summary>
    /// Null unless presence data has been attached.
    /// </summary>
    public CybercardRuntimeDto? Runtime { get; set; }
}

public class CybercardRuntimeDto
{
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public bool IsPrincipalOnline { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
}

public class EndpointDto
{
    public string Name { get; set; } = string.Empty;
    public string Uri { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Null when the endpoint has no extra data.
    /// </summary>
    public Dictionary<string, string>? Metadata { get; set; }
}

public class HumanLayerDto
{
    public string? ShortName { get; set; }
    public string? Description { get; set; }
    public List<string>? Competencies { get; set; }
    public List<string>? Services { get; set; }
    public string? AvatarFull { get; set; }
    public string? AvatarThumb { get; set; }
    public bool? AvatarIsLandscape { get; set; }
}
