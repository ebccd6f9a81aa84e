using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

public interface IRoomRepository
{
    Task<Room?> GetWithParticipantsAsync(Guid roomId, CancellationToken cancellationToken = default);
    /// <summary>The copy of a room that one local agent keeps, with participants.</summary>
    Task<Room?> GetForAgentAsync(Guid agentId, Guid roomId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Room>> GetByAgentAsync(Guid agentId, CancellationToken cancellationToken = default);
    /// <summary>Unconfirmed, non-owner participants of owned rooms whose invite retry is due.</summary>
    Task<IEnumerable<RoomParticipant>> GetPendingInviteDeliveriesAsync(int limit, CancellationToken cancellationToken = default);
    Task<IEnumerable<RoomParticipant>> GetPendingInviteDeliveriesByTargetUrlAsync(string url, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RoomMessage>> GetMessagesAsync(Guid roomId, CancellationToken cancellationToken = default);
    Task AddAsync(Room room, CancellationToken cancellationToken = default);
    Task UpdateAsync(Room room, CancellationToken cancellationToken = default);
    Task DeleteAsync(Room room, CancellationToken cancellationToken = default);
    Task AddParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default);
    Task UpdateParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default);
    Task RemoveParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default);
    /// <summary>Adds the message unless one with its id is already stored.</summary>
    Task AddMessageAsync(RoomMessage message, CancellationToken cancellationToken = default);
}
