using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

public interface IProxyRepository
{
    Task<ProxyAgent?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>The agent's proxy whose AgentUrl equals targetUrl (case-insensitive, trailing slash ignored).</summary>
    Task<ProxyAgent?> GetByAgentAndTargetAsync(Guid agentId, string targetUrl, CancellationToken cancellationToken = default);
    Task<IEnumerable<ProxyAgent>> GetByAgentIdAsync(Guid agentId, int skip, int take, CancellationToken cancellationToken = default);
    /// <summary>Sent proxies whose undelivered invite is due (NextRetryAt set and reached).</summary>
    Task<IEnumerable<ProxyAgent>> GetPendingInviteDeliveriesAsync(int limit, CancellationToken cancellationToken = default);
    /// <summary>Sent proxies with an undelivered invite to one URL, whatever their retry time.</summary>
    Task<IEnumerable<ProxyAgent>> GetPendingInviteDeliveriesByTargetUrlAsync(string url, int limit, CancellationToken cancellationToken = default);
    /// <summary>Distinct counterparty URLs of all proxies.</summary>
    Task<IReadOnlyList<string>> GetCounterpartyUrlsAsync(CancellationToken cancellationToken = default);
    Task AddAsync(ProxyAgent proxy, CancellationToken cancellationToken = default);
    Task UpdateAsync(ProxyAgent proxy, CancellationToken cancellationToken = default);
    Task DeleteAsync(ProxyAgent proxy, CancellationToken cancellationToken = default);
}
