using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.Infrastructure;

public sealed class AgentRepository : IAgentRepository
{
    public AgentRepository(PelmeTroDbContext db) { }
    public Task<Agent?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<Agent?> GetByUrlAsync(string url, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<Agent?> GetByDidAsync(string did, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<Agent?> GetExportDataAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<Agent>> GetAllAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> ExistsByUrlAsync(string url, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> ExistsByDidAsync(string did, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task AddAsync(Agent agent, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task UpdateAsync(Agent agent, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task DeleteAsync(Agent agent, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
