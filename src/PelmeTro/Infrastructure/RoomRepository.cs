/*
 * Stores rooms, their participants and their messages through EF Core. Each room read also loads
 * Participants. GetForAgentAsync also requires the room's AgentId, so a room id owned by another
 * agent yields null. Invite delivery works on participants: Pending() selects unconfirmed
 * non-owner members that have a retry time. The due query filters by time in SQL, while the by-URL
 * query loads all pending rows and compares URLs in memory. Adds, removes and updates save at
 * once, and AddMessageAsync skips ids it has already stored.
 */
using Microsoft.EntityFrameworkCore;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.Infrastructure;

/// <summary>Rooms, participants and room messages kept by the local agents, over EF Core.</summary>
public sealed class RoomRepository : IRoomRepository
{
    private readonly PelmeTroDbContext _db;

    public RoomRepository(PelmeTroDbContext db) => _db = db;

    /// <summary>
    /// These sets are resolved by entity type through Set&lt;T&gt; on each access.
    /// </summary>
    private DbSet<Room> Rooms => _db.Set<Room>();
    private DbSet<RoomParticipant> Participants => _db.Set<RoomParticipant>();
    private DbSet<RoomMessage> Messages => _db.Set<RoomMessage>();

    public Task<Room?> GetWithParticipantsAsync(Guid roomId, CancellationToken cancellationToken = default)
        => Rooms.Include(r => r.Participants).FirstOrDefaultAsync(r => r.Id == roomId, cancellationToken);

    public Task<Room?> GetForAgentAsync(Guid agentId, Guid roomId, CancellationToken cancellationToken = default)
        => Rooms.Include(r => r.Participants).FirstOrDefaultAsync(r => r.Id == roomId && r.AgentId == agentId, cancellationToken);

    public async Task<IReadOnlyList<Room>> GetByAgentAsync(Guid agentId, CancellationToken cancellationToken = default)
        => await Rooms.Include(r => r.Participants).Where(r => r.AgentId == agentId)
            .OrderBy(r => r.CreatedAt).ToListAsync(cancellationToken);

    public async Task<IEnumerable<RoomParticipant>> GetPendingInviteDeliveriesAsync(int limit, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // Ordering by InviteNextRetryAt puts the most overdue invite first when limit trims the
        // result.
        return await Pending().Where(p => p.InviteNextRetryAt <= now)
            .OrderBy(p => p.InviteNextRetryAt).Take(limit).ToListAsync(cancellationToken);
    }

    /// <summary>Pending invites of one target URL (compared case-insensitively, trailing '/' ignored), due or not.</summary>
    public async Task<IEnumerable<RoomParticipant>> GetPendingInviteDeliveriesByTargetUrlAsync(string url, int limit, CancellationToken cancellationToken = default)
    {
        var target = url.TrimEnd('/');
        // Loads every pending invite of every room before filtering, so the cost follows the whole
        // queue rather than this URL's share.
        var pending = await Pending().ToListAsync(cancellationToken);
        // Both sides are trimmed of '/' and compared ignoring case, e.g. stored "Host/" matches
        // the argument "host"; limit applies after the match.
        return pending.Where(p => string.Equals(p.AgentUrl.TrimEnd('/'), target, StringComparison.OrdinalIgnoreCase))
            .Take(limit).ToList();
    }

    /// <summary>Unconfirmed members whose invite is still scheduled for delivery (only the owner's copy schedules one).</summary>
    private IQueryable<RoomParticipant> Pending()
        => Participants.Where(p => !p.IsConfirmed && p.Role != "owner" && p.InviteNextRetryAt != null);

    /// <summary>
    /// Oldest first by SentAt.
    /// </summary>
    public async Task<IReadOnlyList<RoomMessage>> GetMessagesAsync(Guid roomId, CancellationToken cancellationToken = default)
        => await Messages.Where(m => m.RoomId == roomId).OrderBy(m => m.SentAt).ToListAsync(cancellationToken);

    public async Task AddAsync(Room room, CancellationToken cancellationToken = default)
    {
        Rooms.Add(room);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// SaveChanges writes every tracked change in the context, including edits to the loaded room's
    /// participants.
    /// </summary>
    public Task UpdateAsync(Room room, CancellationToken cancellationToken = default) =>
        UrlKey.SaveAsync(_db, room, cancellationToken);

    public async Task DeleteAsync(Room room, CancellationToken cancellationToken = default)
    {
        Rooms.Remove(room);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task AddParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default)
    {
        Participants.Add(participant);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public Task UpdateParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default) =>
        UrlKey.SaveAsync(_db, participant, cancellationToken);

    public async Task RemoveParticipantAsync(RoomParticipant participant, CancellationToken cancellationToken = default)
    {
        Participants.Remove(participant);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task AddMessageAsync(RoomMessage message, CancellationToken cancellationToken = default)
    {
        // A message id that is already stored makes this a no-op, so receiving the same message
        // twice keeps one copy; the check and the insert are separate round trips.
        if (await Messages.AnyAsync(m => m.Id == message.Id, cancellationToken)) return;
        Messages.Add(message);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
