/*
 * Estimates an agent's footprint by loading its row, proxies, mailbox messages, owned files and
 * rooms without tracking, then summing the UTF-8 length of each object's default JSON. Rooms are
 * loaded with their participants and messages, so those count inside each room's bytes. An unknown
 * id gives 0.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace PelmeTro.Infrastructure.Data;

/// <summary>Approximate database footprint of one agent: the serialized size of its rows.</summary>
public static class DbUsageCalculator
{
    public static async Task<long> SumAgentBytesAsync(PelmeTroDbContext db, Guid agentId)
    {
        var agent = await db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.Id == agentId);
        if (agent is null) return 0;

        var rooms = await db.Rooms.AsNoTracking().Where(r => r.AgentId == agentId)
            .Include(r => r.Participants).Include(r => r.Messages).ToListAsync();
        var rows = new List<object> { agent };
        rows.AddRange(await db.Proxies.AsNoTracking().Where(p => p.AgentId == agentId).ToListAsync());
        rows.AddRange(await db.Messages.AsNoTracking().Where(m => m.AgentId == agentId).ToListAsync());
        rows.AddRange(await db.Files.AsNoTracking().Where(f => f.OwnerAgentId == agentId).ToListAsync());
        rows.AddRange(rooms);
        // Serializing by runtime type counts every property of each entity rather than those of
        // object.
        return rows.Sum(r => (long)JsonSerializer.SerializeToUtf8Bytes(r, r.GetType()).Length);
    }
}
