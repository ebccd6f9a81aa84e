using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.API.Services;

/// <summary>
/// Онлайн-статус Principal'а по времени его последней зафиксированной активности.
/// </summary>
public class PrincipalStatusService
{
    /// <summary>
    /// An owner counts as online for 10 minutes after the last recorded activity.
    /// </summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// At most one write per minute: an owner active at 12:00:00 is not written again before
    /// 12:01:00. Because this is shorter than OnlineWindow, throttling never makes an active owner
    /// appear offline.
    /// </summary>
    public static readonly TimeSpan WriteThrottle = TimeSpan.FromMinutes(1);

    private readonly IAgentRepository _agentRepository;

    public PrincipalStatusService(IAgentRepository agentRepository)
    {
        _agentRepository = agentRepository;
    }

    /// <summary>Фиксирует активность Principal'а. Дросселируется, чтобы не долбить БД при батчах.</summary>
    public async Task RecordActivityAsync(Agent agent, CancellationToken ct = default)
    {
        // An update exactly one minute after the last write is still skipped, because the check
        // uses <=.
        if (agent.PrincipalLastSeen.HasValue && DateTime.UtcNow - agent.PrincipalLastSeen.Value <= WriteThrottle)
            return;

        agent.PrincipalLastSeen = DateTime.UtcNow;
        await _agentRepository.UpdateAsync(agent, ct);
    }

    /// <summary>Сбрасывает активность Principal'а, делая его явно оффлайн до следующей активности.</summary>
    public async Task MarkOfflineAsync(Agent agent, CancellationToken ct = default)
    {
        agent.PrincipalLastSeen = null;
        await _agentRepository.UpdateAsync(agent, ct);
    }

    public bool IsPrincipalOnline(Agent agent)
        => agent.PrincipalLastSeen.HasValue && DateTime.UtcNow - agent.PrincipalLastSeen.Value < OnlineWindow;
}
