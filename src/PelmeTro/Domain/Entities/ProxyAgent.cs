using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

/// <summary>A local agent's record of a counterparty: status, cached card and relations.</summary>
public class ProxyAgent
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public ProxyStatus Status { get; set; }
    public Cybercard CybercardCache { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public Guid? ConversationId { get; set; }
    public List<RelationTypeItem> OutgoingRelations { get; set; } = new();
    public List<RelationTypeItem> IncomingRelations { get; set; } = new();

    /// <summary>Invite delivery: set while an undelivered invite waits for its next try.</summary>
    public bool WasDelayed { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public int RetryCount { get; set; }
    public string? ErrorMessage { get; set; }

    public void AddRelation(RelationTypeItem relation)
    {
        if (relation.Id == Guid.Empty) relation.Id = Guid.NewGuid();
        var list = relation.IsIncoming ? IncomingRelations : OutgoingRelations;
        list.Add(relation);
        if (relation.IsIncoming) IncomingRelations = list; else OutgoingRelations = list;
    }
}
