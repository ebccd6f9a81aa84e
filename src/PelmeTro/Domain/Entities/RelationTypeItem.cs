/*
 * One relation on a proxy, incoming or outgoing, with its status and period. RemoteRelationId
 * keeps the counterparty's id for it.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

public class RelationTypeItem
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public RelationStatus Status { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool IsPublic { get; set; }
    public bool IsIncoming { get; set; }
    public string? RemoteRelationId { get; set; }
}
