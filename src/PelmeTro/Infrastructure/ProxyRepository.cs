/*
 * Stores the proxy agents that record an agent's link to a counterparty URL, using EF Core. The
 * invite-delivery queries start from Pending(), which takes proxies in Sent status that have a
 * retry time set. GetPendingInviteDeliveriesAsync returns only the due ones, ordered by retry
 * time; the by-URL variant returns pending ones whether due or not. URL lookups compare the stored
 * URL, lowercased in SQL, with UrlKey.Of of the argument.
 */
using Microsoft.EntityFrameworkCore;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Infrastructure;

public sealed class ProxyRepository : IProxyRepository
{
    private readonly PelmeTroDbContext _db;

    public ProxyRepository(PelmeTroDbContext db) => _db = db;

    public Task<ProxyAgent?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        _db.Proxies.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

    public Task<ProxyAgent?> GetByAgentAndTargetAsync(Guid agentId, string targetUrl, CancellationToken cancellationToken = default)
    {
        var key = UrlKey.Of(targetUrl);
        // A match needs both the owning agent and the normalized target URL.
        return _db.Proxies.FirstOrDefaultAsync(p => p.AgentId == agentId && p.AgentUrl.ToLower() == key, cancellationToken);
    }

    /// <summary>
    /// Pages in creation order; skip 20 with take 10 gives the 21st to 30th proxy.
    /// </summary>
    public async Task<IEnumerable<ProxyAgent>> GetByAgentIdAsync(Guid agentId, int skip, int take, CancellationToken cancellationToken = default) =>
        await _db.Proxies.Where(p => p.AgentId == agentId).OrderBy(p => p.CreatedAt)
            .Skip(skip).Take(take).ToListAsync(cancellationToken);

    public async Task<IEnumerable<ProxyAgent>> GetPendingInviteDeliveriesAsync(int limit, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // Earliest retry time first, so the invites that have waited longest come first when limit
        // cuts the list.
        return await Pending().Where(p => p.NextRetryAt <= now).OrderBy(p => p.NextRetryAt)
            .Take(limit).ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<ProxyAgent>> GetPendingInviteDeliveriesByTargetUrlAsync(string url, int limit, CancellationToken cancellationToken = default)
    {
        var key = UrlKey.Of(url);
        // No due check and no ordering: any pending invite to that URL, up to limit.
        return await Pending().Where(p => p.AgentUrl.ToLower() == key).Take(limit).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Covers every proxy of every agent, not only pending ones, as distinct stored strings.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetCounterpartyUrlsAsync(CancellationToken cancellationToken = default) =>
        await _db.Proxies.Select(p => p.AgentUrl).Distinct().ToListAsync(cancellationToken);

    public async Task AddAsync(ProxyAgent proxy, CancellationToken cancellationToken = default)
    {
        _db.Proxies.Add(proxy);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// UrlKey.SaveAsync attaches the proxy first if the context does not track it.
    /// </summary>
    public Task UpdateAsync(ProxyAgent proxy, CancellationToken cancellationToken = default) =>
        UrlKey.SaveAsync(_db, proxy, cancellationToken);

    public async Task DeleteAsync(ProxyAgent proxy, CancellationToken cancellationToken = default)
    {
        _db.Proxies.Remove(proxy);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Sent proxies whose invite has not been delivered yet.</summary>
    private IQueryable<ProxyAgent> Pending() =>
        _db.Proxies.Where(p => p.Status == ProxyStatus.Sent && p.NextRetryAt != null);
}
