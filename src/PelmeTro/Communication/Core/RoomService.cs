using PelmeTro.Contracts;
using Microsoft.Extensions.Logging;
using PelmeTro.API.Abstractions;
using PelmeTro.API.Hubs;
using PelmeTro.API.Services;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Rooms of the local agents. Every instance keeps its own copy of a room under the owner's room id;
/// the owner's copy is authoritative and the participants' copies follow it through room A2A events.
/// </summary>
public sealed class RoomService : IRoomService
{
    private const string OwnerRole = "owner";
    private const string MemberRole = "member";
    /// <summary>Delay before the invite walker re-sends an undelivered invite.</summary>
    private static readonly TimeSpan InviteRetryDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Room events that change a copy's participants or messages are applied one at a time, each on a
    /// fresh load, so none works on a snapshot taken before another's change. Nothing is sent under it.
    /// </summary>
    private static readonly SemaphoreSlim CopyGate = new(1, 1);

    private readonly IRoomRepository _rooms;
    private readonly IAgentRepository _agents;
    private readonly IMessageRepository _messages;
    private readonly IRoomA2ASender _sender;
    private readonly INotificationHubPublisher _publisher;
    private readonly IPeerPresenceProvider _presence;
    private readonly ILogger<RoomService> _logger;

    public RoomService(IRoomRepository rooms, IAgentRepository agents, IMessageRepository messages, IRoomA2ASender sender,
        INotificationHubPublisher publisher, IPeerPresenceProvider presence, ILogger<RoomService> logger)
    {
        _rooms = rooms;
        _agents = agents;
        _messages = messages;
        _sender = sender;
        _publisher = publisher;
        _presence = presence;
        _logger = logger;
    }

    public async Task<RoomDto?> CreateRoomAsync(Guid agentId, CreateRoomRequestDto request, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null || string.IsNullOrWhiteSpace(request.Name)) return null;
        var now = DateTime.UtcNow;
        var room = new Room { Id = Guid.NewGuid(), AgentId = agent.Id, Name = request.Name.Trim(), OwnerAgentUrl = agent.AgentUrl, CreatedAt = now };
        room.Participants.Add(new RoomParticipant
        {
            Id = Guid.NewGuid(), RoomId = room.Id, AgentUrl = agent.AgentUrl, Name = agent.Name,
            Role = OwnerRole, IsConfirmed = true, JoinedAt = now
        });
        await _rooms.AddAsync(room, ct);
        return ToDto(room, agent);
    }

    public async Task<IEnumerable<RoomDto>> GetRoomsAsync(Guid agentId, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return [];
        return (await _rooms.GetByAgentAsync(agentId, ct)).Select(r => ToDto(r, agent)).ToList();
    }

    /// <summary>Room messages of the agent's rooms and its direct messages, newest first.</summary>
    public async Task<IEnumerable<UnifiedMessageDto>> GetUnifiedFeedAsync(Guid agentId, CancellationToken ct = default)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (agent == null) return [];
        var feed = new List<UnifiedMessageDto>();
        foreach (var room in await _rooms.GetByAgentAsync(agentId, ct))
            feed.AddRange((await _rooms.GetMessagesAsync(room.Id, ct)).Select(m => new UnifiedMessageDto
            {
                Kind = "room", Id = m.Id, RoomId = room.Id, RoomName = room.Name, PartnerAgentUrl = m.SenderAgentUrl,
                PartnerName = m.SenderName, IsOutgoing = A2AAddressing.SameUrl(m.SenderAgentUrl, agent.AgentUrl), Content = m.Content, SentAt = m.SentAt
            }));
        feed.AddRange((await _messages.GetByAgentIdAsync(agentId, ct)).Select(m => new UnifiedMessageDto
        {
            Kind = "direct", Id = m.Id, PartnerAgentUrl = m.PartnerAgentUrl, PartnerName = m.PartnerAgentName,
            IsOutgoing = m.Direction == MessageDirection.Outgoing, Content = m.Content, SentAt = m.SentAt
        }));
        return feed.OrderByDescending(m => m.SentAt).ToList();
    }

    public async Task<IEnumerable<RoomMessageDto>> GetMessagesAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        if (await _rooms.GetForAgentAsync(agentId, roomId, ct) == null) return [];
        return (await _rooms.GetMessagesAsync(roomId, ct)).Select(m => new RoomMessageDto
        {
            Id = m.Id, RoomId = m.RoomId, SenderAgentUrl = m.SenderAgentUrl, SenderName = m.SenderName, Content = m.Content, SentAt = m.SentAt
        }).ToList();
    }

    public async Task<IEnumerable<RoomParticipantDto>> GetParticipantsAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var room = await _rooms.GetForAgentAsync(agentId, roomId, ct);
        if (room == null) return new List<RoomParticipantDto>();
        return room.Participants.OrderBy(p => p.JoinedAt).Select(p => new RoomParticipantDto
        {
            AgentUrl = p.AgentUrl, Name = p.Name, Role = p.Role, IsConfirmed = p.IsConfirmed, IsOnline = p.IsOnline, LastSeen = p.LastSeen,
            IsPrincipalOnline = p.PrincipalLastSeen.HasValue && DateTime.UtcNow - p.PrincipalLastSeen.Value < PrincipalStatusService.OnlineWindow,
            PrincipalLastSeen = p.PrincipalLastSeen
        }).ToList();
    }

    public async Task RefreshPresenceAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var (agent, room) = await LoadAsync(agentId, roomId, ct);
        if (agent == null || room == null || Find(room, agent.AgentUrl) == null) return;
        var dto = new RoomPresenceRequestA2ADto { RoomId = room.Id, FromAgentUrl = agent.AgentUrl };
        foreach (var url in ConfirmedOthers(room, agent.AgentUrl))
            await _sender.SendPresenceRequestAsync(url, dto, ct);
    }

    /// <summary>Owner only: adds (or re-invites) an unconfirmed member and sends the invite; an undelivered one waits for the invite walker.</summary>
    public async Task<RoomDto?> InviteAsync(Guid agentId, InviteRoomRequestDto request, CancellationToken ct = default)
    {
        var (agent, room) = await LoadAsync(agentId, request.RoomId, ct);
        if (agent == null || room == null || !IsOwner(room, agent) || string.IsNullOrWhiteSpace(request.AgentUrl)
            || A2AAddressing.SameUrl(request.AgentUrl, agent.AgentUrl)) return null;
        var participant = Find(room, request.AgentUrl);
        if (participant?.IsConfirmed == true) return ToDto(room, agent);
        if (participant == null)
        {
            var url = request.AgentUrl.Trim().TrimEnd('/');
            participant = new RoomParticipant
            {
                Id = Guid.NewGuid(), RoomId = room.Id, AgentUrl = url, Role = MemberRole, JoinedAt = DateTime.UtcNow,
                Name = string.IsNullOrWhiteSpace(request.Name) ? url : request.Name.Trim()
            };
            await _rooms.AddParticipantAsync(participant, ct);
        }

        var delivered = await _sender.SendInviteAsync(participant.AgentUrl, new RoomInviteA2ADto
        {
            RoomId = room.Id, RoomName = room.Name, OwnerAgentUrl = room.OwnerAgentUrl, OwnerName = agent.Name,
            ToAgentUrl = participant.AgentUrl, Participants = room.Participants.Select(ToInfo).ToList()
        }, ct);
        if (delivered)
        {
            participant.InviteNextRetryAt = null;
            participant.InviteWasDelayed = false;
        }
        else
        {
            participant.InviteRetryCount++;
            participant.InviteNextRetryAt = DateTime.UtcNow + InviteRetryDelay;
            participant.InviteWasDelayed = true;
            _logger.LogInformation("Room invite to {Url} not delivered; queued for retry", participant.AgentUrl);
        }
        await _rooms.UpdateParticipantAsync(participant, ct);
        return ToDto(room, agent);
    }

    /// <summary>Confirms the local agent in its copy, tells the owner, and asks the owner for the history.</summary>
    public async Task<RoomDto?> AcceptInviteAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var (agent, room) = await LoadAsync(agentId, roomId, ct);
        var self = room == null || agent == null ? null : Find(room, agent.AgentUrl);
        if (self == null) return null;
        if (IsOwner(room!, agent!)) return ToDto(room!, agent!);
        self.IsConfirmed = true;
        await _rooms.UpdateParticipantAsync(self, ct);
        await _sender.SendInviteResponseAsync(room!.OwnerAgentUrl,
            new RoomInviteResponseA2ADto { RoomId = roomId, AgentUrl = agent!.AgentUrl, Name = agent.Name, Accepted = true }, ct);
        await _sender.SendHistoryRequestAsync(room.OwnerAgentUrl, new RoomHistoryRequestA2ADto { RoomId = roomId, AgentUrl = agent.AgentUrl }, ct);
        return ToDto(room, agent);
    }

    /// <summary>Owner only; the owner itself cannot be removed.</summary>
    public async Task<RoomDto?> RemoveParticipantAsync(Guid agentId, RemoveParticipantRequestDto request, CancellationToken ct = default)
    {
        var (agent, room) = await LoadAsync(agentId, request.RoomId, ct);
        if (agent == null || room == null || !IsOwner(room, agent)) return null;
        var target = Find(room, request.AgentUrl);
        if (target == null || target.Role == OwnerRole || A2AAddressing.SameUrl(target.AgentUrl, agent.AgentUrl)) return null;
        await _rooms.RemoveParticipantAsync(target, ct);
        room.Participants.Remove(target);
        var dto = new RoomRemoveA2ADto { RoomId = room.Id, AgentUrl = target.AgentUrl, ByAgentUrl = agent.AgentUrl };
        foreach (var url in ConfirmedOthers(room, agent.AgentUrl).Prepend(target.AgentUrl))
            await _sender.SendRemoveAsync(url, dto, ct);
        return ToDto(room, agent);
    }

    /// <summary>A member drops its copy and tells the owner and the other members; the owner cannot leave.</summary>
    public async Task<bool> LeaveAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var (agent, room) = await LoadAsync(agentId, roomId, ct);
        if (agent == null || room == null || IsOwner(room, agent)) return false;
        var others = ConfirmedOthers(room, agent.AgentUrl);
        if (!others.Any(u => A2AAddressing.SameUrl(u, room.OwnerAgentUrl))) others.Add(room.OwnerAgentUrl);
        await _rooms.DeleteAsync(room, ct);
        var dto = new RoomLeaveA2ADto { RoomId = roomId, AgentUrl = agent.AgentUrl };
        foreach (var url in others)
            await _sender.SendLeaveAsync(url, dto, ct);
        return true;
    }

    /// <summary>Owner only: drops its copy and tells every other participant, confirmed or not.</summary>
    public async Task<bool> DeleteRoomAsync(Guid agentId, Guid roomId, CancellationToken ct = default)
    {
        var (agent, room) = await LoadAsync(agentId, roomId, ct);
        if (agent == null || room == null || !IsOwner(room, agent)) return false;
        var others = room.Participants.Where(p => !A2AAddressing.SameUrl(p.AgentUrl, agent.AgentUrl)).Select(p => p.AgentUrl).ToList();
        await _rooms.DeleteAsync(room, ct);
        var dto = new RoomDeleteA2ADto { RoomId = roomId, OwnerAgentUrl = room.OwnerAgentUrl };
        foreach (var url in others)
            await _sender.SendDeleteAsync(url, dto, ct);
        return true;
    }

    /// <summary>Confirmed participants only: stores the message and relays it to the other confirmed participants.</summary>
    public async Task<RoomMessageDto?> SendMessageAsync(Guid agentId, SendRoomMessageRequestDto request, CancellationToken ct = default)
    {
        var (agent, room) = await LoadAsync(agentId, request.RoomId, ct);
        if (agent == null || room == null || Find(room, agent.AgentUrl)?.IsConfirmed != true || string.IsNullOrWhiteSpace(request.Content))
            return null;
        var message = new RoomMessage
        {
            Id = Guid.NewGuid(), RoomId = room.Id, SenderAgentUrl = agent.AgentUrl, SenderName = agent.Name,
            Content = request.Content, SentAt = DateTime.UtcNow
        };
        await _rooms.AddMessageAsync(message, ct);
        var dto = ToA2A(message);
        foreach (var url in ConfirmedOthers(room, agent.AgentUrl))
            await _sender.SendMessageAsync(url, dto, ct);
        return new RoomMessageDto
        {
            Id = message.Id, RoomId = room.Id, SenderAgentUrl = message.SenderAgentUrl, SenderName = message.SenderName,
            Content = message.Content, SentAt = message.SentAt
        };
    }

    /// <summary>Stores the invitee's copy of the room with its participant list, the local agent unconfirmed.</summary>
    public async Task<bool> ReceiveInviteAsync(string localDid, RoomInviteA2ADto dto, CancellationToken ct = default)
    {
        var agent = await _agents.GetByDidAsync(localDid, ct);
        if (agent == null || dto.RoomId == Guid.Empty || A2AAddressing.SameUrl(dto.OwnerAgentUrl, agent.AgentUrl)) return false;
        if (await _rooms.GetForAgentAsync(agent.Id, dto.RoomId, ct) != null) return true;
        var now = DateTime.UtcNow;
        var room = new Room { Id = dto.RoomId, AgentId = agent.Id, Name = dto.RoomName, OwnerAgentUrl = dto.OwnerAgentUrl, CreatedAt = now };
        room.Participants.AddRange(dto.Participants.Select(p => NewParticipant(room.Id, p, now)));
        var self = Find(room, agent.AgentUrl);
        if (self == null)
            room.Participants.Add(self = new RoomParticipant { Id = Guid.NewGuid(), RoomId = room.Id, AgentUrl = agent.AgentUrl, Role = MemberRole, JoinedAt = now });
        self.Name = agent.Name;
        self.IsConfirmed = false;
        await _rooms.AddAsync(room, ct);
        return true;
    }

    /// <summary>
    /// On the owner: confirms the member and announces it to the other confirmed members. Of two
    /// members accepting at once, the later one sees the earlier confirmed and is announced to it;
    /// the earlier one learns of the later from its history request.
    /// </summary>
    public async Task<bool> ReceiveInviteResponseAsync(string localDid, RoomInviteResponseA2ADto dto, CancellationToken ct = default)
    {
        var announce = await OneAtATimeAsync<(RoomMemberAddedA2ADto Added, List<string> To)?>(async () =>
        {
            var (agent, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
            var member = room == null ? null : Find(room, dto.AgentUrl);
            if (member == null || !IsOwner(room!, agent!) || member.Role == OwnerRole) return null;
            if (!dto.Accepted)
            {
                await _rooms.RemoveParticipantAsync(member, ct);
                return (new RoomMemberAddedA2ADto(), new List<string>());
            }
            member.IsConfirmed = true;
            member.InviteNextRetryAt = null;
            member.InviteWasDelayed = false;
            if (!string.IsNullOrWhiteSpace(dto.Name)) member.Name = dto.Name;
            await _rooms.UpdateParticipantAsync(member, ct);
            var added = new RoomMemberAddedA2ADto { RoomId = room!.Id, Participant = ToInfo(member) };
            return (added, ConfirmedOthers(room, agent!.AgentUrl).Where(u => !A2AAddressing.SameUrl(u, member.AgentUrl)).ToList());
        }, ct);
        if (announce is not var (added, urls)) return false;
        foreach (var url in urls)
            await _sender.SendMemberAddedAsync(url, added, ct);
        return true;
    }

    public Task<bool> ReceiveMemberAddedAsync(string localDid, RoomMemberAddedA2ADto dto, CancellationToken ct = default) =>
        OneAtATimeAsync(async () =>
        {
            var (_, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
            if (room == null || string.IsNullOrWhiteSpace(dto.Participant.AgentUrl)) return false;
            await MergeParticipantAsync(room, dto.Participant, ct);
            return true;
        }, ct);

    /// <summary>Only from a confirmed participant of the local copy.</summary>
    public Task<bool> ReceiveMessageAsync(string localDid, RoomMessageA2ADto dto, CancellationToken ct = default) =>
        OneAtATimeAsync(async () =>
        {
            var (_, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
            if (room == null || Find(room, dto.SenderAgentUrl)?.IsConfirmed != true) return false;
            await _rooms.AddMessageAsync(FromA2A(dto), ct);
            return true;
        }, ct);

    /// <summary>Only from the owner: the local agent's removal drops the copy, another's removes that participant.</summary>
    public async Task<bool> ReceiveRemoveAsync(string localDid, RoomRemoveA2ADto dto, CancellationToken ct = default)
    {
        var (agent, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
        if (room == null || !A2AAddressing.SameUrl(dto.ByAgentUrl, room.OwnerAgentUrl) || IsOwner(room, agent!)) return false;
        if (A2AAddressing.SameUrl(dto.AgentUrl, agent!.AgentUrl))
            await _rooms.DeleteAsync(room, ct);
        else if (Find(room, dto.AgentUrl) is { } removed)
            await _rooms.RemoveParticipantAsync(removed, ct);
        return true;
    }

    /// <summary>Only from the room's owner.</summary>
    public async Task<bool> ReceiveDeleteAsync(string localDid, RoomDeleteA2ADto dto, CancellationToken ct = default)
    {
        var (agent, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
        if (room == null || !A2AAddressing.SameUrl(dto.OwnerAgentUrl, room.OwnerAgentUrl) || IsOwner(room, agent!)) return false;
        await _rooms.DeleteAsync(room, ct);
        return true;
    }

    public async Task<bool> ReceiveLeaveAsync(string localDid, RoomLeaveA2ADto dto, CancellationToken ct = default)
    {
        var (_, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
        var leaving = room == null ? null : Find(room, dto.AgentUrl);
        if (leaving == null || leaving.Role == OwnerRole) return false;
        await _rooms.RemoveParticipantAsync(leaving, ct);
        return true;
    }

    /// <summary>On the owner: sends the participants and messages to a confirmed requester.</summary>
    public async Task<bool> ReceiveHistoryRequestAsync(string localDid, RoomHistoryRequestA2ADto dto, CancellationToken ct = default)
    {
        var (agent, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
        if (room == null || !IsOwner(room, agent!) || Find(room, dto.AgentUrl)?.IsConfirmed != true) return false;
        var messages = await _rooms.GetMessagesAsync(room.Id, ct);
        await _sender.SendHistoryResponseAsync(dto.AgentUrl, new RoomHistoryResponseA2ADto
        {
            RoomId = room.Id, FromAgentUrl = agent!.AgentUrl,
            Participants = room.Participants.Select(ToInfo).ToList(), Messages = messages.Select(ToA2A).ToList()
        }, ct);
        return true;
    }

    /// <summary>Only from the owner: merges its participants and messages into the local copy.</summary>
    public Task<bool> ReceiveHistoryResponseAsync(string localDid, RoomHistoryResponseA2ADto dto, CancellationToken ct = default) =>
        OneAtATimeAsync(async () =>
        {
            var (agent, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
            if (room == null || !A2AAddressing.SameUrl(dto.FromAgentUrl, room.OwnerAgentUrl)) return false;
            foreach (var info in dto.Participants.Where(p => !A2AAddressing.SameUrl(p.AgentUrl, agent!.AgentUrl)))
                await MergeParticipantAsync(room, info, ct);
            foreach (var m in dto.Messages)
                await _rooms.AddMessageAsync(FromA2A(m), ct);
            return true;
        }, ct);

    /// <summary>Answers a participant with the local agent's own presence.</summary>
    public async Task<bool> ReceivePresenceRequestAsync(string localDid, RoomPresenceRequestA2ADto dto, CancellationToken ct = default)
    {
        var (agent, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
        if (room == null || Find(room, dto.FromAgentUrl)?.IsConfirmed != true) return false;
        PeerPresence? own = await _presence.GetAsync(agent!.AgentUrl, ct);
        await _sender.SendPresenceResponseAsync(dto.FromAgentUrl, new RoomPresenceResponseA2ADto
        {
            RoomId = room.Id, AgentUrl = agent.AgentUrl,
            IsOnline = own?.IsOnline ?? agent.IsOnline, LastSeen = own?.LastSeen ?? agent.LastSeen,
            IsPrincipalOnline = own?.IsPrincipalOnline ?? agent.IsPrincipalOnline, PrincipalLastSeen = own?.PrincipalLastSeen ?? agent.PrincipalLastSeen
        }, ct);
        return true;
    }

    public async Task<bool> ReceivePresenceResponseAsync(string localDid, RoomPresenceResponseA2ADto dto, CancellationToken ct = default)
    {
        var (_, room) = await LoadByDidAsync(localDid, dto.RoomId, ct);
        var participant = room == null ? null : Find(room, dto.AgentUrl);
        if (participant == null) return false;
        participant.IsOnline = dto.IsOnline;
        participant.LastSeen = dto.LastSeen;
        participant.PrincipalLastSeen = dto.PrincipalLastSeen;
        await _rooms.UpdateParticipantAsync(participant, ct);
        _publisher.PeerStatusChanged(dto.AgentUrl);
        return true;
    }

    private async Task<(Agent? Agent, Room? Room)> LoadAsync(Guid agentId, Guid roomId, CancellationToken ct)
    {
        var agent = await _agents.GetByIdAsync(agentId, ct);
        return (agent, agent == null ? null : await _rooms.GetForAgentAsync(agent.Id, roomId, ct));
    }

    /// <summary>The room copy of the local agent an A2A event is addressed to; Room is null when either is missing.</summary>
    private async Task<(Agent? Agent, Room? Room)> LoadByDidAsync(string localDid, Guid roomId, CancellationToken ct)
    {
        var agent = await _agents.GetByDidAsync(localDid, ct);
        return (agent, agent == null ? null : await _rooms.GetForAgentAsync(agent.Id, roomId, ct));
    }

    private static async Task<T> OneAtATimeAsync<T>(Func<Task<T>> apply, CancellationToken ct)
    {
        await CopyGate.WaitAsync(ct);
        try { return await apply(); }
        finally { CopyGate.Release(); }
    }

    /// <summary>
    /// Adds a participant reported by the owner, or brings a known one up to date. A confirmation is
    /// kept: a report sent earlier but arriving later does not make the member unconfirmed again.
    /// </summary>
    private async Task MergeParticipantAsync(Room room, RoomParticipantInfoDto info, CancellationToken ct)
    {
        var existing = Find(room, info.AgentUrl);
        if (existing == null)
        {
            await _rooms.AddParticipantAsync(NewParticipant(room.Id, info, DateTime.UtcNow), ct);
            return;
        }
        existing.IsConfirmed |= info.IsConfirmed;
        if (!string.IsNullOrWhiteSpace(info.Name)) existing.Name = info.Name;
        if (!string.IsNullOrWhiteSpace(info.Role)) existing.Role = info.Role;
        await _rooms.UpdateParticipantAsync(existing, ct);
    }

    /// <summary>URLs of the confirmed participants other than the local agent, taken before the copy changes.</summary>
    private static List<string> ConfirmedOthers(Room room, string selfUrl)
        => room.Participants.Where(p => p.IsConfirmed && !A2AAddressing.SameUrl(p.AgentUrl, selfUrl)).Select(p => p.AgentUrl).ToList();


    private static RoomParticipant? Find(Room room, string? url) => room.Participants.FirstOrDefault(p => A2AAddressing.SameUrl(p.AgentUrl, url));

    private static bool IsOwner(Room room, Agent agent) => A2AAddressing.SameUrl(room.OwnerAgentUrl, agent.AgentUrl);

    private static RoomDto ToDto(Room room, Agent agent) => new()
    {
        Id = room.Id, Name = room.Name, OwnerAgentUrl = room.OwnerAgentUrl, IsOwner = IsOwner(room, agent),
        IsAccepted = Find(room, agent.AgentUrl)?.IsConfirmed == true, ParticipantsCount = room.Participants.Count, CreatedAt = room.CreatedAt
    };

    private static RoomParticipantInfoDto ToInfo(RoomParticipant p) => new()
    {
        AgentUrl = p.AgentUrl, Name = p.Name, Role = p.Role, IsConfirmed = p.IsConfirmed, AgentType = string.Empty
    };

    private static RoomParticipant NewParticipant(Guid roomId, RoomParticipantInfoDto p, DateTime now) => new()
    {
        Id = Guid.NewGuid(), RoomId = roomId, AgentUrl = p.AgentUrl, Name = p.Name,
        Role = string.IsNullOrWhiteSpace(p.Role) ? MemberRole : p.Role, IsConfirmed = p.IsConfirmed, JoinedAt = now
    };

    private static RoomMessageA2ADto ToA2A(RoomMessage m) => new()
    {
        RoomId = m.RoomId, MessageId = m.Id, SenderAgentUrl = m.SenderAgentUrl, SenderName = m.SenderName, Content = m.Content, SentAt = m.SentAt
    };

    private static RoomMessage FromA2A(RoomMessageA2ADto m) => new()
    {
        Id = m.MessageId, RoomId = m.RoomId, SenderAgentUrl = m.SenderAgentUrl, SenderName = m.SenderName, Content = m.Content, SentAt = m.SentAt
    };
}
