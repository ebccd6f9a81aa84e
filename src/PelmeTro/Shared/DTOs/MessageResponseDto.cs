/*
 * Client view of one mailbox message with its partner, direction, content, read state,
 * conversation and signature.
 */
namespace PelmeTro.Shared.DTOs;

public class MessageResponseDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Null when the message is not tied to a proxy.
    /// </summary>
    public Guid? ProxyId { get; set; }
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string? PartnerAgentName { get; set; }
    public MessageDirection Direction { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Content { get; set; }
    public string? PayloadJson { get; set; }
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public Guid? ConversationId { get; set; }
    public string? Signature { get; set; }
}
