namespace PelmeTro.Domain.Entities;

/// <summary>A group room as one local agent keeps it (the owner's copy, or a participant's).</summary>
public class Room
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string OwnerAgentUrl { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public List<RoomParticipant> Participants { get; set; } = new();
    public List<RoomMessage> Messages { get; set; } = new();
}
