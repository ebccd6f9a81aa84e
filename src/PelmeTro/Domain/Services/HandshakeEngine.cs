/*
 * Every entry point first resolves the local agent (by DID, or through the proxy's owner) and its
 * proxy for the counterparty, and runs its checks before changing anything. It then changes proxy
 * status and relation lists and saves the changed proxies through the proxy repository, so an
 * early failure leaves storage untouched. Calls from other agents return an AgentRequestResult
 * with a camelCase JSON body. The local accept/reject returns an InviteDecisionOutcome carrying
 * the sender's URL and proxy id. Stored invites, response callbacks and URL moves also push a
 * proxy-status notification for the counterparty's URL.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Services;

/// <summary>
/// Domain rules of the handshake: incoming invites, invite decisions, response callbacks,
/// relation requests/responses and counterparty address changes, applied to the local proxies.
/// </summary>
public class HandshakeEngine
{
    private readonly IAgentRepository _agents;
    private readonly IProxyRepository _proxies;
    private readonly INotificationPort _notifications;
    private readonly ILogger<HandshakeEngine> _logger;

    public HandshakeEngine(IAgentRepository agents, IProxyRepository proxies, INotificationPort notifications, ILogger<HandshakeEngine> logger)
    {
        _agents = agents;
        _proxies = proxies;
        _notifications = notifications;
        _logger = logger;
    }

    /// <summary>Applies the receiver's accept/reject on the incoming invite of proxy <c>response.ProxyId</c>.</summary>
    public async Task<InviteDecisionOutcome> ApplyInviteDecisionAsync(InviteResponseDto response, CancellationToken ct)
    {
        var proxy = await _proxies.GetByIdAsync(response.ProxyId, ct);
        if (proxy == null)
            return Fail(InviteDecisionStatus.ProxyNotFound, $"Proxy '{response.ProxyId}' not found");

        var incoming = proxy.IncomingRelations;
        // Only the first still-requested incoming relation is decided. If invites of several types
        // are pending, the others stay Requested.
        var requested = incoming.FirstOrDefault(r => r.Status == RelationStatus.Requested);
        if (requested == null)
            return Fail(InviteDecisionStatus.NoIncomingRequest, $"Proxy '{response.ProxyId}' has no incoming request");

        // The decision is trimmed and lower-cased, so " Accept " counts. Every check here runs
        // before any change, so each failure leaves the proxy as it was.
        var decision = (response.Decision ?? string.Empty).Trim().ToLowerInvariant();
        if (decision is not ("accept" or "reject"))
            return Fail(InviteDecisionStatus.Unimplemented, $"Unknown decision '{response.Decision}'");

        if (string.IsNullOrWhiteSpace(proxy.AgentUrl))
            return Fail(InviteDecisionStatus.SenderNotFound, "Sender URL is unknown");

        var receiver = await _agents.GetByIdAsync(proxy.AgentId, ct);
        if (receiver == null)
            return Fail(InviteDecisionStatus.ReceiverNotFound, "Receiver agent not found");

        var now = DateTime.UtcNow;
        // Accept confirms the proxy, activates the requested incoming relation, and activates or
        // adds the outgoing relation of the same type, so both directions end up active.
        if (decision == "accept")
        {
            proxy.Status = ProxyStatus.Confirmed;
            proxy.ConfirmedAt = now;
            requested.Status = RelationStatus.Active;
            proxy.IncomingRelations = incoming;
            ActivateOutgoing(proxy, requested.Type, now);
        }
        else
        {
            // Reject removes the requested relation outright instead of keeping it under another
            // status.
            proxy.Status = ProxyStatus.Rejected;
            incoming.Remove(requested);
            proxy.IncomingRelations = incoming;
        }

        await _proxies.UpdateAsync(proxy, ct);
        // The template builds "accepted" or "rejected" from the decision word.
        _logger.LogInformation("Invite on proxy {ProxyId} {Decision}ed", proxy.Id, decision);

        return new InviteDecisionOutcome
        {
            Status = InviteDecisionStatus.Decided,
            SenderUrl = proxy.AgentUrl,
            SenderProxyId = Guid.TryParse(requested.RemoteRelationId, out var senderProxyId) ? senderProxyId : Guid.Empty,
            ReceiverUrl = receiver.AgentUrl,
            Decision = decision,
            RelationType = requested.Type
        };
    }

    /// <summary>
    /// Stores (or refreshes) the local agent's proxy for the inviting agent with an incoming
    /// requested relation. When that proxy is already confirmed, returns the "accept" answer
    /// to send back instead.
    /// </summary>
    public async Task<(AgentRequestResult Result, AgentResponseCallbackDto? Accept)> ReceiveInviteAsync(
        string localDid, AgentInviteCallbackDto dto, CancellationToken ct = default)
    {
        var agent = await _agents.GetByDidAsync(localDid, ct);
        if (agent == null) return (AgentRequestResult.NotFound($"Local agent '{localDid}' not found"), null);
        if (string.IsNullOrWhiteSpace(dto.FromAgentUrl)) return (AgentRequestResult.Invalid("FromAgentUrl is required"), null);

        // The URL is reduced to its identity form, so an invite from a URL with a path on the
        // scheme's default port is keyed by scheme and host alone.
        var senderUrl = IdentityUrl(dto.FromAgentUrl);
        // A missing requested relation means Common. Value is already trimmed and lower-case.
        var relationType = (dto.RequestedRelation ?? RelationType.Common).Value;
        var now = DateTime.UtcNow;
        var proxy = await _proxies.GetByAgentAndTargetAsync(agent.Id, senderUrl, ct);

        // A counterparty that is already confirmed is answered at once. Nothing is stored, and the
        // returned accept is addressed to the sender's own proxy id from the invite.
        if (proxy?.Status == ProxyStatus.Confirmed)
        {
            var accept = new AgentResponseCallbackDto
            {
                ProxyId = dto.ProxyId,
                Decision = "accept",
                RelationType = new RelationType(relationType),
                Timestamp = now,
                TargetAgentUrl = agent.AgentUrl
            };
            return (Ok(new { status = "confirmed", proxyId = proxy.Id }), accept);
        }
        // A blocked sender is refused with Conflict, and nothing is stored.
        if (proxy?.Status == ProxyStatus.Blocked)
            return (AgentRequestResult.Conflict($"Agent '{senderUrl}' is blocked"), null);

        // The card is copied by property name through a JSON round-trip with default options. When
        // no card is sent, the sender URL fills both the URL and the name.
        var card = dto.FromCybercard == null
            ? new Cybercard { AgentUrl = senderUrl, PrincipalName = senderUrl }
            : JsonSerializer.Deserialize<Cybercard>(JsonSerializer.Serialize(dto.FromCybercard)) ?? new Cybercard();

        // The flag is captured before ??= replaces a null proxy, so the save below chooses Add or
        // Update correctly.
        var created = proxy == null;
        proxy ??= new ProxyAgent
        {
            Id = Guid.NewGuid(),
            AgentId = agent.Id,
            AgentUrl = senderUrl,
            CreatedAt = now,
            ConversationId = Guid.NewGuid()
        };
        // Any other existing proxy, a rejected one included, goes back to Sent and has its cached
        // card replaced.
        proxy.Status = ProxyStatus.Sent;
        proxy.CybercardCache = card;

        var incoming = proxy.IncomingRelations;
        // A pending request of the same type is reused and only its remote id is refreshed, so
        // repeated invites don't stack. A different type adds a second requested relation.
        var request = incoming.FirstOrDefault(r => r.Status == RelationStatus.Requested && SameType(r.Type, relationType));
        if (request == null)
        {
            proxy.AddRelation(new RelationTypeItem
            {
                Type = relationType,
                Status = RelationStatus.Requested,
                StartDate = now,
                IsIncoming = true,
                RemoteRelationId = dto.ProxyId.ToString()
            });
        }
        else
        {
            request.RemoteRelationId = dto.ProxyId.ToString();
            proxy.IncomingRelations = incoming;
        }

        if (created) await _proxies.AddAsync(proxy, ct);
        else await _proxies.UpdateAsync(proxy, ct);

        _logger.LogInformation("Invite from {Url} stored on proxy {ProxyId}", senderUrl, proxy.Id);
        _notifications.ProxyStatusChanged(senderUrl);
        // Body example: {"status":"received","proxyId":"…"} with the local proxy's id.
        return (Ok(new { status = "received", proxyId = proxy.Id }), null);
    }

    /// <summary>Applies the counterparty's decision on an invite sent by the local agent.</summary>
    public async Task<AgentRequestResult> ApplyResponseCallbackAsync(string localDid, AgentResponseCallbackDto callback, CancellationToken ct = default)
    {
        var agent = await _agents.GetByDidAsync(localDid, ct);
        if (agent == null) return AgentRequestResult.NotFound($"Local agent '{localDid}' not found");

        // ProxyId names the local agent's own proxy. A proxy owned by another agent is ignored,
        // and the target URL in identity form is tried instead.
        var proxy = await _proxies.GetByIdAsync(callback.ProxyId, ct);
        if (proxy?.AgentId != agent.Id) proxy = null;
        if (proxy == null && !string.IsNullOrWhiteSpace(callback.TargetAgentUrl))
            proxy = await _proxies.GetByAgentAndTargetAsync(agent.Id, IdentityUrl(callback.TargetAgentUrl), ct);
        if (proxy == null) return AgentRequestResult.NotFound($"Proxy '{callback.ProxyId}' not found");

        // An unknown decision is caught only after the proxy lookup, so a missing proxy reports
        // NotFound first. In both cases nothing is saved.
        var decision = (callback.Decision ?? string.Empty).Trim().ToLowerInvariant();
        var now = DateTime.UtcNow;
        if (decision == "accept")
        {
            proxy.Status = ProxyStatus.Confirmed;
            // The ??= keeps the first confirmation time when an accept arrives again.
            proxy.ConfirmedAt ??= now;
            // Only the outgoing relation is activated here; incoming relations are left as they
            // are.
            ActivateOutgoing(proxy, (callback.RelationType ?? RelationType.Common).Value, now);
        }
        else if (decision == "reject")
        {
            // Reject sets only the status, and the relations stay in place.
            proxy.Status = ProxyStatus.Rejected;
        }
        else
        {
            return AgentRequestResult.Invalid($"Unknown decision '{callback.Decision}'");
        }

        await _proxies.UpdateAsync(proxy, ct);
        _notifications.ProxyStatusChanged(proxy.AgentUrl);
        // proxyStatus is the enum name, for example "Confirmed".
        return Ok(new { status = "ok", proxyId = proxy.Id, proxyStatus = proxy.Status.ToString() });
    }

    /// <summary>Records a counterparty's request to confirm a relation as an incoming requested relation.</summary>
    public async Task<AgentRequestResult> ReceiveRelationRequestAsync(string localDid, RelationRequestCallbackDto dto, CancellationToken ct = default)
    {
        // The proxy is looked up by the URL as sent, then by its identity form.
        var (proxy, error) = await FindProxyAsync(localDid, dto.FromAgentUrl, ct);
        if (proxy == null) return error!;
        if (string.IsNullOrWhiteSpace(dto.RelationType)) return AgentRequestResult.Invalid("RelationType is required");

        var remoteId = dto.RelationId.ToString();
        // Requests are deduplicated on the counterparty's relation id. A repeat returns ok without
        // saving, whatever that relation's status.
        if (!proxy.IncomingRelations.Any(r => r.RemoteRelationId == remoteId))
        {
            proxy.AddRelation(new RelationTypeItem
            {
                Type = RelationType.Normalize(dto.RelationType),
                Status = RelationStatus.Requested,
                StartDate = DateTime.UtcNow,
                IsPublic = dto.IsPublic,
                IsIncoming = true,
                RemoteRelationId = remoteId
            });
            await _proxies.UpdateAsync(proxy, ct);
        }
        return Ok(new { status = "ok", proxyId = proxy.Id });
    }

    /// <summary>Activates (accept) or drops (reject) the local agent's outgoing relation of that type.</summary>
    public async Task<AgentRequestResult> ReceiveRelationResponseAsync(string localDid, RelationResponseCallbackDto dto, CancellationToken ct = default)
    {
        var (proxy, error) = await FindProxyAsync(localDid, dto.FromAgentUrl, ct);
        if (proxy == null) return error!;

        var decision = (dto.Decision ?? string.Empty).Trim().ToLowerInvariant();
        if (decision is not ("accept" or "reject"))
            return AgentRequestResult.Invalid($"Unknown decision '{dto.Decision}'");

        var outgoing = proxy.OutgoingRelations;
        // The relation is matched on normalized type only, taking the first hit whatever its
        // status. dto.RelationId is not used.
        var relation = outgoing.FirstOrDefault(r => SameType(r.Type, dto.RelationType));
        if (relation == null) return AgentRequestResult.NotFound($"No outgoing relation '{dto.RelationType}'");

        // Accept activates the relation; reject removes it from the list.
        if (decision == "accept") relation.Status = RelationStatus.Active;
        else outgoing.Remove(relation);
        proxy.OutgoingRelations = outgoing;
        await _proxies.UpdateAsync(proxy, ct);
        return Ok(new { status = "ok", proxyId = proxy.Id });
    }

    /// <summary>Moves every proxy of the local agent from the old URL of a counterparty to its new URL.</summary>
    public async Task<AgentRequestResult> ApplyUriChangeAsync(string localDid, AgentUriChangeDto dto, CancellationToken ct = default)
    {
        var agent = await _agents.GetByDidAsync(localDid, ct);
        if (agent == null) return AgentRequestResult.NotFound($"Local agent '{localDid}' not found");
        if (string.IsNullOrWhiteSpace(dto.OldAgentUrl) || string.IsNullOrWhiteSpace(dto.NewAgentUrl))
            return AgentRequestResult.Invalid("OldAgentUrl and NewAgentUrl are required");

        // Looks at the agent's first 1000 proxies and keeps those whose URL matches the old one
        // under A2AAddressing.SameUrl.
        var proxies = (await _proxies.GetByAgentIdAsync(agent.Id, 0, 1000, ct))
            .Where(p => A2AAddressing.SameUrl(p.AgentUrl, dto.OldAgentUrl)).ToList();
        if (proxies.Count == 0) return AgentRequestResult.NotFound($"No proxy for '{dto.OldAgentUrl}'");

        foreach (var proxy in proxies)
        {
            // The new URL is stored exactly as sent, both on the proxy and in its cached card.
            proxy.AgentUrl = dto.NewAgentUrl;
            var card = proxy.CybercardCache;
            card.AgentUrl = dto.NewAgentUrl;
            proxy.CybercardCache = card;
            // Each proxy is saved on its own, so a failure partway leaves the earlier ones already
            // moved.
            await _proxies.UpdateAsync(proxy, ct);
        }
        _logger.LogInformation("Counterparty moved {Old} → {New} ({Count} proxies)", dto.OldAgentUrl, dto.NewAgentUrl, proxies.Count);
        // One notification is sent, for the new URL, after all saves.
        _notifications.ProxyStatusChanged(dto.NewAgentUrl);
        // Body example for two moved proxies: {"status":"ok","updated":2}.
        return Ok(new { status = "ok", updated = proxies.Count });
    }

    /// <summary>Sets the outgoing relation of the type active, adding it when missing.</summary>
    private static void ActivateOutgoing(ProxyAgent proxy, string type, DateTime now)
    {
        var outgoing = proxy.OutgoingRelations;
        var relation = outgoing.FirstOrDefault(r => SameType(r.Type, type));
        if (relation == null)
        {
            // AddRelation files the relation as outgoing because IsIncoming defaults to false, and
            // gives it a new Id.
            proxy.AddRelation(new RelationTypeItem { Type = RelationType.Normalize(type), Status = RelationStatus.Active, StartDate = now });
            return;
        }
        // An existing relation of that type is reactivated whatever its previous status.
        relation.Status = RelationStatus.Active;
        proxy.OutgoingRelations = outgoing;
    }

    /// <summary>
    /// Resolves the local agent by DID and its proxy for fromUrl, returning either the proxy or the
    /// error to send back.
    /// </summary>
    private async Task<(ProxyAgent? Proxy, AgentRequestResult? Error)> FindProxyAsync(string localDid, string fromUrl, CancellationToken ct)
    {
        var agent = await _agents.GetByDidAsync(localDid, ct);
        if (agent == null) return (null, AgentRequestResult.NotFound($"Local agent '{localDid}' not found"));
        if (string.IsNullOrWhiteSpace(fromUrl)) return (null, AgentRequestResult.Invalid("FromAgentUrl is required"));
        // The exact URL is tried first, then its identity form, so a proxy stored under either
        // form is found.
        var proxy = await _proxies.GetByAgentAndTargetAsync(agent.Id, fromUrl, ct)
                    ?? await _proxies.GetByAgentAndTargetAsync(agent.Id, IdentityUrl(fromUrl), ct);
        return proxy == null ? (null, AgentRequestResult.NotFound($"No proxy for '{fromUrl}'")) : (proxy, null);
    }

    /// <summary>A counterparty's identity URL: its invoke URL, or the base URL (scheme, host, port) otherwise.</summary>
    private static string IdentityUrl(string url)
    {
        // Invoke URLs and strings that aren't absolute URLs are kept as they are, trimmed only of
        // trailing slashes.
        if (A2AAddressing.IsInvokeUrl(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url.TrimEnd('/');
        return uri.IsDefaultPort ? $"{uri.Scheme}://{uri.Host}" : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }


    /// <summary>
    /// Compares the normalized forms, so " Friend" and "friend" count as the same type.
    /// </summary>
    private static bool SameType(string a, string b) =>
        string.Equals(RelationType.Normalize(a), RelationType.Normalize(b), StringComparison.Ordinal);

    /// <summary>
    /// Uses the shared contract options, so bodies are camelCase JSON with enums as strings.
    /// </summary>
    private static AgentRequestResult Ok(object body) => AgentRequestResult.Ok(JsonSerializer.Serialize(body, ContractJson.Options));

    /// <summary>
    /// Only Status and Message are set; the other outcome fields keep their defaults.
    /// </summary>
    private static InviteDecisionOutcome Fail(InviteDecisionStatus status, string message) => new() { Status = status, Message = message };
}
