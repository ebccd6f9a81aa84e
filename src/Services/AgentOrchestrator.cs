/*
 * Rebuilds an agent's DDO from its settings and saves it through the agent repository.
 * SwitchModeAsync first writes the new mode into the settings; PublishDdoAsync additionally
 * registers an integrated agent's DDO with the hub. Both go through StoreDdoAsync, which reads the
 * mode back from the settings, so the stored DDO matches them. A failed hub registration is only
 * logged, and the stored local copy stays.
 */
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Hosting.Abstractions;

namespace PelmeTro.API.Services;

/// <summary>
/// Builds an agent's DDO for its mode (primary endpoint: own URL when autonomous, the hub's invoke URL
/// when integrated), stores it on the agent and, for an integrated agent, republishes it on the hub.
/// </summary>
public sealed class AgentOrchestrator : IAgentOrchestrator
{
    private readonly IAgentRepository _agents;
    private readonly IHubClient _hubClient;
    private readonly ILogger<AgentOrchestrator> _logger;

    public AgentOrchestrator(IAgentRepository agents, IHubClient hubClient, ILogger<AgentOrchestrator> logger)
    {
        _agents = agents;
        _hubClient = hubClient;
        _logger = logger;
    }

    public async Task<DdoModel?> SwitchModeAsync(string did, string mode, CancellationToken cancellationToken = default)
    {
        // A blank DID or an unknown mode returns null before the repository is touched.
        if (string.IsNullOrWhiteSpace(did) || !AgentRuntimeModes.IsKnown(mode)) return null;
        var agent = await _agents.GetByDidAsync(did, cancellationToken);
        if (agent is null) return null;

        var settings = agent.Settings;
        // The modified dictionary is assigned back to Settings before the rebuild, which reads the
        // mode from agent.Settings.
        settings[AgentRuntimeModes.SettingKey] = mode.ToLowerInvariant();
        agent.Settings = settings;
        return await StoreDdoAsync(agent, cancellationToken);
    }

    public async Task PublishDdoAsync(string did, CancellationToken cancellationToken = default)
    {
        var agent = await _agents.GetByDidAsync(did, cancellationToken);
        if (agent is null) return;

        var ddo = await StoreDdoAsync(agent, cancellationToken);
        // Autonomous agents stop after the store; RegisterAsync returning false gives a warning,
        // not an exception.
        if (ddo.Mode == AgentRuntimeModes.Integrated
            && !await _hubClient.RegisterAsync(agent.Did, agent.AgentUrl, agent.Name, agent.PublicKey, ddo, cancellationToken))
            _logger.LogWarning("DDO of {Did} stored locally but not republished on the hub", did);
    }

    private async Task<DdoModel> StoreDdoAsync(Agent agent, CancellationToken ct)
    {
        var mode = AgentRuntimeModes.FromSettings(agent.Settings);
        var hub = _hubClient.HubBaseUrl;
        // An integrated agent with no hub base URL falls back to its own AgentUrl, just like an
        // autonomous one.
        var primary = mode == AgentRuntimeModes.Integrated && !string.IsNullOrWhiteSpace(hub)
            ? HubUrls.BuildInvokeUrl(hub, agent.Did)
            : agent.AgentUrl;

        var ddo = new DdoModel
        {
            Id = agent.Did,
            PublicKey = agent.PublicKey,
            Mode = mode,
            Updated = DateTime.UtcNow,
            Endpoints = { new DdoEndpoint { Type = "a2a", Url = primary, Primary = true } }
        };
        agent.Ddo = ddo;
        agent.UpdatedAt = DateTime.UtcNow;
        // Saved before any hub call, so the local DDO is updated even when publishing fails.
        await _agents.UpdateAsync(agent, ct);
        _logger.LogInformation("DDO of {Did} rebuilt ({Mode}, primary {Url})", agent.Did, mode, primary);
        return ddo;
    }
}
