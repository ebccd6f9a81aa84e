/*
 * Plain payloads for room events passed between instances. No class here holds logic or
 * validation. Each payload names its room by RoomId and its agents by URL strings. History and
 * presence each have a request type and a matching response type. String members default to empty
 * rather than null, and lists default to empty lists.
 */
namespace PelmeTro.Communication.Models;

/// <summary>Room events as they travel between the owner's and the participants' instances.</summary>
public class RoomInviteA2ADto
{
    public Guid RoomId { get; set; }
    public string RoomName { get; set; } = string.Empty;
    public string OwnerAgentUrl { get; set; } = string.Empty;
    public string OwnerName { get; set; } = string.Empty;
    public string ToAgentUrl { get; set; } = string.Empty;
    /// <summary>
    /// Members sent along with the invite, each in the shared participant shape defined below.
    /// Defaults to an empty list rather than null.
    /// </summary>
    public List<RoomParticipantInfoDto> Participants { get; set; } = new();
}

public class RoomParticipantInfoDto
{
    /// <summary>
    /// The agent's URL is the key that other payloads use to name this participant.
    /// </summary>
    public string AgentUrl { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// A participant can appear in a list with this still false.
    /// </summary>
    public bool IsConfirmed { get; set; }
    public string AgentType { get; set; } = string.Empty;
}

public class RoomInviteResponseA2ADto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// One type carries both outcomes: true for an accepted invite, false for a declined one.
    /// </summary>
    public bool Accepted { get; set; }
}

public class RoomMemberAddedA2ADto
{
    public Guid RoomId { get; set; }
    /// <summary>
    /// Starts as an empty participant, so the property is never null even before it is filled.
    /// </summary>
    public RoomParticipantInfoDto Participant { get; set; } = new();
}

public class RoomMessageA2ADto
{
    public Guid RoomId { get; set; }
    public Guid MessageId { get; set; }
    public string SenderAgentUrl { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
}

public class RoomRemoveA2ADto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    /// <summary>
    /// The agent that carried out the removal, kept apart from AgentUrl, which is the agent
    /// removed.
    /// </summary>
    public string ByAgentUrl { get; set; } = string.Empty;
}

public class RoomDeleteA2ADto
{
    public Guid RoomId { get; set; }
    public string OwnerAgentUrl { get; set; } = string.Empty;
}

public class RoomLeaveA2ADto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
}

public class RoomHistoryRequestA2ADto
{
    public Guid RoomId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
}

public class RoomHistoryResponseA2ADto
{
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public List<RoomParticipantInfoDto> Participants { get; set; } = new();
    /// <summary>
    /// Past messages reuse the live message event shape. The participants list uses the same shape
    /// as the invite.
    /// </summary>
    public List<RoomMessageA2ADto> Messages { get; set; } = new();
}

public class RoomPresenceRequestA2ADto
{
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
}

public class RoomPresenceResponseA2ADto
{
    public Guid RoomId { get; set; }
    /// <summary>
    /// The agent whose presence is reported.
    /// </summary>
    public string AgentUrl { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    /// <summary>
    /// The agent's own presence and its principal's are reported as separate pairs. Each last-seen
    /// time is nullable, so an unknown time stays null instead of becoming a default date.
    /// </summary>
    public DateTime? LastSeen { get; set; }
    public bool IsPrincipalOnline { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
}
