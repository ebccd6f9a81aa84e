using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.Infrastructure;

public sealed class ProxyRepository : IProxyRepository
{
    public ProxyRepository(PelmeTroDbContext db) { }
    public Task<ProxyAgent?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<ProxyAgent?> GetByAgentAndTargetAsync(Guid agentId, string targetUrl, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IEnumerable<ProxyAgent>> GetByAgentIdAsync(Guid agentId, int skip, int take, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IEnumerable<ProxyAgent>> GetPendingInviteDeliveriesAsync(int limit, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IEnumerable<ProxyAgent>> GetPendingInviteDeliveriesByTargetUrlAsync(string url, int limit, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<string>> GetCounterpartyUrlsAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task AddAsync(ProxyAgent proxy, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task UpdateAsync(ProxyAgent proxy, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task DeleteAsync(ProxyAgent proxy, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
