using PelmeTro.Communication.Models;

namespace PelmeTro.Communication.Core;

/// <summary>Sends room events to a participant's instance.</summary>
public interface IRoomA2ASender
{
    Task<bool> SendInviteAsync(string targetUrl, RoomInviteA2ADto dto, CancellationToken ct = default);
    Task SendInviteResponseAsync(string targetUrl, RoomInviteResponseA2ADto dto, CancellationToken ct = default);
    Task SendMemberAddedAsync(string targetUrl, RoomMemberAddedA2ADto dto, CancellationToken ct = default);
    Task SendMessageAsync(string targetUrl, RoomMessageA2ADto dto, CancellationToken ct = default);
    Task SendRemoveAsync(string targetUrl, RoomRemoveA2ADto dto, CancellationToken ct = default);
    Task SendDeleteAsync(string targetUrl, RoomDeleteA2ADto dto, CancellationToken ct = default);
    Task SendLeaveAsync(string targetUrl, RoomLeaveA2ADto dto, CancellationToken ct = default);
    Task SendHistoryRequestAsync(string targetUrl, RoomHistoryRequestA2ADto dto, CancellationToken ct = default);
    Task SendHistoryResponseAsync(string targetUrl, RoomHistoryResponseA2ADto dto, CancellationToken ct = default);
    Task SendPresenceRequestAsync(string targetUrl, RoomPresenceRequestA2ADto dto, CancellationToken ct = default);
    Task SendPresenceResponseAsync(string targetUrl, RoomPresenceResponseA2ADto dto, CancellationToken ct = default);
}
