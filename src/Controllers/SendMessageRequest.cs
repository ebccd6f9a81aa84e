namespace PelmeTro.API.Controllers;

/// <summary>Body of POST /api/messages/send: one of the sender's proxies and the message for it.</summary>
public sealed class SendMessageRequest
{
    public Guid ProxyId { get; set; }
    public string? Content { get; set; }
    public string? Type { get; set; }
    public string? PayloadJson { get; set; }
}
