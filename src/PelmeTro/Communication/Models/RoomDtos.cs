/*
 * Shapes used on the local side for rooms: a room list entry, a participant with presence, a
 * stored message, an entry in the merged feed, and small request bodies. Each request body names
 * its target room by RoomId, except the create request, which carries only a name. Participant
 * presence fields line up one to one with the presence response payload.
 */
namespace PelmeTro.Communication.Models;

/// <summary>A room as the local agent sees it.</summary>
public class RoomDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string OwnerAgentUrl { get; set; } = string.Empty;
    /// <summary>
    /// Computed for the local agent. OwnerAgentUrl still gives the owner's address when this is
    /// false.
    /// </summary>
    public bool IsOwner { get; set; }
    /// <summary>False while the local agent has an invite it has not accepted.</summary>
    public bool IsAccepted { get; set; }
    /// <summary>
    /// Only the count is kept here, not the list of participants.
    /// </summary>
    public int ParticipantsCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class RoomParticipantDto
{
    public string AgentUrl { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public bool IsConfirmed { get; set; }
    /// <summary>
    /// These four fields match IsOnline, LastSeen, IsPrincipalOnline and PrincipalLastSeen in the
    /// presence response payload. A null time means no last-seen time is known.
    /// </summary>
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public bool IsPrincipalOnline { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
}

public class RoomMessageDto
{
    public Guid Id { get; set; }
    public Guid RoomId { get; set; }
    public string SenderAgentUrl { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
}

/// <summary>One entry of the feed that merges room messages and direct messages.</summary>
public class UnifiedMessageDto
{
    /// <summary>"room" or "direct".</summary>
    public string Kind { get; set; } = string.Empty;
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable, like RoomName, because the feed also holds direct entries.
    /// </summary>
    public Guid? RoomId { get; set; }
    public string? RoomName { get; set; }
    /// <summary>
    /// The other agent for a direct entry. Unlike PartnerName, it defaults to empty rather than
    /// null.
    /// </summary>
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string? PartnerName { get; set; }
    /// <summary>
    /// Tells whether the local agent sent this entry or received it.
    /// </summary>
    public bool IsOutgoing { get; set; }
    public string? Content { get; set; }
    public DateTime SentAt { get; set; }
}

public class CreateRoomRequestDto
{
    public string Name { get; set; } = string.Empty;
}

public class InviteRoomRequestDto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    /// <summary>
    /// Optional display name for the invitee; it may be null.
    /// </summary>
    public string? Name { get; set; }
}

public class RemoveParticipantRequestDto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
}

public class SendRoomMessageRequestDto
{
    public Guid RoomId { get; set; }
    public string Content { get; set; } = string.Empty;
}
