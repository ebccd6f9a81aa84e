using System.Net.Http.Json;
using System.Text.Json;
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.API.Services;

public partial class HandshakeService
{
    /// <summary>
    /// Posts the invite of <paramref name="proxy"/> to the target (its invoke URL, or its handshake
    /// endpoint). An undelivered invite marks the proxy delayed and due for <see cref="InviteDeliveryService"/>.
    /// </summary>
    private async Task<bool> SendA2AInviteAsync(ProxyAgent proxy, InviteRequestDto request, CancellationToken ct)
    {
        var dto = new AgentInviteCallbackDto
        {
            FromAgentUrl = request.FromAgentUrl,
            ToAgentUrl = request.ToAgentUrl,
            ProxyId = proxy.Id,
            FromCybercard = request.FromCybercard,
            RequestedRelation = request.RequestedRelation
        };

        var target = string.IsNullOrWhiteSpace(proxy.AgentUrl) ? request.ToAgentUrl : proxy.AgentUrl;
        var relay = A2AAddressing.IsInvokeUrl(target);
        var url = relay ? target : MapDockerUrl(target).TrimEnd('/') + "/api/agent/handshake/invite";

        using var httpClient = _httpClientFactory.CreateClient();
        var delivered = await SendA2AWithRetryAsync(c =>
            relay
                ? httpClient.PostAsJsonAsync(url, InvokeRequest.Create(
                    "https://pelmetro.org/a2a/handshake/1.0/invite", request.FromAgentUrl, JsonSerializer.Serialize(dto)), c)
                : httpClient.PostAsJsonAsync(url, dto, c),
            target, ct);

        if (delivered)
        {
            if (proxy.NextRetryAt == null) return true;
            proxy.NextRetryAt = null;
        }
        else
        {
            proxy.WasDelayed = true;
            proxy.NextRetryAt ??= DateTime.UtcNow;
        }
        await _proxyRepository.UpdateAsync(proxy, ct);
        return delivered;
    }
}
