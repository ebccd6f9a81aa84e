/*
 * Carries the invite one agent sends another and the decision that comes back with the recipient's
 * proxy id.
 */
using PelmeTro.Contracts;

namespace PelmeTro.Shared.DTOs;

public class InviteRequestDto
{
    public string? ToAgentDid { get; set; }
    public string ToAgentUrl { get; set; } = string.Empty;
    public string FromAgentUrl { get; set; } = string.Empty;
    public CybercardDto? FromCybercard { get; set; }
    /// <summary>
    /// Common unless the sender asks for another relation.
    /// </summary>
    public RelationType RequestedRelation { get; set; } = RelationType.Common;
}

public class InviteResponseDto
{
    public Guid ProxyId { get; set; }
    public string Decision { get; set; } = string.Empty;
}
