using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

/// <summary>A direct message in a local agent's mailbox, incoming or outgoing.</summary>
public class MailboxMessage
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public Guid? ProxyId { get; set; }
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string? PartnerAgentName { get; set; }
    public MessageDirection Direction { get; set; }
    public string Type { get; set; } = "text";
    public string? Content { get; set; }
    public string? PayloadJson { get; set; }
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public Guid? ConversationId { get; set; }
    public string? Signature { get; set; }

    /// <summary>Outgoing delivery: status, retry window and whether it was late.</summary>
    public DeliveryStatus DeliveryStatus { get; set; }
    public bool WasDelayed { get; set; }
    public int RetryCount { get; set; }
    public DateTime? NextRetryAt { get; set; }
}
