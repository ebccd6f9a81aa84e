using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelmeTro.Communication.Models;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Models;
using PelmeTro.Domain.Services;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Handles the A2A requests addressed to one local agent: routes each type URI to the handshake
/// engine, the mailbox or the rooms, with the payload read as <see cref="ContractJson.Options"/>.
/// </summary>
public sealed class AgentInvokeDispatcher : IRequestHandler
{
    private const string A2A = "https://pelmetro.org/a2a/";

    private readonly string _did;
    private readonly string _name;
    private readonly HandshakeEngine _handshake;
    private readonly ICommunicator _communicator;
    private readonly ILogger<AgentInvokeDispatcher> _logger;
    private readonly IRoomService _rooms;
    private readonly IHandshakeResponseSender _responseSender;
    private readonly Dictionary<string, Func<string, CancellationToken, Task<AgentRequestResult>>> _routes;

    /// <param name="notifications">Not used: the handshake engine pushes through the registered port.</param>
    public AgentInvokeDispatcher(string did, string name, HandshakeEngine handshake, ICommunicator communicator, ILogger<AgentInvokeDispatcher> logger, IRoomService rooms, INotificationPort? notifications, IHandshakeResponseSender responseSender)
    {
        _did = did;
        _name = name;
        _handshake = handshake;
        _communicator = communicator;
        _logger = logger;
        _rooms = rooms;
        _responseSender = responseSender;
        _routes = new(StringComparer.OrdinalIgnoreCase)
        {
            [A2A + "handshake/1.0/invite"] = Route<AgentInviteCallbackDto>(ReceiveInviteAsync),
            [A2A + "handshake/1.0/response"] = Route<AgentResponseCallbackDto>((d, ct) => _handshake.ApplyResponseCallbackAsync(_did, d, ct)),
            [A2A + "relations/1.0/request"] = Route<RelationRequestCallbackDto>((d, ct) => _handshake.ReceiveRelationRequestAsync(_did, d, ct)),
            [A2A + "relations/1.0/response"] = Route<RelationResponseCallbackDto>((d, ct) => _handshake.ReceiveRelationResponseAsync(_did, d, ct)),
            [A2A + "identity/1.0/uri-changed"] = Route<AgentUriChangeDto>((d, ct) => _handshake.ApplyUriChangeAsync(_did, d, ct)),
            [A2A + "messaging/1.0/relay"] = Route<AgentMessageDto>((d, ct) => _communicator.ReceiveAsync(_did, d, ct)),
            [A2A + "messaging/1.0/read-receipt"] = Route<ReadReceiptDto>((d, ct) => _communicator.ApplyReadReceiptAsync(_did, d, ct)),
            [A2A + "rooms/1.0/invite"] = Room<RoomInviteA2ADto>(_rooms.ReceiveInviteAsync),
            [A2A + "rooms/1.0/invite-response"] = Room<RoomInviteResponseA2ADto>(_rooms.ReceiveInviteResponseAsync),
            [A2A + "rooms/1.0/member-added"] = Room<RoomMemberAddedA2ADto>(_rooms.ReceiveMemberAddedAsync),
            [A2A + "rooms/1.0/message"] = Room<RoomMessageA2ADto>(_rooms.ReceiveMessageAsync),
            [A2A + "rooms/1.0/remove"] = Room<RoomRemoveA2ADto>(_rooms.ReceiveRemoveAsync),
            [A2A + "rooms/1.0/delete"] = Room<RoomDeleteA2ADto>(_rooms.ReceiveDeleteAsync),
            [A2A + "rooms/1.0/leave"] = Room<RoomLeaveA2ADto>(_rooms.ReceiveLeaveAsync),
            [A2A + "rooms/1.0/history-request"] = Room<RoomHistoryRequestA2ADto>(_rooms.ReceiveHistoryRequestAsync),
            [A2A + "rooms/1.0/history-response"] = Room<RoomHistoryResponseA2ADto>(_rooms.ReceiveHistoryResponseAsync),
            [A2A + "rooms/1.0/presence-request"] = Room<RoomPresenceRequestA2ADto>(_rooms.ReceivePresenceRequestAsync),
            [A2A + "rooms/1.0/presence-response"] = Room<RoomPresenceResponseA2ADto>(_rooms.ReceivePresenceResponseAsync),
        };
    }

    public Task<AgentRequestResult> HandleRequestAsync(IncomingRequest request, CancellationToken cancellationToken = default)
    {
        if (!_routes.TryGetValue(request.Type?.Trim() ?? string.Empty, out var route))
        {
            _logger.LogWarning("Agent {Name}: unknown request type {Type}", _name, request.Type);
            return Task.FromResult(AgentRequestResult.Invalid($"Unknown request type '{request.Type}'"));
        }
        return route(request.PayloadRaw, cancellationToken);
    }

    /// <summary>Stores the invite; an invite from an already confirmed counterparty is answered "accept" at once.</summary>
    private async Task<AgentRequestResult> ReceiveInviteAsync(AgentInviteCallbackDto dto, CancellationToken ct)
    {
        var (result, accept) = await _handshake.ReceiveInviteAsync(_did, dto, ct);
        if (accept != null)
        {
            _logger.LogInformation("Agent {Name}: invite from confirmed {Url}, answering accept", _name, dto.FromAgentUrl);
            await _responseSender.SendResponseAsync(dto.FromAgentUrl, accept, ct);
        }
        return result;
    }

    private Func<string, CancellationToken, Task<AgentRequestResult>> Room<T>(Func<string, T, CancellationToken, Task<bool>> receive) where T : class =>
        Route<T>(async (dto, ct) => await receive(_did, dto, ct)
            ? AgentRequestResult.Ok("{\"status\":\"ok\"}")
            : AgentRequestResult.Invalid($"Room event {typeof(T).Name} does not apply to agent {_name}"));

    private static Func<string, CancellationToken, Task<AgentRequestResult>> Route<T>(Func<T, CancellationToken, Task<AgentRequestResult>> handle) where T : class =>
        (payload, ct) =>
        {
            T? dto;
            try { dto = JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(payload) ? "{}" : payload, ContractJson.Options); }
            catch (JsonException ex) { return Task.FromResult(AgentRequestResult.Invalid($"Invalid {typeof(T).Name}: {ex.Message}")); }
            return dto == null ? Task.FromResult(AgentRequestResult.Invalid($"Empty {typeof(T).Name}")) : handle(dto, ct);
        };
}
