using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.Infrastructure;

public sealed class RoomRepository : IRoomRepository
{
    public RoomRepository(PelmeTroDbContext db) { }
    public Task<Room?> GetWithParticipantsAsync(Guid roomId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<Room?> GetForAgentAsync(Guid agentId, Guid roomId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<Room>> GetByAgentAsync(Guid agentId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IEnumerable<RoomParticipant>> GetPendingInviteDeliveriesAsync(int limit, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IEnumerable<RoomParticipant>> GetPendingInviteDeliveriesByTargetUrlAsync(string url, int limit, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<RoomMessage>> GetMessagesAsync(Guid roomId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task AddAsync(Room room, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task UpdateAsync(Room room, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task DeleteAsync(Room room, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task AddParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task UpdateParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task RemoveParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task AddMessageAsync(RoomMessage message, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
