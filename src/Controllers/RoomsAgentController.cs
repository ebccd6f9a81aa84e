/*
 * Receives room-protocol messages from other agents over HTTP and passes each one to the local
 * agent's request dispatcher. Every action sends its DTO through DispatchAsync with a fixed
 * protocol type URI. DispatchAsync serializes the DTO, wraps it in an IncomingRequest and awaits
 * the dispatcher's verdict. Only the invite and message actions push a hub notification, and only
 * after the dispatcher reports the request handled.
 */
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Models;
using PelmeTro.API.Filters;
using PelmeTro.API.Hubs;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace PelmeTro.API.Controllers;

[ApiController]
[Route("api/agent/rooms")]
[Tags("RoomsAgent")]
[A2AAuthenticate]
public class RoomsAgentController : ControllerBase
{
    /// <summary>
    /// The contract-wide serializer options, shared by every dispatched payload so all DTOs are
    /// written in one JSON format.
    /// </summary>
    private static readonly JsonSerializerOptions Json = ContractJson.Options;

    private readonly IRequestDispatcherFactory _dispatchers;
    private readonly INotificationHubPublisher _publisher;

    public RoomsAgentController(IRequestDispatcherFactory dispatchers, INotificationHubPublisher publisher)
    {
        _dispatchers = dispatchers;
        _publisher = publisher;
    }

    /// <summary>
    /// The callback sends a room-invite notification with the DTO's room id and name. DispatchAsync
    /// invokes it only after confirming the request was handled, so the inner Handled check repeats
    /// a condition that already holds.
    /// </summary>
    [HttpPost("invite")]
    public Task<IActionResult> Invite([FromBody] RoomInviteA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/invite", dto, ct,
            onHandled: result => { if (result.Handled) _publisher.RoomInvite(dto.RoomId, dto.RoomName); });

    [HttpPost("invite-response")]
    public Task<IActionResult> InviteResponse([FromBody] RoomInviteResponseA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/invite-response", dto, ct);

    [HttpPost("member-added")]
    public Task<IActionResult> MemberAdded([FromBody] RoomMemberAddedA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/member-added", dto, ct);

    /// <summary>
    /// Same pattern as Invite: the room-message notification carries only the room id and fires
    /// only on a handled request.
    /// </summary>
    [HttpPost("message")]
    public Task<IActionResult> Message([FromBody] RoomMessageA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/message", dto, ct,
            r => { if (r.Handled) _publisher.RoomMessage(dto.RoomId); });

    [HttpPost("remove")]
    public Task<IActionResult> Remove([FromBody] RoomRemoveA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/remove", dto, ct);

    [HttpPost("delete")]
    public Task<IActionResult> Delete([FromBody] RoomDeleteA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/delete", dto, ct);

    [HttpPost("leave")]
    public Task<IActionResult> Leave([FromBody] RoomLeaveA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/leave", dto, ct);

    [HttpPost("history-request")]
    public Task<IActionResult> HistoryRequest([FromBody] RoomHistoryRequestA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/history-request", dto, ct);

    [HttpPost("history-response")]
    public Task<IActionResult> HistoryResponse([FromBody] RoomHistoryResponseA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/history-response", dto, ct);

    [HttpPost("presence-request")]
    public Task<IActionResult> PresenceRequest([FromBody] RoomPresenceRequestA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/presence-request", dto, ct);

    [HttpPost("presence-response")]
    public Task<IActionResult> PresenceResponse([FromBody] RoomPresenceResponseA2ADto dto, CancellationToken ct)
        => DispatchAsync("https://pelmetro.org/a2a/rooms/1.0/presence-response", dto, ct);

    /// <summary>
    /// Two failure paths both return 400 with an error object. The first is when no local agent
    /// dispatcher can be created. The second is when the dispatcher reports the request unhandled,
    /// and it returns the dispatcher's own error text. On success the optional callback runs before
    /// an empty 200 is returned, so it never runs on a failed dispatch.
    /// </summary>
    private async Task<IActionResult> DispatchAsync(
        string type,
        object dto,
        CancellationToken ct,
        Action<AgentRequestResult>? onHandled = null)
    {
        var dispatcher = await _dispatchers.CreateForLocalAgentAsync(ct);
        if (dispatcher == null)
            return BadRequest(new { error = "Local agent not resolved" });

        var json = JsonSerializer.Serialize(dto, Json);
        // The type URI chosen by the calling action is the request's type, the second argument is
        // left empty, and the serialized DTO is the body.
        var request = new IncomingRequest(type, string.Empty, json);
        var result = await dispatcher.HandleRequestAsync(request, ct);

        if (!result.Handled)
            return BadRequest(new { error = result.Error });

        // Runs after the request is handled and before the response is built, so a callback that
        // throws turns an already handled request into an error response.
        onHandled?.Invoke(result);
        return Ok();
    }
}
