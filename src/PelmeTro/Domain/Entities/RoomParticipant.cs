namespace PelmeTro.Domain.Entities;

public class RoomParticipant
{
    public Guid Id { get; set; }
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>"owner" or "member".</summary>
    public string Role { get; set; } = "member";
    public bool IsConfirmed { get; set; }
    public DateTime JoinedAt { get; set; }

    /// <summary>Last presence reported by the participant's own instance.</summary>
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }

    /// <summary>Invite delivery to the participant's instance.</summary>
    public int InviteRetryCount { get; set; }
    public DateTime? InviteNextRetryAt { get; set; }
    public bool InviteWasDelayed { get; set; }
}
