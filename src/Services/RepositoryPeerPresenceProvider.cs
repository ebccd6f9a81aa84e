/*
 * Answers presence queries for a partner by finding the agent with that URL in the repository. It
 * copies that agent's own and its principal's online flags and last-seen times into a
 * PeerPresence. Refreshing is handed to the status monitor.
 */
using PelmeTro.API.Abstractions;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.API.Services;

/// <summary>Adapts <see cref="IAgentRepository"/> to <see cref="IPeerPresenceProvider"/>; обновление статусов — через <see cref="AgentStatusMonitor.RefreshStatusesAsync"/>.</summary>
public sealed class RepositoryPeerPresenceProvider : IPeerPresenceProvider
{
    private readonly IAgentRepository _agents;
    private readonly AgentStatusMonitor _statusMonitor;

    public RepositoryPeerPresenceProvider(IAgentRepository agents, AgentStatusMonitor statusMonitor)
    {
        _agents = agents;
        _statusMonitor = statusMonitor;
    }

    public async Task<PeerPresence?> GetAsync(string partnerUrl, CancellationToken ct = default)
    {
        // A blank URL returns null without a repository call, and so does a URL with no matching
        // agent.
        if (string.IsNullOrWhiteSpace(partnerUrl)) return null;
        var agent = await _agents.GetByUrlAsync(partnerUrl, ct);
        return agent is null ? null : new PeerPresence(agent.IsOnline, agent.LastSeen, agent.IsPrincipalOnline, agent.PrincipalLastSeen);
    }

    public Task<int> RefreshAsync(Guid agentId, CancellationToken ct = default) =>
        _statusMonitor.RefreshStatusesAsync(agentId, ct);
}
