/*
 * Defines the request and response shapes for agent endpoints. They cover the agent profile with
 * presence and counters, create and update requests, URL and mode changes, the result of setting
 * up an agent, and a presence refresh. Every class is a plain bag of settable properties. The
 * string properties declared non-nullable start as empty strings, so a freshly built object
 * serializes without nulls there.
 */
using PelmeTro.Contracts;

namespace PelmeTro.Shared.DTOs;

/// <summary>
/// Profile returned to clients; the presence fields come in two pairs, one for the agent itself and
/// one for its principal.
/// </summary>
public class AgentResponseDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AgentUrl { get; set; } = string.Empty;
    public string Did { get; set; } = string.Empty;
    public string? Mode { get; set; }
    public string? WebsiteUrl { get; set; }
    /// <summary>
    /// Person is used when nothing sets a type.
    /// </summary>
    public PrincipalType Type { get; set; } = PrincipalType.Person;
    public string PublicKey { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int ProxiesCount { get; set; }
    public int UnreadMessagesCount { get; set; }
    public DateTime? LastSeen { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
    public bool IsPrincipalOnline { get; set; }
}

public class CreateAgentRequestDto
{
    public string Name { get; set; } = string.Empty;
    public string AgentUrl { get; set; } = string.Empty;
    public PrincipalType Type { get; set; } = PrincipalType.Person;
    /// <summary>
    /// Both keys are optional on creation, unlike in UpdateAgentRequestDto where PublicKey is
    /// non-nullable.
    /// </summary>
    public string? PublicKey { get; set; }
    public string? PrivateKeyEncrypted { get; set; }
}

public class UpdateAgentRequestDto
{
    public string Name { get; set; } = string.Empty;
    public PrincipalType Type { get; set; } = PrincipalType.Person;
    public string PublicKey { get; set; } = string.Empty;
    public string? WebsiteUrl { get; set; }
    public string? ShortName { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Null means the caller did not supply the list; an empty list is a different value.
    /// </summary>
    public List<string>? Competencies { get; set; }
    public List<string>? Services { get; set; }
    /// <summary>
    /// The same human-layer fields as HumanLayerDto, carried flat; UpdateCybercardRequest carries
    /// them grouped instead.
    /// </summary>
    public string? AvatarFull { get; set; }
    public string? AvatarThumb { get; set; }
    public bool? AvatarIsLandscape { get; set; }
}

public class UpdateCybercardRequest
{
    public HumanLayerDto? HumanLayer { get; set; }
}

public class ChangeUriRequestDto
{
    public string NewAgentUrl { get; set; } = string.Empty;
}

public class SwitchAgentModeRequestDto
{
    public string Mode { get; set; } = string.Empty;
}

public class AgentSetupCreateResultDto
{
    public Guid AgentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AgentUrl { get; set; } = string.Empty;
    public string Did { get; set; } = string.Empty;
    /// <summary>
    /// Holds the code in plain form; RecoveryCode.Hash turns it into the value that is compared
    /// later.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    public string RecoveryCode { get; set; } = string.Empty;
}

/// <summary>
/// Only the four presence fields of AgentResponseDto, for refreshing them without the rest of the
/// profile.
/// </summary>
public class AgentStatusRefreshDto
{
    public bool IsOnline { get; set; }
    public bool IsPrincipalOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
}
