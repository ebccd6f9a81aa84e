using System.Net.Http.Json;
using PelmeTro.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PelmeTro.API.Services;

/// <summary>
/// Реализация <see cref="IHubClient"/> поверх HTTP. Управляет размещением агента
/// в хабе, если <c>HUB_BASE_URL</c> задан.
/// </summary>
public sealed class HttpHubClient : IHubClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<HttpHubClient> _logger;

    public HttpHubClient(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<HttpHubClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>Базовый URL хаба, либо null если агент работает вне хаба.</summary>
    public string? HubBaseUrl => _configuration["HUB_BASE_URL"];

    /// <summary>
    /// Returns false both when no hub is configured and when the call fails, so callers cannot tell
    /// the two cases apart.
    /// </summary>
    public async Task<bool> RegisterAsync(string did, string externalUrl, string name,
        string publicKey, DdoModel? ddo = null, CancellationToken cancellationToken = default)
    {
        var baseUrl = HubBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            _logger.LogWarning("Hub register пропущен: HUB_BASE_URL не задан");
            return false;
        }
        try
        {
            // Registration always requests hub placement mode, whatever the agent's current mode.
            var request = new HubRegistrationRequest(did, externalUrl, name, publicKey,
                AgentMode.HubPlacement, ddo);
            var response = await _httpClientFactory.CreateClient()
                .PostAsJsonAsync($"{baseUrl.TrimEnd('/')}/api/hub/register", request, cancellationToken);
            if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                _logger.LogInformation("Агент {Did} размещён в хабе {Hub}", did, baseUrl);
                return true;
            }
            _logger.LogWarning("Hub register для {Did} вернул {Status}", did, response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hub register для {Did} не удался", did);
            return false;
        }
    }

    public async Task<bool> UnregisterAsync(string did, CancellationToken cancellationToken = default)
    {
        var baseUrl = HubBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            _logger.LogWarning("Hub unregister пропущен: HUB_BASE_URL не задан");
            return false;
        }
        try
        {
            var response = await _httpClientFactory.CreateClient()
                .DeleteAsync($"{baseUrl.TrimEnd('/')}/api/hub/agent/{Uri.EscapeDataString(did)}",
                    cancellationToken);
            if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogInformation("Агент {Did} снят с размещения в хабе", did);
                return true;
            }
            _logger.LogWarning("Hub unregister для {Did} вернул {Status}", did, response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hub unregister для {Did} не удался", did);
            return false;
        }
    }

    /// <summary>
    /// Returns null when there is no hub, on a non-success status, or on an exception; cancellation
    /// is also caught here and reported as null.
    /// </summary>
    public async Task<DdoModel?> GetDdoAsync(string did, CancellationToken cancellationToken = default)
    {
        var baseUrl = HubBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        try
        {
            var response = await _httpClientFactory.CreateClient()
                .GetAsync($"{baseUrl.TrimEnd('/')}/api/hub/ddo/{Uri.EscapeDataString(did)}",
                    cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<DdoModel>(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hub GetDdo для {Did} не удался", did);
            return null;
        }
    }
}
