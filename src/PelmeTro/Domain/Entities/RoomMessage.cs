/*
 * One chat message in a room, keeping the sender's URL and display name with the text.
 */
namespace PelmeTro.Domain.Entities;

public class RoomMessage
{
    public Guid Id { get; set; }
    public Guid RoomId { get; set; }
    public string SenderAgentUrl { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
}
