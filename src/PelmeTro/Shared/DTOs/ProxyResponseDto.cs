/*
 * Client view of a proxy: the counterparty URL, its status and cached card, and its relations
 * split by direction. Each relation item repeats its direction in IsIncoming and may carry the
 * other side's id for it.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Shared.DTOs;

public class ProxyResponseDto
{
    public Guid Id { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public ProxyStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    /// <summary>
    /// Null when no card has been cached for the counterparty.
    /// </summary>
    public CybercardDto? CybercardCache { get; set; }
    public List<RelationItemDto> OutgoingRelations { get; set; } = new();
    public List<RelationItemDto> IncomingRelations { get; set; } = new();
    public bool WasDelayed { get; set; }
}

public class RelationItemDto
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public RelationStatus Status { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool IsPublic { get; set; }
    public bool IsIncoming { get; set; }
    /// <summary>
    /// The counterparty's own id for this relation, when one is known.
    /// </summary>
    public string? RemoteRelationId { get; set; }
}
