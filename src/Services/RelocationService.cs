using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Hosting.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PelmeTro.API.Services;

/// <summary>
/// Переезд агента в хаб (интегрированный), обратно с хаба (автономный) и приём на новом носителе —
/// на архиве из <see cref="IExportService"/>/<see cref="IImportService"/>. Сообщает контрагентам
/// через <see cref="CounterpartyNotifier"/>. POST: import-relocated.
/// </summary>
public sealed class RelocationService
{
    private readonly IAgentRepository _agents;
    private readonly IExportService _export;
    private readonly IImportService _import;
    private readonly IAgentModeProvider _mode;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IAgentOrchestrator _orchestrator;
    private readonly CounterpartyNotifier _notifier;
    private readonly string? _hubBaseUrl;
    private readonly string? _localBaseUrl;
    private readonly ILogger<RelocationService> _logger;

    public RelocationService(
        IAgentRepository agents,
        IExportService export,
        IImportService import,
        IAgentModeProvider mode,
        IHttpClientFactory httpFactory,
        IAgentOrchestrator orchestrator,
        CounterpartyNotifier notifier,
        IConfiguration configuration,
        ILogger<RelocationService> logger)
    {
        _agents = agents;
        _export = export;
        _import = import;
        _mode = mode;
        _httpFactory = httpFactory;
        _orchestrator = orchestrator;
        _notifier = notifier;
        _hubBaseUrl = configuration["HUB_BASE_URL"];
        _localBaseUrl = configuration["BaseUrl"];
        _logger = logger;
    }

    /// <summary>Этот агент переезжает В хаб: его архив уходит на хаб, на носителе его больше нет.</summary>
    public async Task<bool> RelocateToHubAsync(Guid agentId, string? hubUrl = null, CancellationToken ct = default)
    {
        // An explicit hubUrl loses trailing slashes before paths are appended. HUB_BASE_URL is
        // used exactly as configured.
        string? hub = string.IsNullOrWhiteSpace(hubUrl) ? _hubBaseUrl : hubUrl.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(hub))
        {
            _logger.LogWarning("Relocate to hub: не задан адрес хаба (HUB_BASE_URL или целевой)");
            return false;
        }

        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent is null) return false;

        var archive = await _export.ExportAgentAsync(agentId, ct);
        var http = _httpFactory.CreateClient();
        using var content = new ByteArrayContent(archive);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        try
        {
            var response = await http.PostAsync(hub + "/api/hub/import-relocated", content, ct);
            // On a non-success status nothing local has changed yet, so the agent stays on this
            // host.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Relocate to hub: import вернул {Status}", response.StatusCode);
                return false;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Relocate to hub: хаб недоступен для import");
            return false;
        }

        // Runs only after the hub accepted the archive. The notification goes out while the local
        // record still exists, and deletion and the mode switch come after it.
        var newUrl = HubUrls.BuildInvokeUrl(hub, agent.Did);
        await _notifier.NotifyAddressChangedAsync(agent.Id, agent.AgentUrl, newUrl, ct);
        await _agents.DeleteAsync(agent, ct);
        _mode.Set("integrated");
        _logger.LogInformation("Агент {Did} переехал на хаб", agent.Did);
        return true;
    }

    /// <summary>
    /// Этот агент переезжает С хаба: носитель восстанавливает архив в своей БД, синхронизирует JWT-адрес
    /// агента (<c>AgentUrl</c> + cybercard) со своим BaseUrl, переводит оркестратор на него в автономный и
    /// сообщает контрагентам новый адрес push'ем (с хаба переезжает именно хаб, и его оповещение до переезда
    /// уже не дойдёт). Снятие с хаба — best-effort (REST, до смены режима).
    /// </summary>
    public async Task<bool> RelocateFromHubAsync(string did, string? hubUrl = null, CancellationToken ct = default)
    {
        string? hub = string.IsNullOrWhiteSpace(hubUrl) ? _hubBaseUrl : hubUrl.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(hub))
        {
            _logger.LogWarning("Relocate from hub: не задан адрес хаба (HUB_BASE_URL или целевой)");
            return false;
        }
        // Checked before anything is fetched, so a host without BaseUrl never downloads or
        // deletes.
        if (string.IsNullOrWhiteSpace(_localBaseUrl))
        {
            _logger.LogWarning("Relocate from hub: не задан BaseUrl этого носителя");
            return false;
        }

        var http = _httpFactory.CreateClient();
        byte[] archive;
        try
        {
            archive = await http.GetByteArrayAsync(
                hub + "/api/hub/agent/" + Uri.EscapeDataString(did) + "/export", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Relocate from hub: хаб недоступен для export");
            return false;
        }

        // An empty download returns false before any local record is touched.
        if (archive.Length == 0) return false;

        // The hub's archive is the agent's current state: a stale local copy gives way to it.
        var stale = await _agents.GetByDidAsync(did, ct);
        if (stale is not null) await _agents.DeleteAsync(stale, ct);

        var result = await _import.ImportAgentAsync(archive, ct);
        if (!result.Success)
        {
            _logger.LogWarning("Relocate from hub: import {Err}", result.Error);
            return false;
        }

        // Адрес агента с хаба (…/api/agents/{did}/invoke) — недостижим здесь; агент снова автономный и
        // обязан быть достижим по своему БАЗОВОМУ адресу. Переписываем JWT-адрес (AgentUrl + cybercard),
        // как и при приёме у другого носителя, и переводим оркестратор на него в автономный режим.
        var relocatedAgent = await _agents.GetByDidAsync(did, ct);
        if (relocatedAgent is not null && !string.IsNullOrWhiteSpace(_localBaseUrl))
        {
            relocatedAgent.AgentUrl = _localBaseUrl;
            var card = relocatedAgent.Cybercard;
            // The same base address goes into both AgentUrl and the cybercard, and the card is
            // assigned back to the entity before saving.
            card.AgentUrl = _localBaseUrl;
            relocatedAgent.Cybercard = card;
            await _agents.UpdateAsync(relocatedAgent, ct);
        }

        // Runs even when the imported agent could not be re-read.
        await _orchestrator.SwitchModeAsync(did, "autonomous", ct);

        // Сообщить контрагентам новый адрес явно (с хаба переезжает хаб, и его оповещение до переезда уже не дойдёт).
        if (relocatedAgent is not null && !string.IsNullOrWhiteSpace(_localBaseUrl))
        {
            // The old address is rebuilt from the hub and the DID, because the local record's URL
            // was already overwritten above.
            var oldUrl = HubUrls.BuildInvokeUrl(hub, did);
            await _notifier.NotifyAddressChangedAsync(relocatedAgent.Id, oldUrl, _localBaseUrl, ct);
        }

        // Only exceptions are caught. An HTTP error status from the hub is neither checked nor
        // logged.
        try { await http.DeleteAsync(hub + "/api/hub/agent/" + Uri.EscapeDataString(did), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Relocate from hub: снятие с хаба не удалось (продолжаем)");
        }

        // The mode changes last, after the hub removal attempt.
        _mode.Set("autonomous");
        _logger.LogInformation("Агент {Did} переехал с хаба (автономный, адрес {Url})", did, _localBaseUrl);
        return true;
    }

    /// <summary>Приём на этом носителе переезжающего агента: архив уже получен извне, мы его только проводим (хостинг/хаб).</summary>
    public async Task<Agent?> AdoptRelocatedAsync(byte[] archive, CancellationToken ct = default)
    {
        // Checked before import, so no agent is imported without an address to rewrite.
        if (string.IsNullOrWhiteSpace(_localBaseUrl))
        {
            _logger.LogWarning("Adopt relocated: не задан BaseUrl этого носителя");
            return null;
        }

        var result = await _import.ImportAgentAsync(archive, ct);
        // Success without an AgentId is treated as failure.
        if (!result.Success || result.AgentId is null)
        {
            _logger.LogWarning("Adopt relocated: import не удался ({Err})", result.Error);
            return null;
        }

        var agent = await _agents.GetByIdAsync(result.AgentId.Value, ct);
        if (agent is null) return null;

        // Адрес в JWT — адрес прежнего носителя: переписываем на свой.
        agent.AgentUrl = _localBaseUrl;
        var card = agent.Cybercard;
        card.AgentUrl = _localBaseUrl;
        agent.Cybercard = card;
        await _agents.UpdateAsync(agent, ct);

        await _orchestrator.SwitchModeAsync(agent.Did, "autonomous", ct);
        _mode.Set("autonomous");
        _logger.LogInformation("Агент {Did} принят переездом (автономный, адрес {Url})", agent.Did, _localBaseUrl);
        return agent;
    }
}
