namespace PelmeTro.Communication.Models;

/// <summary>A direct message as it travels between agents.</summary>
public class AgentMessageDto
{
    public Guid MessageId { get; set; }
    public string? FromAgentUrl { get; set; }
    public string? FromAgentName { get; set; }
    public string? ToAgentUrl { get; set; }
    public string Type { get; set; } = "text";
    public string? Content { get; set; }
    public string? PayloadJson { get; set; }
    public DateTime SentAt { get; set; }
    public Guid? ConversationId { get; set; }
    public string? Signature { get; set; }
}

/// <summary>Tells the sender that a message was read.</summary>
public class ReadReceiptDto
{
    public Guid MessageId { get; set; }
    public string? FromAgentUrl { get; set; }
    public DateTime ReadAt { get; set; }
}
