/*
 * Exposes room operations to a client that presents a bearer JWT in the Authorization header. Each
 * action first resolves the calling agent through GetAuthenticatedAgentAsync and returns 401 when
 * that yields null. It then delegates to IRoomService with the agent's id. Where a route carries a
 * room id, it is written into the request DTO's RoomId before the service call, so any RoomId sent
 * in the body is overwritten. Participant listing overlays live presence from
 * IPeerPresenceProvider, while accepting an invite and refreshing presence publish hub
 * notifications.
 */
using PelmeTro.API.Abstractions;
using PelmeTro.API.Hubs;
using PelmeTro.API.Middleware;
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Entities;
using Microsoft.AspNetCore.Mvc;

namespace PelmeTro.API.Controllers;

[ApiController]
[Route("api/rooms")]
[Tags("Rooms")]
public class RoomsController : ControllerBase
{
    private readonly IRoomService _roomService;
    private readonly INotificationHubPublisher _publisher;
    /// <summary>
    /// Presence source used both to overlay participant status and to refresh the caller's own
    /// presence.
    /// </summary>
    private readonly IPeerPresenceProvider _peerPresence;

    public RoomsController(IRoomService roomService, INotificationHubPublisher publisher, IPeerPresenceProvider peerPresence)
    {
        _roomService = roomService;
        _publisher = publisher;
        _peerPresence = peerPresence;
    }

    [HttpPost("create")]
    [ProducesResponseType(typeof(RoomDto), 200)]
    public async Task<ActionResult<RoomDto>> Create([FromBody] CreateRoomRequestDto request, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        var room = await _roomService.CreateRoomAsync(agent.Id, request, ct);
        // A null room from the service is reported as 404 rather than as an error.
        return room == null ? NotFound() : Ok(room);
    }

    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<RoomDto>), 200)]
    public async Task<ActionResult<IEnumerable<RoomDto>>> GetRooms(CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        var rooms = await _roomService.GetRoomsAsync(agent.Id, ct);
        return Ok(rooms);
    }

    [HttpGet("unified")]
    [ProducesResponseType(typeof(IEnumerable<UnifiedMessageDto>), 200)]
    public async Task<ActionResult<IEnumerable<UnifiedMessageDto>>> GetUnifiedFeed(CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        var feed = await _roomService.GetUnifiedFeedAsync(agent.Id, ct);
        return Ok(feed);
    }

    [HttpGet("{id:guid}/messages")]
    [ProducesResponseType(typeof(IEnumerable<RoomMessageDto>), 200)]
    public async Task<ActionResult<IEnumerable<RoomMessageDto>>> GetMessages(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        var messages = await _roomService.GetMessagesAsync(agent.Id, id, ct);
        return Ok(messages);
    }

    [HttpGet("{id:guid}/participants")]
    [ProducesResponseType(typeof(IEnumerable<RoomParticipantDto>), 200)]
    public async Task<ActionResult<IEnumerable<RoomParticipantDto>>> GetParticipants(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        var participants = await _roomService.GetParticipantsAsync(agent.Id, id, ct);
        // Presence is fetched one participant at a time, so a room with N participants costs N
        // sequential awaited lookups. The returned DTOs are changed in place. A participant with
        // no presence record keeps whatever values the service supplied.
        foreach (var p in participants)
        {
            // Presence is looked up by the participant's agent URL, not by its id.
            var pres = await _peerPresence.GetAsync(p.AgentUrl, ct);
            if (pres != null)
            {
                p.IsOnline = pres.IsOnline;
                p.LastSeen = pres.LastSeen;
                p.IsPrincipalOnline = pres.IsPrincipalOnline;
                p.PrincipalLastSeen = pres.PrincipalLastSeen;
            }
        }
        return Ok(participants);
    }

    [HttpPost("{id:guid}/presence/refresh")]
    [ProducesResponseType(200)]
    public async Task<IActionResult> RefreshPresence(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        // The steps run in order: the room's presence is refreshed first, then the caller agent's
        // peer presence. Only then is a status change published for the caller's URL, so listeners
        // are notified after both refreshes have finished.
        await _roomService.RefreshPresenceAsync(agent.Id, id, ct);
        await _peerPresence.RefreshAsync(agent.Id, ct);
        _publisher.PeerStatusChanged(agent.AgentUrl);
        return Ok();
    }

    [HttpPost("{id:guid}/invite")]
    [ProducesResponseType(typeof(RoomDto), 200)]
    public async Task<ActionResult<RoomDto>> Invite(Guid id, [FromBody] InviteRoomRequestDto request, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        // The route id replaces any RoomId in the body.
        request.RoomId = id;
        var room = await _roomService.InviteAsync(agent.Id, request, ct);
        return room == null ? NotFound() : Ok(room);
    }

    [HttpPost("{id:guid}/accept")]
    [ProducesResponseType(typeof(RoomDto), 200)]
    public async Task<ActionResult<RoomDto>> Accept(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        var room = await _roomService.AcceptInviteAsync(agent.Id, id, ct);
        // A joined notification is published only when the service returns a room; a null result
        // gets a 404 with no notification.
        if (room != null)
            _publisher.RoomJoined(room.Id, room.Name);
        return room == null ? NotFound() : Ok(room);
    }

    [HttpPost("{id:guid}/remove")]
    [ProducesResponseType(typeof(RoomDto), 200)]
    public async Task<ActionResult<RoomDto>> Remove(Guid id, [FromBody] RemoveParticipantRequestDto request, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        request.RoomId = id;
        var room = await _roomService.RemoveParticipantAsync(agent.Id, request, ct);
        return room == null ? NotFound() : Ok(room);
    }

    [HttpPost("{id:guid}/leave")]
    public async Task<IActionResult> Leave(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        // A false result from LeaveAsync maps to 400, whereas Delete maps false to 404.
        return await _roomService.LeaveAsync(agent.Id, id, ct) ? Ok() : BadRequest();
    }

    [HttpPost("{id:guid}/delete")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        return await _roomService.DeleteRoomAsync(agent.Id, id, ct) ? Ok() : NotFound();
    }

    [HttpPost("{id:guid}/message")]
    [ProducesResponseType(typeof(RoomMessageDto), 200)]
    public async Task<ActionResult<RoomMessageDto>> SendMessage(Guid id, [FromBody] SendRoomMessageRequestDto request, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        request.RoomId = id;
        var message = await _roomService.SendMessageAsync(agent.Id, request, ct);
        return message == null ? NotFound() : Ok(message);
    }

    /// <summary>
    /// Reads the first Authorization header value, which must start with "Bearer " in any letter
    /// case, space included. For example "bearer abc " yields the token "abc" after slicing and
    /// trimming. A missing, blank or non-bearer header returns null, which callers turn into 401.
    /// Token validation and the agent lookup are delegated to AuthMiddleware using the request's
    /// service provider.
    /// </summary>
    private async Task<Agent?> GetAuthenticatedAgentAsync()
    {
        var auth = Request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(auth) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        var token = auth["Bearer ".Length..].Trim();
        return await AuthMiddleware.ValidateJwtAndGetAgent(token, HttpContext.RequestServices);
    }
}
