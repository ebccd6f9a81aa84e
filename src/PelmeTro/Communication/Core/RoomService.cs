using PelmeTro.Communication.Models;

namespace PelmeTro.Communication.Core;

public sealed class RoomService : IRoomService
{
    public Task<RoomDto?> CreateRoomAsync(Guid agentId, CreateRoomRequestDto request, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IEnumerable<RoomDto>> GetRoomsAsync(Guid agentId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IEnumerable<UnifiedMessageDto>> GetUnifiedFeedAsync(Guid agentId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IEnumerable<RoomMessageDto>> GetMessagesAsync(Guid agentId, Guid roomId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IEnumerable<RoomParticipantDto>> GetParticipantsAsync(Guid agentId, Guid roomId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task RefreshPresenceAsync(Guid agentId, Guid roomId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<RoomDto?> InviteAsync(Guid agentId, InviteRoomRequestDto request, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<RoomDto?> AcceptInviteAsync(Guid agentId, Guid roomId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<RoomDto?> RemoveParticipantAsync(Guid agentId, RemoveParticipantRequestDto request, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> LeaveAsync(Guid agentId, Guid roomId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> DeleteRoomAsync(Guid agentId, Guid roomId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<RoomMessageDto?> SendMessageAsync(Guid agentId, SendRoomMessageRequestDto request, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveInviteAsync(string localDid, RoomInviteA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveInviteResponseAsync(string localDid, RoomInviteResponseA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveMemberAddedAsync(string localDid, RoomMemberAddedA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveMessageAsync(string localDid, RoomMessageA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveRemoveAsync(string localDid, RoomRemoveA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveDeleteAsync(string localDid, RoomDeleteA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveLeaveAsync(string localDid, RoomLeaveA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveHistoryRequestAsync(string localDid, RoomHistoryRequestA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceiveHistoryResponseAsync(string localDid, RoomHistoryResponseA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceivePresenceRequestAsync(string localDid, RoomPresenceRequestA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<bool> ReceivePresenceResponseAsync(string localDid, RoomPresenceResponseA2ADto dto, CancellationToken ct = default) => throw new NotImplementedException();
}
