using System.Net.Http.Json;
using System.Text.Json;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.API.Services;

/// <summary>Tells every counterparty of an agent (its proxies) that the agent's URL changed. Best effort.</summary>
public sealed class CounterpartyNotifier
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly IProxyRepository _proxies;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CounterpartyNotifier> _logger;

    public CounterpartyNotifier(IProxyRepository proxies, IHttpClientFactory httpClientFactory, ILogger<CounterpartyNotifier> logger)
    {
        _proxies = proxies;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task NotifyAddressChangedAsync(Guid agentId, string oldUrl, string newUrl, CancellationToken ct = default)
    {
        var targets = (await _proxies.GetByAgentIdAsync(agentId, 0, 1000, ct))
            .Select(p => p.AgentUrl)
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var dto = new AgentUriChangeDto { OldAgentUrl = oldUrl, NewAgentUrl = newUrl };
        await Task.WhenAll(targets.Select(url => NotifyAsync(url, dto, ct)));
    }

    private async Task NotifyAsync(string targetUrl, AgentUriChangeDto dto, CancellationToken ct)
    {
        try
        {
            using var http = _httpClientFactory.CreateClient();
            http.Timeout = Timeout;
            var response = A2AAddressing.IsInvokeUrl(targetUrl)
                ? await http.PostAsJsonAsync(targetUrl, InvokeRequest.Create(
                    "https://pelmetro.org/a2a/identity/1.0/uri-changed", dto.NewAgentUrl, JsonSerializer.Serialize(dto)), ct)
                : await http.PostAsJsonAsync(targetUrl.TrimEnd('/') + "/api/agent/handshake/uri-changed", dto, ct);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("URI change notice to {Url} answered {Status}", targetUrl, response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("URI change notice to {Url} failed: {Error}", targetUrl, ex.Message);
        }
    }
}
