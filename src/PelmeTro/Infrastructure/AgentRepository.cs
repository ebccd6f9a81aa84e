/*
 * Gives Entity Framework access to agents through one context. Reads load different amounts: by id
 * and the full list include proxies, the export read also includes messages, and URL and DID
 * lookups load the agent row alone. Adds and deletes save at once; updates go through
 * UrlKey.SaveAsync.
 */
using Microsoft.EntityFrameworkCore;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.Infrastructure;

public sealed class AgentRepository : IAgentRepository
{
    private readonly PelmeTroDbContext _db;

    public AgentRepository(PelmeTroDbContext db) => _db = db;

    public Task<Agent?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        _db.Agents.Include(a => a.Proxies).FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

    public Task<Agent?> GetByUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        // The stored URL is lower-cased in the query before comparison, so only a lower-case key
        // can match.
        var key = UrlKey.Of(url);
        return _db.Agents.FirstOrDefaultAsync(a => a.AgentUrl.ToLower() == key, cancellationToken);
    }

    /// <summary>
    /// The DID comparison is exact, with no case folding, unlike the URL lookups.
    /// </summary>
    public Task<Agent?> GetByDidAsync(string did, CancellationToken cancellationToken = default) =>
        _db.Agents.FirstOrDefaultAsync(a => a.Did == did, cancellationToken);

    public Task<Agent?> GetExportDataAsync(Guid id, CancellationToken cancellationToken = default) =>
        _db.Agents.Include(a => a.Proxies).Include(a => a.Messages).FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

    /// <summary>
    /// Agents are ordered oldest first by CreatedAt.
    /// </summary>
    public async Task<IReadOnlyList<Agent>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await _db.Agents.Include(a => a.Proxies).OrderBy(a => a.CreatedAt).ToListAsync(cancellationToken);

    public Task<bool> ExistsByUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        var key = UrlKey.Of(url);
        return _db.Agents.AnyAsync(a => a.AgentUrl.ToLower() == key, cancellationToken);
    }

    public Task<bool> ExistsByDidAsync(string did, CancellationToken cancellationToken = default) =>
        _db.Agents.AnyAsync(a => a.Did == did, cancellationToken);

    public async Task AddAsync(Agent agent, CancellationToken cancellationToken = default)
    {
        _db.Agents.Add(agent);
        // Adding the agent also inserts any proxies and messages attached to it, which the import
        // relies on.
        await _db.SaveChangesAsync(cancellationToken);
    }

    public Task UpdateAsync(Agent agent, CancellationToken cancellationToken = default) =>
        UrlKey.SaveAsync(_db, agent, cancellationToken);

    public async Task DeleteAsync(Agent agent, CancellationToken cancellationToken = default)
    {
        // The agent's proxies and messages are deleted with it by the cascade set up in the
        // context.
        _db.Agents.Remove(agent);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
