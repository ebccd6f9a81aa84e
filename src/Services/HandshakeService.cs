/*
 * Resolves agents and their Cybercards by URL or DID, keeps proxy records that hold one agent's
 * relationship to another target, and carries invites, decisions and relation confirmations
 * between agents over HTTP. Each lookup tries the agent and proxy repositories first and falls
 * back to calling the remote agent. Outbound agent-to-agent posts go through
 * SendA2AWithRetryAsync, and URLs are normalized by the static helpers at the end: base URL,
 * UI-suffix stripping, scheme defaulting and container-host translation. The engine applies invite
 * decisions, and this class turns each outcome into an HTTP result and a callback to the sender.
 * SendInviteAsync and EnsureContragentAsync compute the proxy key the same way: the target's
 * invoke URL if it is one, otherwise its scheme-host-port base. This keeps their dedup lookups
 * consistent.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelmeTro.API.Abstractions;
using PelmeTro.API.Hubs;
using PelmeTro.API.Mappers;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Domain.Services;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;
using PelmeTro.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace PelmeTro.API.Services;

/// <summary>
/// Orchestrates the Cybercard handshake for the API layer: agent lookup,
/// proxy creation, agent-to-agent delivery and HTTP response shapes.
/// Invite decisions are delegated to <see cref="HandshakeEngine"/>.
/// </summary>
public partial class HandshakeService : IHandshakeService, IHandshakeResponseSender
{
    /// <summary>
    /// Queried by URL, by id and as a full list; FindResidentByAddressAsync scans the full list one
    /// agent at a time.
    /// </summary>
    private readonly IAgentRepository _agentRepository;
    /// <summary>
    /// Proxies are looked up by owning agent id plus target identity through
    /// GetByAgentAndTargetAsync, and that pair is the dedup key for invites and contragents.
    /// </summary>
    private readonly IProxyRepository _proxyRepository;
    private readonly IAgentMapper _agentMapper;
    private readonly INotificationHubPublisher _publisher;
    /// <summary>
    /// Used only in RespondToInviteAsync, where the status of its outcome selects the HTTP result
    /// returned.
    /// </summary>
    private readonly HandshakeEngine _engine;
    private readonly IHubClient _hubClient;
    /// <summary>
    /// Consulted per field in GetCybercardByUrlAsync; when it returns no record, the stored agent
    /// values are used instead.
    /// </summary>
    private readonly IPeerPresenceProvider _peerPresence;
    /// <summary>
    /// When the current context carries an agent id, RespondToInviteAsync accepts only proxies
    /// owned by that agent.
    /// </summary>
    private readonly IAgentContextAccessor _agentContext;
    private readonly ILogger<HandshakeService> _logger;
    /// <summary>
    /// Each outbound call creates its own client from this factory and disposes it at the end of
    /// the call; limits are set per client or through a linked token.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IStringLocalizer<ServerStrings> _localizer;
    /// <summary>
    /// Checked in this order by StripVcardUiPath, which removes at most one of these suffixes.
    /// </summary>
    private static readonly string[] VcardUiPaths = new[] { "/vcard", "/agent" };

    /// <summary>
    /// Proof-of-work challenge issued by a registry holder.
    /// </summary>
    private sealed record PowChallenge(string challenge, int difficulty, string token, bool disabled);

    /// <summary>
    /// Initializes a new instance of the <see cref="HandshakeService"/> class.
    /// </summary>
    /// <param name="agentRepository">The repository used to query and store agent information.</param>
    /// <param name="proxyRepository">The repository used to query and store proxy relationship information.</param>
    /// <param name="agentMapper">The mapper for converting between agent domain objects and DTOs.</param>
    /// <param name="publisher">The SignalR hub publisher for pushing real-time status updates to the UI.</param>
    /// <param name="engine">The domain handshake engine that applies invite decisions.</param>
    /// <param name="hubClient">The hub client used to resolve DIDs to DDO documents.</param>
    /// <param name="peerPresence">The peer presence provider; authoritative for IsOnline.</param>
    /// <param name="agentContext">The accessor for current agent context.</param>
    /// <param name="logger">The logger used for recording operational events.</param>
    /// <param name="httpClientFactory">The factory for creating HttpClient instances for A2A communication.</param>
    /// <param name="localizer">The localizer for user-facing messages.</param>
    public HandshakeService(
        IAgentRepository agentRepository,
        IProxyRepository proxyRepository,
        IAgentMapper agentMapper,
        INotificationHubPublisher publisher,
        HandshakeEngine engine,
        IHubClient hubClient,
        IPeerPresenceProvider peerPresence,
        IAgentContextAccessor agentContext,
        ILogger<HandshakeService> logger,
        IHttpClientFactory httpClientFactory,
        IStringLocalizer<ServerStrings> localizer)
    {
        _agentRepository = agentRepository;
        _proxyRepository = proxyRepository;
        _agentMapper = agentMapper;
        _publisher = publisher;
        _engine = engine;
        _hubClient = hubClient;
        _peerPresence = peerPresence;
        _agentContext = agentContext;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _localizer = localizer;
    }

    /// <inheritdoc />
    public async Task<IActionResult> GetCybercardByUrlAsync(string url, CancellationToken cancellationToken)
    {
        // Normalize: strip a UI suffix (/vcard, /agent) so the repository
        // lookup hits the canonical key.
        url = EnsureAbsoluteUrl(StripVcardUiPath(url));

        // First attempt: exact URL match
        var agent = await _agentRepository.GetByUrlAsync(url, cancellationToken);

        // Second attempt: the base URL when the caller passed an API path
        if (agent == null && url.Contains("/api/"))
        {
            var baseUrl = ExtractBaseUrl(url);
            if (baseUrl != url)
            {
                _logger.LogInformation("Retrying cybercard lookup with base URL: {BaseUrl}", baseUrl);
                agent = await _agentRepository.GetByUrlAsync(baseUrl, cancellationToken);
            }
        }

        // Fallback: resolve a resident agent by its address.
        if (agent == null)
        {
            // Reached after both repository matches fail; it finds only agents whose stored URL is
            // an invoke URL that equals or prefixes the address.
            agent = await FindResidentByAddressAsync(url, cancellationToken);
        }

        if (agent == null)
        {
            // The address itself is asked for its card only when no local agent matched; a remote
            // card is returned as fetched, with no Runtime block filled in.
            var remoteCard = await TryFetchRemoteCybercardAsync(url, cancellationToken);
            if (remoteCard != null)
            {
                _logger.LogInformation("Cybercard fetched remotely for {Url}", url);
                return new OkObjectResult(remoteCard);
            }

            _logger.LogWarning("Cybercard requested for unknown agent URL: {Url}", url);
            return new NotFoundObjectResult($"Agent with URL '{url}' not found");
        }

        // The card comes from the stored agent. Each Runtime field below falls back on its own to
        // the stored agent value when presence is unknown or that value is null.
        var dto = _agentMapper.ToCybercardDto(agent.Cybercard);
        // Running-instance state comes from the peer presence provider; the
        // stored agent values are used only when no presence is known.
        var registryPresence = await _peerPresence.GetAsync(agent.AgentUrl, cancellationToken);
        dto.Runtime = new CybercardRuntimeDto
        {
            IsOnline = registryPresence?.IsOnline ?? agent.IsOnline,
            LastSeen = registryPresence?.LastSeen ?? agent.LastSeen,
            IsPrincipalOnline = registryPresence?.IsPrincipalOnline ?? agent.IsPrincipalOnline,
            PrincipalLastSeen = registryPresence?.PrincipalLastSeen ?? agent.PrincipalLastSeen
        };

        return new OkObjectResult(dto);
    }

    /// <summary>
    /// Fetches a Cybercard from a remote agent URL as a fallback when the
    /// agent is not known locally.
    /// </summary>
    private async Task<CybercardDto> TryFetchRemoteCybercardAsync(string url, CancellationToken cancellationToken)
    {
        // Input that is not absolute, or has a scheme other than HTTP(S), returns null before any
        // request is made.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        try
        {
            var cardUrl = url.EndsWith("/api/agents/cybercard", StringComparison.OrdinalIgnoreCase)
                ? url
                : url.TrimEnd('/') + "/api/agents/cybercard";

            using var http = _httpClientFactory.CreateClient();
            // The linked source adds a 4-second limit on top of the caller's token; whichever
            // fires first cancels the GET.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(4));

            var card = await http.GetFromJsonAsync<CybercardDto>(cardUrl, cts.Token);
            // A card without AgentUrl counts as absent, so the caller ends with 404.
            return card != null && !string.IsNullOrWhiteSpace(card.AgentUrl) ? card : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets a cancellation of the caller's own token propagate. The 4-second
            // timeout, HTTP errors and JSON errors are logged here and become null.
            _logger.LogWarning("Remote cybercard fetch failed for {Url}: {Error}", url, ex.Message);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IActionResult> SendInviteAsync(InviteRequestDto request, CancellationToken cancellationToken)
    {
        // Resolve DID → URL via the primary endpoint of its DDO when no URL was given.
        if (!string.IsNullOrWhiteSpace(request.ToAgentDid) && string.IsNullOrWhiteSpace(request.ToAgentUrl))
        {
            // Runs only when a DID is given without a URL. The primary endpoint of the resolved
            // DDO becomes the target URL; a missing DDO or endpoint ends the call with 404.
            var ddoModel = await _hubClient.GetDdoAsync(request.ToAgentDid, cancellationToken);
            var ddoUrl = ddoModel?.GetPrimaryEndpoint()?.Url;
            
            if (!string.IsNullOrEmpty(ddoUrl))
            {
                _logger.LogInformation("[INVITE] DDO resolved DID {Did} → primary {Primary}", request.ToAgentDid, ddoUrl);
                request.ToAgentUrl = ddoUrl;
            }
            else
            {
                return new NotFoundObjectResult($"DDO for DID '{request.ToAgentDid}' not found");
            }
        }

        // Map a resident's address to its invoke-URL identity before the
        // proxy identity is computed from it.
        if (!string.IsNullOrWhiteSpace(request.ToAgentUrl))
        {
            // An address that falls under a resident agent is replaced by that agent's stored
            // invoke URL, so the key computed next matches the one EnsureContragentAsync derives
            // for the same target.
            var toResident = await FindResidentByAddressAsync(request.ToAgentUrl, cancellationToken);
            if (toResident != null)
            {
                request.ToAgentUrl = toResident.AgentUrl;
            }
        }

        // Proxy identity: the target's invoke URL, or its base URL otherwise
        var targetBase = A2AAddressing.IsInvokeUrl(request.ToAgentUrl)
            ? request.ToAgentUrl
            : ExtractBaseUrl(request.ToAgentUrl);

        // Invites always carry the common relation
        request.RequestedRelation = RelationType.Common;

        _logger.LogWarning("[INVITE] ← Запрос: from={FromUrl} to={ToUrl} (identity={Base})", request.FromAgentUrl, request.ToAgentUrl, targetBase);

        // The sender must be a local agent, because its id owns the proxy that is looked up or
        // created below.
        var senderAgent = await _agentRepository.GetByUrlAsync(request.FromAgentUrl, cancellationToken);
        if (senderAgent == null)
        {
            _logger.LogWarning("[INVITE] ❌ Отправитель не найден: {Url}", request.FromAgentUrl);
            return new NotFoundObjectResult($"Sender agent '{request.FromAgentUrl}' not found");
        }
        _logger.LogWarning("[INVITE] ✓ Отправитель найден: id={Id}", senderAgent.Id);

        // A caller-supplied card is kept only when it has both AgentUrl and PrincipalName;
        // otherwise the sender's stored card replaces it.
        if (request.FromCybercard == null || string.IsNullOrWhiteSpace(request.FromCybercard.AgentUrl) || string.IsNullOrWhiteSpace(request.FromCybercard.PrincipalName))
        {
            request.FromCybercard = _agentMapper.ToCybercardDto(senderAgent.Cybercard);
        }

        // Idempotency / dedup by sender agent + target URL
        var existing = await _proxyRepository.GetByAgentAndTargetAsync(
            senderAgent.Id, targetBase, cancellationToken);

        // Diagnostic: list all proxies of this agent so dedup conflicts are visible.
        var allProxies = await _proxyRepository.GetByAgentIdAsync(senderAgent.Id, 0, 1000, cancellationToken);
        // Reads up to 1000 of the sender's proxies only to log them beside the dedup result;
        // nothing else uses that list.
        _logger.LogWarning(
            "[INVITE] dedup: existing={Existing} status={Status} key={Base} | allProxies={All}",
            existing?.Id.ToString() ?? "NONE",
            existing?.Status.ToString() ?? "-",
            targetBase,
            string.Join(" || ", allProxies.Select(p => $"{p.Status}:{p.AgentUrl}")));

        // Confirmed returns 200 with the proxy id and Blocked returns 400. Sent re-sends and
        // returns 202, while Rejected or ReverseRejected deletes the record and continues. Any
        // other status leaves the record in place and goes on to the creation below.
        if (existing != null)
        {
            switch (existing.Status)
            {
                case ProxyStatus.Confirmed:
                    return new OkObjectResult(new { message = "Relationship already confirmed", proxyId = existing.Id });

                case ProxyStatus.Blocked:
                    return new BadRequestObjectResult($"Agent '{request.ToAgentUrl}' is blocked");

                case ProxyStatus.Sent:
                    // Sender's own record is already Sent — re-send A2A in case peer missed it
                    _logger.LogInformation(
                        "Re-sending A2A invite to {Url} (proxy {ProxyId} already in Sent status)",
                        request.ToAgentUrl, existing.Id);
                    // The existing proxy is reused, and the reply is 202 'Invite re-sent' whatever
                    // SendA2AInviteAsync returns.
                    await SendA2AInviteAsync(existing, request, cancellationToken);
                    return new AcceptedResult(string.Empty, new { message = "Invite re-sent", proxyId = existing.Id });

                case ProxyStatus.Rejected:
                case ProxyStatus.ReverseRejected:
                    // Previously rejected — delete stale proxy and fall through to re-invite
                    await _proxyRepository.DeleteAsync(existing, cancellationToken);
                    _logger.LogInformation(
                        "Removed {Status} proxy for {Url}, creating new invite",
                        existing.Status, request.ToAgentUrl);
                    // Deleting first leaves one record per sender and target, since the new proxy
                    // below uses the same AgentUrl key.
                    break;
            }
        }

        // The card is fetched from the target URL after resident mapping, not from targetBase. A
        // failed fetch yields a placeholder card instead of an exception.
        var cybercard = await FetchTargetCybercardAsync(request.ToAgentUrl);

        // The new proxy starts in Sent with a fresh conversation id and one outgoing Common
        // relation in Requested state. It is stored before delivery is tried, so it remains even
        // when delivery fails.
        var proxy = new ProxyAgent
        {
            Id = Guid.NewGuid(),
            AgentId = senderAgent.Id,
            AgentUrl = targetBase,
            Status = ProxyStatus.Sent,
            CybercardCache = cybercard,
            CreatedAt = DateTime.UtcNow,
            ConversationId = Guid.NewGuid()
        };

        proxy.AddRelation(new RelationTypeItem
        {
            Type = RelationType.Common.Value,
            Status = RelationStatus.Requested,
            StartDate = DateTime.UtcNow,
            IsIncoming = false
        });

        await _proxyRepository.AddAsync(proxy, cancellationToken);

        _logger.LogWarning("[INVITE] ✓ Прокси создан: proxyId={ProxyId}, status=Sent", proxy.Id);

        // Send the A2A invite to the target agent. When it cannot be delivered,
        // the proxy stays in Sent and the invite is reported as queued.
        _logger.LogWarning("[INVITE] → Отправляю A2A на {Url}", request.ToAgentUrl);
        // A false result undoes nothing: the proxy stays in Sent, and TryDeliverInviteAsync can
        // later rebuild the invite from it.
        var delivered = await SendA2AInviteAsync(proxy, request, cancellationToken);
        if (!delivered)
        {
            _logger.LogWarning("[INVITE] ⏳ Агент {Url} вне сети — приглашение поставлено в очередь досылки", request.ToAgentUrl);
            // Both branches answer 202; the queued flag and the localized message tell the client
            // the invite was recorded but not yet delivered.
            return new AcceptedResult(string.Empty, new { message = _localizer["Handshake.OfflineDelivery"], proxyId = proxy.Id, queued = true });
        }
        _logger.LogWarning("[INVITE] ✅ Успешно: from={FromUrl} to={ToUrl}", request.FromAgentUrl, request.ToAgentUrl);
        return new AcceptedResult(string.Empty, new { message = "Invite sent successfully", proxyId = proxy.Id });
    }

    /// <inheritdoc />
    public async Task<IActionResult> EnsureContragentAsync(string fromAgentUrl, string targetUrl, CancellationToken cancellationToken)
    {
        // Creates the owner's proxy for the target, or upgrades an existing one, straight to
        // Confirmed, and sends no message to the target. Repeating the call for the same pair
        // changes only what differs.
        if (string.IsNullOrWhiteSpace(fromAgentUrl) || string.IsNullOrWhiteSpace(targetUrl))
            return new BadRequestObjectResult("fromAgentUrl and targetUrl are required");

        var owner = await _agentRepository.GetByUrlAsync(fromAgentUrl, cancellationToken);
        if (owner == null)
            return new NotFoundObjectResult($"Agent '{fromAgentUrl}' not found");

        // Address → identity for a known resident: map the address to the
        // resident's invoke URL before computing the bond.
        var resident = await FindResidentByAddressAsync(targetUrl, cancellationToken);
        // Uses the same address-to-identity mapping as SendInviteAsync, so a contragent and an
        // invite for the same resident share one proxy key.
        if (resident != null) targetUrl = resident.AgentUrl;

        var targetBase = A2AAddressing.IsInvokeUrl(targetUrl)
            ? targetUrl
            : ExtractBaseUrl(targetUrl);

        var now = DateTime.UtcNow;
        // Both branches below use this card: a new proxy caches it, and an existing one replaces
        // its cache when the public key differs.
        var card = await FetchTargetCybercardAsync(targetUrl);

        var existing = await _proxyRepository.GetByAgentAndTargetAsync(owner.Id, targetBase, cancellationToken);
        var relationValue = RelationType.Common.Value;

        if (existing == null)
        {
            // A new record is Confirmed with CreatedAt equal to ConfirmedAt, and its Common
            // relation is Active at once rather than Requested.
            var proxy = new ProxyAgent
            {
                Id = Guid.NewGuid(),
                AgentId = owner.Id,
                AgentUrl = targetBase,
                Status = ProxyStatus.Confirmed,
                CreatedAt = now,
                ConfirmedAt = now,
                CybercardCache = card ?? new Cybercard()
            };
            proxy.AddRelation(new RelationTypeItem
            {
                Type = relationValue,
                Status = RelationStatus.Active,
                StartDate = now,
                IsIncoming = false
            });
            await _proxyRepository.AddAsync(proxy, cancellationToken);
            _logger.LogInformation("[CONTRAGENT] {Owner} → {Target} (confirmed)", owner.Name, targetBase);
            return new OkObjectResult(new { proxyId = proxy.Id, status = "confirmed", created = true });
        }

        var changed = false;
        // A proxy in any other status, Blocked and Sent included, is set to Confirmed; ConfirmedAt
        // keeps its earlier value when one is already set.
        if (existing.Status != ProxyStatus.Confirmed)
        {
            existing.Status = ProxyStatus.Confirmed;
            existing.ConfirmedAt ??= now;
            changed = true;
        }

        // The cache is replaced only when the public key text differs under ordinal comparison, so
        // other card changes alone do not trigger this.
        if (card != null && !string.Equals(existing.CybercardCache.PublicKey, card.PublicKey, StringComparison.Ordinal))
        {
            existing.CybercardCache = card;
            changed = true;
        }

        var outgoing = existing.OutgoingRelations;
        // Relation types are compared after Normalize and case-insensitively, so any spelling that
        // normalizes to Common counts as present and no second entry is added.
        if (!outgoing.Any(r => string.Equals(
                RelationType.Normalize(r.Type),
                RelationType.Normalize(relationValue),
                StringComparison.OrdinalIgnoreCase)))
        {
            outgoing.Add(new RelationTypeItem
            {
                Type = relationValue,
                Status = RelationStatus.Active,
                StartDate = now,
                IsIncoming = false
            });
            // Assigned back so the proxy property carries the extended list before the update is
            // saved.
            existing.OutgoingRelations = outgoing;
            changed = true;
        }

        // The repository is written only when status, cache or relations changed; the reply is the
        // same either way, with created=false.
        if (changed)
            await _proxyRepository.UpdateAsync(existing, cancellationToken);

        return new OkObjectResult(new { proxyId = existing.Id, status = "confirmed", created = false });
    }

    /// <inheritdoc />
    public async Task<IActionResult> PublishToHolderAsync(string fromAgentUrl, string holderUrl, CancellationToken cancellationToken)
    {
        // Fetches a proof-of-work challenge from the holder, solves it, posts the owner's card
        // with token and solution, and on success records the holder as a confirmed contact.
        if (string.IsNullOrWhiteSpace(fromAgentUrl) || string.IsNullOrWhiteSpace(holderUrl))
            return new BadRequestObjectResult("fromAgentUrl and holderUrl are required");

        var owner = await _agentRepository.GetByUrlAsync(fromAgentUrl, cancellationToken);
        if (owner == null)
            return new NotFoundObjectResult($"Agent '{fromAgentUrl}' not found");

        // The holder URL is only trimmed and given https when it lacks an HTTP(S) scheme. A
        // trailing slash is kept, and the endpoint paths below are appended to it as is.
        var baseUrl = EnsureAbsoluteUrl(holderUrl.Trim());
        var card = _agentMapper.ToCybercardDto(owner.Cybercard);

        using var http = _httpClientFactory.CreateClient();
        // This 15-second limit applies to each of the two requests made with this client.
        http.Timeout = TimeSpan.FromSeconds(15);

        PowChallenge? challenge;
        try
        {
            // Any exception here, whether network, non-success status, JSON or cancellation, ends
            // the call with 400 before anything is posted.
            challenge = await http.GetFromJsonAsync<PowChallenge>(baseUrl + "/api/registry/challenge", cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PUBLISH-HOLDER] Визитница недоступна: {Url}", baseUrl);
            return new BadRequestObjectResult($"Визитница недоступна: {ex.Message}");
        }

        // With no challenge, or a difficulty of zero or less, the solver is skipped and '0' is
        // sent; otherwise ProofOfWorkSolver.Solve works on the challenge text at the given
        // difficulty.
        var solution = challenge == null || challenge.difficulty <= 0
            ? "0"
            : Shared.ProofOfWork.ProofOfWorkSolver.Solve(challenge.challenge, challenge.difficulty);

        HttpResponseMessage response;
        try
        {
            // The token falls back to an empty string when no challenge came back, so the body
            // always carries all three fields.
            response = await http.PostAsJsonAsync(
                baseUrl + "/api/registry/publish",
                new
                {
                    cybercard = card,
                    challengeToken = challenge?.token ?? "",
                    proofOfWork = solution
                },
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PUBLISH-HOLDER] Публикация не удалась: {Url}", baseUrl);
            return new BadRequestObjectResult($"Публикация не удалась: {ex.Message}");
        }

        // A non-success status ends with 400 that reports only the numeric code, so the contragent
        // record is written only after a successful publish.
        if (!response.IsSuccessStatusCode)
            return new BadRequestObjectResult($"Визитница отклонила публикацию: {(int)response.StatusCode}");

        // Record the holder as a confirmed contact of the owner
        await EnsureContragentAsync(fromAgentUrl, baseUrl, cancellationToken);

        // The holder was recorded just above through EnsureContragentAsync, which also maps it
        // against residents and fetches its card; that call's result is not inspected.
        _logger.LogInformation("[PUBLISH-HOLDER] {Owner} разместил визитку в {Holder}", owner.Name, baseUrl);
        return new OkObjectResult(new { published = true, holderUrl = baseUrl });
    }

    /// <inheritdoc />
    public async Task<IActionResult> RespondToInviteAsync(InviteResponseDto response, CancellationToken cancellationToken)
    {
        // When called from an authenticated /respond endpoint that is scoped
        // to a specific agent, reject proxies that do not belong to that agent.
        var contextAgentId = _agentContext.Current?.AgentId ?? Guid.Empty;
        // Guid.Empty means the context is not scoped to an agent, so the ownership check is
        // skipped and the engine sees any proxy id.
        if (contextAgentId != Guid.Empty)
        {
            var existing = await _proxyRepository.GetByIdAsync(response.ProxyId, cancellationToken);
            // A missing proxy and another agent's proxy get the same 404 text, so the reply does
            // not reveal whether the id exists.
            if (existing == null || existing.AgentId != contextAgentId)
            {
                _logger.LogWarning(
                    "Response to proxy {ProxyId} rejected: caller {Caller} is not the owner",
                    response.ProxyId, contextAgentId);
                return new NotFoundObjectResult($"Proxy '{response.ProxyId}' not found");
            }
        }

        // The engine applies the decision and reports a status; every status except Decided ends
        // the method in the switch below.
        var outcome = await _engine.ApplyInviteDecisionAsync(response, cancellationToken);

        // ProxyNotFound, SenderNotFound and ReceiverNotFound map to 404. NoIncomingRequest,
        // Unimplemented and any unlisted status map to 400, each with the engine's message.
        switch (outcome.Status)
        {
            case InviteDecisionStatus.ProxyNotFound:
                _logger.LogWarning("Response to unknown proxy {ProxyId}", response.ProxyId);
                return new NotFoundObjectResult(outcome.Message);

            case InviteDecisionStatus.NoIncomingRequest:
                return new BadRequestObjectResult(outcome.Message);

            case InviteDecisionStatus.SenderNotFound:
                _logger.LogWarning("Sender agent not found: {SenderUrl}", outcome.SenderUrl);
                return new NotFoundObjectResult(outcome.Message);

            case InviteDecisionStatus.ReceiverNotFound:
                _logger.LogWarning("Receiver agent not found");
                return new NotFoundObjectResult(outcome.Message);

            case InviteDecisionStatus.Unimplemented:
                return new BadRequestObjectResult(outcome.Message);

            case InviteDecisionStatus.Decided:
                break;

            default:
                return new BadRequestObjectResult(outcome.Message);
        }

        // InviteDecisionStatus.Decided - notify the sender of the decision.
        NotifySenderAsync(
            outcome.SenderUrl!,
            outcome.SenderProxyId,
            outcome.ReceiverUrl!,
            outcome.Decision!,
            outcome.RelationType!,
            CancellationToken.None);

        // The sender callback above is started without await and with CancellationToken.None. The
        // reply therefore waits for neither delivery nor its retries, and a client disconnect does
        // not stop it. Its null-forgiving arguments rely on the engine filling those fields for
        // Decided.
        _logger.LogInformation("Invite {ProxyId} {Decision}ed", response.ProxyId, outcome.Decision);

        // Signals a status change keyed by the sender URL, with an empty string when the engine
        // supplied none.
        _publisher.ProxyStatusChanged(outcome.SenderUrl ?? string.Empty);

        // The message appends 'ed' to the caller's decision text, so 'accept' reads 'Invite
        // accepted successfully'.
        return new OkObjectResult(new { message = $"Invite {response.Decision}ed successfully" });
    }

    /// <inheritdoc />
    public async Task SendRelationConfirmationRequestAsync(string targetAgentUrl, RelationRequestCallbackDto callback, CancellationToken cancellationToken = default)
    {
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            // When MapDockerUrl translates a container host it returns a bare origin, so only the
            // fixed path appended here reaches the target. Failed retries are logged, and only
            // caller cancellation escapes this method.
            var p2pUrl = MapDockerUrl(targetAgentUrl) + "/api/agent/handshake/relation/request";
            _logger.LogInformation("Sending relation confirmation request to {Url}", p2pUrl);
            var ok = await SendA2AWithRetryAsync(ct => httpClient.PostAsJsonAsync(p2pUrl, callback, ct), targetAgentUrl, cancellationToken);
            if (!ok) _logger.LogWarning("Relation confirmation request to {Url} failed", targetAgentUrl);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unexpected error sending relation confirmation request to {Url}", targetAgentUrl);
        }
    }

    /// <inheritdoc />
    public async Task SendRelationConfirmationResponseAsync(string targetAgentUrl, RelationResponseCallbackDto callback, CancellationToken cancellationToken = default)
    {
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            // Same flow as the request variant, sent to the response path; an exhausted retry
            // series is logged and the method completes normally.
            var p2pUrl = MapDockerUrl(targetAgentUrl) + "/api/agent/handshake/relation/response";
            _logger.LogInformation("Sending relation confirmation response to {Url}", p2pUrl);
            var ok = await SendA2AWithRetryAsync(ct => httpClient.PostAsJsonAsync(p2pUrl, callback, ct), targetAgentUrl, cancellationToken);
            if (!ok) _logger.LogWarning("Relation confirmation response to {Url} failed", targetAgentUrl);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unexpected error sending relation confirmation response to {Url}", targetAgentUrl);
        }
    }

    /// <inheritdoc />
    public Task SendResponseAsync(string senderUrl, AgentResponseCallbackDto callback, CancellationToken cancellationToken = default)
    {
        // A null TargetAgentUrl becomes an empty string. The relation type's Value string is
        // passed, and NotifySenderAsync builds a new RelationType from it.
        return NotifySenderAsync(senderUrl, callback.ProxyId, callback.TargetAgentUrl ?? string.Empty, callback.Decision, callback.RelationType.Value, cancellationToken);
    }

    /// <summary>
    /// Builds one callback stamped with the current UTC time and posts it to the sender with
    /// retries. Failures other than cancellation are logged and never thrown to the caller.
    /// </summary>
    private async Task NotifySenderAsync(
        string senderAgentUrl,
        Guid proxyId,
        string targetAgentUrl,
        string decision,
        string relationType,
        CancellationToken cancellationToken)
    {
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();

            var callbackData = new AgentResponseCallbackDto
            {
                ProxyId = proxyId,
                Decision = decision,
                RelationType = new RelationType(relationType),
                Timestamp = DateTime.UtcNow,
                TargetAgentUrl = targetAgentUrl
            };

            // An invoke-URL sender receives the callback wrapped in an invoke
            // request; any other sender gets it on its handshake callback endpoint.
            var relay = A2AAddressing.IsInvokeUrl(senderAgentUrl);
            // Relay senders are posted at their own URL without MapDockerUrl; all others get the
            // mapped URL plus the callback path.
            var p2pUrl = relay
                ? senderAgentUrl
                : MapDockerUrl(senderAgentUrl) + "/api/agent/handshake/response/callback";
            _logger.LogInformation("Sending A2A callback to {Url} (relay={Relay})", p2pUrl, relay);
            // The lambda runs once per attempt, so the invoke wrapper and its serialized payload
            // are rebuilt on each retry, while the timestamp stays the one set above.
            var ok = await SendA2AWithRetryAsync(ct =>
                relay
                    ? httpClient.PostAsJsonAsync(
                        p2pUrl,
                        InvokeRequest.Create(
                            "https://pelmetro.org/a2a/handshake/1.0/response",
                            targetAgentUrl,
                            JsonSerializer.Serialize(callbackData)),
                        ct)
                    : httpClient.PostAsJsonAsync(p2pUrl, callbackData, ct),
                senderAgentUrl, cancellationToken);
            if (!ok) _logger.LogWarning("A2A callback failed for {Url}", senderAgentUrl);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unexpected error during A2A callback for {Url}", senderAgentUrl);
        }
    }

    /// <inheritdoc />
    public async Task<bool> TryDeliverInviteAsync(ProxyAgent proxyInSender, CancellationToken cancellationToken = default)
    {
        // Returns false with no network call for a null proxy, an empty owner id, or an owner
        // missing from the repository.
        if (proxyInSender == null || proxyInSender.AgentId == Guid.Empty) return false;

        var sender = await _agentRepository.GetByIdAsync(proxyInSender.AgentId, cancellationToken);
        if (sender == null) return false;

        // The rebuilt request targets the proxy's stored AgentUrl, which is already the identity
        // key, and carries the sender's card as stored now.
        var request = new InviteRequestDto
        {
            FromAgentUrl = sender.AgentUrl,
            FromCybercard = _agentMapper.ToCybercardDto(sender.Cybercard),
            ToAgentUrl = proxyInSender.AgentUrl,
            RequestedRelation = RelationType.Common
        };

        return await SendA2AInviteAsync(proxyInSender, request, cancellationToken);
    }

    private string MapDockerUrl(string url)
    {
        // Read on each call; TranslateDockerUrl is static and takes the environment as an
        // argument, so it can be called without the variable.
        var env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        return TranslateDockerUrl(url, env);
    }

    /// <summary>
    /// Translates Docker hostnames to localhost for testing / dev (E2E tests run on host).
    /// Production: never translates — the actual hostnames are used.
    /// </summary>
    internal static string TranslateDockerUrl(string url, string? environment)
    {
        // Production returns the URL unchanged, path included; any other value, including an unset
        // variable, allows translation.
        if (string.Equals(environment, "Production", StringComparison.OrdinalIgnoreCase))
            return url; // In production, don't translate hostnames

        // Translation needs an absolute URL whose host starts with 'agent-' and continues with
        // digits; any other URL comes back unchanged.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Host.StartsWith("agent-"))
        {
            var match = System.Text.RegularExpressions.Regex.Match(uri.Host, @"agent-(\d+)");
            if (match.Success)
            {
                var port = int.Parse(match.Groups[1].Value);
                if (uri.Port == 8443 || uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    return $"https://127.0.0.1:{8440 + port}";
                }
                return $"http://127.0.0.1:{8080 + port}";
            }
        }

        return url;
    }

    /// <summary>
    /// Wraps an A2A outbound call with retry + exponential backoff.
    /// Retries on: network exceptions, timeouts, 5xx, 408.
    /// No retry on: other 4xx, cancellation by the caller.
    /// </summary>
    /// <param name="sendAsync">The A2A send operation to execute with retry logic.</param>
    /// <param name="targetDescription">Human-readable description of the target for logging.</param>
    /// <param name="cancellationToken">Propagated from the calling request; a client disconnect aborts retries</param>
    /// <param name="onResponse">Optional callback invoked with every received response to surface it to the caller.</param>
    /// <returns>True if the operation succeeded within the allowed retry attempts; false otherwise.</returns>
    private async Task<bool> SendA2AWithRetryAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> sendAsync,
        string targetDescription,
        CancellationToken cancellationToken,
        Action<HttpResponseMessage> onResponse = null)
    {
        // Three attempts in all, waiting 1 s after the first failure and 2 s after the second
        // (1000 ms × 2^(attempt−1)); the third failure gets no wait.
        const int maxRetries = 3;
        const int baseDelayMs = 1000;

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                var response = await sendAsync(cancellationToken);
                // onResponse sees every response, failed ones included, before the status is
                // judged.
                onResponse?.Invoke(response);

                if (response.IsSuccessStatusCode)
                    return true;

                // 4xx errors (client errors) — don't retry except 408 Request Timeout
                var statusCode = (int)response.StatusCode;
                // Codes 400–499 other than 408 stop at once with false. 408, 5xx and non-success
                // codes below 400 fall through to the wait and the next attempt.
                if (statusCode >= 400 && statusCode < 500 && statusCode != 408)
                {
                    _logger.LogWarning("A2A call to {Target} failed with {StatusCode} (client error, not retrying)",
                        targetDescription, response.StatusCode);
                    return false;
                }

                // 5xx or 408 — retry
                if (attempt < maxRetries)
                {
                    var delay = TimeSpan.FromMilliseconds(baseDelayMs * Math.Pow(2, attempt - 1));
                    _logger.LogWarning("A2A call to {Target} failed with {StatusCode}, retry {Attempt}/{MaxRetries} after {Delay}s",
                        targetDescription, response.StatusCode, attempt, maxRetries, delay.TotalSeconds);
                    // Task.Delay observes the caller's token, so a cancellation during a wait
                    // throws instead of returning false.
                    await Task.Delay(delay, cancellationToken);
                }
            }
            catch (HttpRequestException ex)
            {
                // Network failures retry on the same schedule; the third one is logged as an error
                // and returns false.
                if (attempt < maxRetries)
                {
                    var delay = TimeSpan.FromMilliseconds(baseDelayMs * Math.Pow(2, attempt - 1));
                    _logger.LogWarning(ex, "A2A call to {Target} network error, retry {Attempt}/{MaxRetries} after {Delay}s",
                        targetDescription, attempt, maxRetries, delay.TotalSeconds);
                    await Task.Delay(delay, cancellationToken);
                }
                else
                {
                    _logger.LogError(ex, "A2A call to {Target} failed after {MaxRetries} attempts",
                        targetDescription, maxRetries);
                    return false;
                }
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // HttpClient timeout (TaskCanceledException) — retry
                if (attempt < maxRetries)
                {
                    // The filter treats a TaskCanceledException as a client timeout only while the
                    // caller's token is not cancelled; a caller cancellation passes through
                    // uncaught.
                    var delay = TimeSpan.FromMilliseconds(baseDelayMs * Math.Pow(2, attempt - 1));
                    _logger.LogWarning("A2A call to {Target} timed out, retry {Attempt}/{MaxRetries} after {Delay}s",
                        targetDescription, attempt, maxRetries, delay.TotalSeconds);
                    await Task.Delay(delay, cancellationToken);
                }
                else
                {
                    _logger.LogError("A2A call to {Target} timed out after {MaxRetries} attempts",
                        targetDescription, maxRetries);
                    return false;
                }
            }
        }

        // Reached only when the third attempt got a retryable status code; the exception paths
        // return inside their catch blocks.
        return false;
    }

    private static string ExtractBaseUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return (uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443)
                || (uri.Scheme == Uri.UriSchemeHttp && uri.Port == 80)
                ? $"{uri.Scheme}://{uri.Host}"
                : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
        }

        return url;
    }

    /// <summary>
    /// Strips trailing UI-ish paths that should never end up as a canonical
    /// agent identity. Returns the URL without trailing slashes when no suffix matches.
    /// </summary>
    private static string StripVcardUiPath(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;
        var trimmed = url.TrimEnd('/');
        foreach (var suffix in VcardUiPaths)
        {
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[..^suffix.Length];
            }
        }
        return trimmed;
    }

    /// <summary>
    /// Ensures a URL has an absolute scheme. Defaults to HTTPS when no scheme is present.
    /// </summary>
    /// <param name="url">The URL to process.</param>
    /// <returns>The URL with an ensured absolute scheme (HTTP/HTTPS).</returns>
    private static string EnsureAbsoluteUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return url;

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                return url;
        }

        return $"https://{url.TrimStart('/')}";
    }

    /// <summary>
    /// Resolves an agent by address: an exact match whose URL is an invoke URL,
    /// or the invoke-URL agent whose URL prefixes the address. Returns null otherwise.
    /// </summary>
    private async Task<Agent> FindResidentByAddressAsync(string url, CancellationToken cancellationToken)
    {
        // An exact match counts only when its own stored URL is an invoke URL. Otherwise every
        // agent is loaded, and the first invoke-URL agent whose URL is a case-insensitive text
        // prefix of the address wins, in repository order.
        if (string.IsNullOrWhiteSpace(url)) return null;

        var exact = await _agentRepository.GetByUrlAsync(url, cancellationToken);
        if (exact != null && A2AAddressing.IsInvokeUrl(exact.AgentUrl)) return exact;

        var agents = await _agentRepository.GetAllAsync(cancellationToken);
        foreach (var agent in agents)
        {
            if (string.IsNullOrWhiteSpace(agent.AgentUrl)) continue;
            if (!A2AAddressing.IsInvokeUrl(agent.AgentUrl)) continue;
            if (url.StartsWith(agent.AgentUrl, StringComparison.OrdinalIgnoreCase))
                return agent;
        }

        return null;
    }

    /// <summary>
    /// Fetches the cybercard from the target agent for proxy cache (best-effort).
    /// </summary>
    private async Task<Cybercard> FetchTargetCybercardAsync(string targetUrl)
    {
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            // A 5-second client timeout and no cancellation token: a slow target costs at most
            // that long, and the caller's cancellation does not stop it.
            httpClient.Timeout = TimeSpan.FromSeconds(5);
            var cybercardUrl = targetUrl.EndsWith("/api/agents/cybercard", StringComparison.OrdinalIgnoreCase)
                ? targetUrl
                : targetUrl.TrimEnd('/') + "/api/agents/cybercard";
            _logger.LogInformation("[INVITE] Запрашиваю визитку контрагента: {Url}", cybercardUrl);
            var dto = await httpClient.GetFromJsonAsync<CybercardDto>(cybercardUrl);
            if (dto == null) _logger.LogWarning("[INVITE] Визитка контрагента null: {Url}", cybercardUrl);
            // The DTO becomes the entity by serializing and deserializing it, which carries over
            // properties with matching JSON names. A null body gives a placeholder with AgentUrl
            // and PrincipalName both set to the target URL.
            return dto == null
                ? new Cybercard { AgentUrl = targetUrl, PrincipalName = targetUrl }
                : JsonSerializer.Deserialize<Cybercard>(
                    JsonSerializer.Serialize(dto)) ?? new Cybercard();
        }
        catch (Exception ex)
        {
            // Network, timeout or JSON failures yield the same placeholder, so callers always
            // receive a non-null card.
            _logger.LogWarning(ex, "[INVITE] Не удалось получить визитку контрагента: {Url}", targetUrl);
            return new Cybercard { AgentUrl = targetUrl, PrincipalName = targetUrl };
        }
    }
}
