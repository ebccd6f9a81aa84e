using System.Net.Http.Json;
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Models;
using Microsoft.Extensions.Logging;

namespace PelmeTro.API.Services;

/// <summary>
/// Отправка комнатных A2A-событий напрямую на URL агента.
/// </summary>
public class HttpRoomA2ASender : IRoomA2ASender
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<HttpRoomA2ASender> _logger;

    public HttpRoomA2ASender(IHttpClientFactory httpClientFactory, ILogger<HttpRoomA2ASender> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Only invites report success, because the invite walker needs the result to schedule retries;
    /// every other room event is sent once and not retried.
    /// </summary>
    public async Task<bool> SendInviteAsync(string targetUrl, RoomInviteA2ADto dto, CancellationToken ct = default)
        => await PostAsyncResult($"{targetUrl}/api/agent/rooms/invite", dto, ct);

    public Task SendInviteResponseAsync(string targetUrl, RoomInviteResponseA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/invite-response", dto, ct);

    public Task SendMemberAddedAsync(string targetUrl, RoomMemberAddedA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/member-added", dto, ct);

    public Task SendMessageAsync(string targetUrl, RoomMessageA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/message", dto, ct);

    public Task SendRemoveAsync(string targetUrl, RoomRemoveA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/remove", dto, ct);

    public Task SendDeleteAsync(string targetUrl, RoomDeleteA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/delete", dto, ct);

    public Task SendLeaveAsync(string targetUrl, RoomLeaveA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/leave", dto, ct);

    public Task SendHistoryRequestAsync(string targetUrl, RoomHistoryRequestA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/history-request", dto, ct);

    public Task SendHistoryResponseAsync(string targetUrl, RoomHistoryResponseA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/history-response", dto, ct);

    public Task SendPresenceRequestAsync(string targetUrl, RoomPresenceRequestA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/presence-request", dto, ct);

    public Task SendPresenceResponseAsync(string targetUrl, RoomPresenceResponseA2ADto dto, CancellationToken ct = default)
        => PostAsync($"{targetUrl}/api/agent/rooms/presence-response", dto, ct);

    /// <summary>
    /// Logs failures and swallows them so a room event to one unreachable member does not abort the
    /// caller; the caller's cancellation still propagates through the exception filter, a timeout does not.
    /// </summary>
    private async Task PostAsync(string url, object dto, CancellationToken ct)
    {
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.PostAsJsonAsync(url, dto, ct);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("Room A2A call failed: {StatusCode} for {Url}", response.StatusCode, url);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Room A2A call error for {Url}", url);
        }
    }

    /// <summary>
    /// Same error handling as PostAsync, but a non-success status is returned as false rather than
    /// logged.
    /// </summary>
    private async Task<bool> PostAsyncResult(string url, object dto, CancellationToken ct)
    {
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.PostAsJsonAsync(url, dto, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Room A2A call error for {Url}", url);
            return false;
        }
    }
}
