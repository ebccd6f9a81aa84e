using PelmeTro.Shared.DTOs;

namespace PelmeTro.Contracts;

/// <summary>An invite as the target agent receives it.</summary>
public class AgentInviteCallbackDto
{
    public string FromAgentUrl { get; set; } = string.Empty;
    public string ToAgentUrl { get; set; } = string.Empty;
    /// <summary>The sender's proxy for the target; the answer names it.</summary>
    public Guid ProxyId { get; set; }
    public CybercardDto? FromCybercard { get; set; }
    public RelationType RequestedRelation { get; set; } = RelationType.Common;
}

/// <summary>The target's decision on an invite, sent back to the inviting agent.</summary>
public class AgentResponseCallbackDto
{
    public Guid ProxyId { get; set; }
    public string Decision { get; set; } = string.Empty;
    public RelationType RelationType { get; set; } = RelationType.Common;
    public DateTime Timestamp { get; set; }
    public string? TargetAgentUrl { get; set; }
}

/// <summary>A request to confirm a relation, sent to the counterparty.</summary>
public class RelationRequestCallbackDto
{
    public string FromAgentUrl { get; set; } = string.Empty;
    public string RelationType { get; set; } = string.Empty;
    public Guid RelationId { get; set; }
    public bool IsPublic { get; set; }
}

/// <summary>The counterparty's answer to a relation request.</summary>
public class RelationResponseCallbackDto
{
    public string FromAgentUrl { get; set; } = string.Empty;
    public string RelationType { get; set; } = string.Empty;
    public Guid RelationId { get; set; }
    public string Decision { get; set; } = string.Empty;
}

/// <summary>Tells counterparties that an agent's public URL changed.</summary>
public class AgentUriChangeDto
{
    public string OldAgentUrl { get; set; } = string.Empty;
    public string NewAgentUrl { get; set; } = string.Empty;
}
