/*
 * Storage port for agents hosted on this instance. An agent can be fetched by id, public URL or
 * DID, each lookup giving a nullable result, or all agents can be listed at once. The Exists
 * methods test a URL or DID, and the write methods add, update or delete a whole agent.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

public interface IAgentRepository
{
    Task<Agent?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Agent?> GetByUrlAsync(string url, CancellationToken cancellationToken = default);
    Task<Agent?> GetByDidAsync(string did, CancellationToken cancellationToken = default);
    /// <summary>The agent with its proxies and messages.</summary>
    Task<Agent?> GetExportDataAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Agent>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<bool> ExistsByUrlAsync(string url, CancellationToken cancellationToken = default);
    Task<bool> ExistsByDidAsync(string did, CancellationToken cancellationToken = default);
    Task AddAsync(Agent agent, CancellationToken cancellationToken = default);
    Task UpdateAsync(Agent agent, CancellationToken cancellationToken = default);
    Task DeleteAsync(Agent agent, CancellationToken cancellationToken = default);
}
