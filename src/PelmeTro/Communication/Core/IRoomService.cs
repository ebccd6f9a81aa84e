using PelmeTro.Communication.Models;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Rooms of the local agents: the user-side operations (by agent id) and the A2A events that
/// arrive from other instances (by the DID of the local agent they are addressed to). An A2A
/// member answers false when the event does not apply.
/// </summary>
public interface IRoomService
{
    Task<RoomDto?> CreateRoomAsync(Guid agentId, CreateRoomRequestDto request, CancellationToken ct = default);
    Task<IEnumerable<RoomDto>> GetRoomsAsync(Guid agentId, CancellationToken ct = default);
    Task<IEnumerable<UnifiedMessageDto>> GetUnifiedFeedAsync(Guid agentId, CancellationToken ct = default);
    Task<IEnumerable<RoomMessageDto>> GetMessagesAsync(Guid agentId, Guid roomId, CancellationToken ct = default);
    Task<IEnumerable<RoomParticipantDto>> GetParticipantsAsync(Guid agentId, Guid roomId, CancellationToken ct = default);
    Task RefreshPresenceAsync(Guid agentId, Guid roomId, CancellationToken ct = default);
    Task<RoomDto?> InviteAsync(Guid agentId, InviteRoomRequestDto request, CancellationToken ct = default);
    Task<RoomDto?> AcceptInviteAsync(Guid agentId, Guid roomId, CancellationToken ct = default);
    Task<RoomDto?> RemoveParticipantAsync(Guid agentId, RemoveParticipantRequestDto request, CancellationToken ct = default);
    Task<bool> LeaveAsync(Guid agentId, Guid roomId, CancellationToken ct = default);
    Task<bool> DeleteRoomAsync(Guid agentId, Guid roomId, CancellationToken ct = default);
    Task<RoomMessageDto?> SendMessageAsync(Guid agentId, SendRoomMessageRequestDto request, CancellationToken ct = default);

    Task<bool> ReceiveInviteAsync(string localDid, RoomInviteA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceiveInviteResponseAsync(string localDid, RoomInviteResponseA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceiveMemberAddedAsync(string localDid, RoomMemberAddedA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceiveMessageAsync(string localDid, RoomMessageA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceiveRemoveAsync(string localDid, RoomRemoveA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceiveDeleteAsync(string localDid, RoomDeleteA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceiveLeaveAsync(string localDid, RoomLeaveA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceiveHistoryRequestAsync(string localDid, RoomHistoryRequestA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceiveHistoryResponseAsync(string localDid, RoomHistoryResponseA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceivePresenceRequestAsync(string localDid, RoomPresenceRequestA2ADto dto, CancellationToken ct = default);
    Task<bool> ReceivePresenceResponseAsync(string localDid, RoomPresenceResponseA2ADto dto, CancellationToken ct = default);
}
