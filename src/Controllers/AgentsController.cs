/*
 * Serves the agent HTTP API under api/agents: lookups by id, URL and DID, a paged list,
 * registration and first-run setup, password and recovery-code upkeep, profile and cybercard
 * edits, address change, mode switching, relocation to and from a hub, DDO reads, and archive
 * export and import. Most actions load the agent through the repository, answer 404 when it is
 * absent, change the entity, and persist it with AddAsync or UpdateAsync. After a card is changed,
 * the cybercard is re-signed with the stored private key whenever that key passes
 * IsValidPrivateKey. Presence fields come from the peer presence provider, and each stored agent
 * column is the fallback when the provider gives nothing. The hosting options change behaviour: a
 * hosted instance limits the list to the agent in the request context and refuses setup and URL
 * change.
 */
using System.Security.Cryptography;
using System.Text;
using PelmeTro.API.Mappers;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using PelmeTro.Domain.Models;
using PelmeTro.Shared;

namespace PelmeTro.API.Controllers;

/// <summary>
/// REST API controller for managing agents.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Tags("Agents")]
public class AgentsController : ControllerBase
{
    private readonly IAgentRepository _agentRepository;
    private readonly IAgentMapper _agentMapper;
    private readonly ICryptoService _cryptoService;
    private readonly IAuthPort _authPort;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMessageRepository _messageRepository;
    private readonly IExportService _exportService;
    private readonly IImportService _importService;
    /// <summary>
    /// Used only by RefreshStatus, which awaits a probe of one agent before it builds the response.
    /// </summary>
    private readonly PelmeTro.API.Services.AgentStatusMonitor _statusMonitor;
    private readonly ILogger<AgentsController> _logger;
    /// <summary>
    /// Configured BaseUrl, or an empty string when unset; used as the local agent's address in
    /// CreateAgent and as the fallback lookup key in ResolveCurrentAgentAsync.
    /// </summary>
    private readonly string _baseUrl;
    private readonly IAgentOrchestrator _orchestrator;
    private readonly PelmeTro.API.Services.IHubClient _hubClient;
    /// <summary>
    /// Live presence keyed by agent URL; every presence reply in this controller falls back field
    /// by field to the stored agent columns.
    /// </summary>
    private readonly PelmeTro.API.Abstractions.IPeerPresenceProvider _peerPresence;
    /// <summary>
    /// Request-scoped agent context; a null context or a Guid.Empty AgentId is treated as "no agent
    /// resolved" everywhere in this controller.
    /// </summary>
    private readonly IAgentContextAccessor _agentContext;
    private readonly IStringLocalizer<ServerStrings> _localizer;
    /// <summary>
    /// Its Hosted flag scopes GetAll to a single agent and makes CreateAgent and ChangeUri return
    /// 400.
    /// </summary>
    private readonly PelmeTro.AgentHosting.AgentHostingOptions _hosting;
    private readonly IAgentModeProvider _modeProvider;
    private readonly PelmeTro.API.Services.RelocationService _relocation;
    private readonly PelmeTro.API.Services.CounterpartyNotifier _notifier;
    private readonly IProxyRepository _proxyRepository;
    private readonly IProxyMapper _proxyMapper;

    /// <summary>
    /// Every dependency is injected; configuration is read only once here, for BaseUrl, and is not
    /// kept.
    /// </summary>
    public AgentsController(
        IAgentRepository agentRepository,
        IAgentMapper agentMapper,
        ICryptoService cryptoService,
        IAuthPort authPort,
        IHttpClientFactory httpClientFactory,
        IMessageRepository messageRepository,
        IExportService exportService,
        IImportService importService,
        PelmeTro.API.Services.AgentStatusMonitor statusMonitor,
        ILogger<AgentsController> logger,
        IConfiguration configuration,
        IAgentOrchestrator orchestrator,
        PelmeTro.API.Services.IHubClient hubClient,
        PelmeTro.API.Abstractions.IPeerPresenceProvider peerPresence,
        IAgentContextAccessor agentContext,
        IStringLocalizer<ServerStrings> localizer,
        PelmeTro.AgentHosting.AgentHostingOptions hosting,
        IAgentModeProvider modeProvider,
        PelmeTro.API.Services.RelocationService relocation,
        PelmeTro.API.Services.CounterpartyNotifier notifier,
        IProxyRepository proxyRepository,
        IProxyMapper proxyMapper)
    {
        _agentRepository = agentRepository;
        _agentMapper = agentMapper;
        _cryptoService = cryptoService;
        _authPort = authPort;
        _httpClientFactory = httpClientFactory;
        _messageRepository = messageRepository;
        _exportService = exportService;
        _importService = importService;
        _statusMonitor = statusMonitor;
        _logger = logger;
        _baseUrl = (configuration["BaseUrl"] ?? "");
        _orchestrator = orchestrator;
        _hubClient = hubClient;
        _peerPresence = peerPresence;
        _agentContext = agentContext;
        _localizer = localizer;
        _hosting = hosting;
        _modeProvider = modeProvider;
        _relocation = relocation;
        _notifier = notifier;
        _proxyRepository = proxyRepository;
        _proxyMapper = proxyMapper;
    }

    /// <summary>
    /// Gets an agent by ID (view for UI: agent info + unread incoming messages count).
    /// </summary>
    [HttpGet("{id:guid}")]
    [ProducesResponseType(typeof(AgentResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<AgentResponseDto>> GetById(Guid id, CancellationToken cancellationToken)
    {
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            _logger.LogWarning("Agent with ID {AgentId} not found", id);
            return NotFound();
        }

        // Map first, then overwrite the unread count, because the mapper does not fill it from
        // messages.
        var dto = _agentMapper.ToResponseDto(agent);

        var messages = await _messageRepository.GetUnreadByAgentIdAsync(id, cancellationToken);
        // The repository returns unread messages in both directions, and only incoming ones are
        // counted; for example, 3 unread incoming and 2 unread outgoing give 3.
        dto.UnreadMessagesCount = messages.Count(m => m.Direction == MessageDirection.Incoming);

        return Ok(dto);
    }

    /// <summary>
    /// The agent's proxies (its counterparties) with status, cached cybercard and relations.
    /// </summary>
    [HttpGet("{id:guid}/proxies")]
    [ProducesResponseType(typeof(IEnumerable<ProxyResponseDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<IEnumerable<ProxyResponseDto>>> GetProxies(Guid id, CancellationToken cancellationToken)
    {
        // The existence check comes first so that an unknown agent id gives 404 rather than an
        // empty list.
        if (await _agentRepository.GetByIdAsync(id, cancellationToken) is null)
        {
            return NotFound();
        }

        // Offset 0 with int.MaxValue as the limit fetches every proxy of the agent in one call;
        // this endpoint has no paging.
        var proxies = await _proxyRepository.GetByAgentIdAsync(id, 0, int.MaxValue, cancellationToken);
        return Ok(proxies.Select(_proxyMapper.ToResponseDto).ToList());
    }

    /// <summary>
    /// Runtime status of an agent (online/offline from the monitor), without bodies.
    /// </summary>
    [HttpGet("{id:guid}/status")]
    [ProducesResponseType(typeof(AgentStatusResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<AgentStatusResponse>> GetStatus(Guid id, CancellationToken cancellationToken)
    {
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            return NotFound($"Agent with ID '{id}' not found");
        }

        // When presence is null, every field comes from the stored agent; when presence exists but
        // a field is null, only that field falls back.
        var p = await _peerPresence.GetAsync(agent.AgentUrl, cancellationToken);
        return Ok(new AgentStatusResponse
        {
            AgentId = agent.Id,
            IsOnline = p?.IsOnline ?? agent.IsOnline,
            LastSeen = p?.LastSeen ?? agent.LastSeen,
            IsPrincipalOnline = p?.IsPrincipalOnline ?? agent.IsPrincipalOnline,
            PrincipalLastSeen = p?.PrincipalLastSeen ?? agent.PrincipalLastSeen
        });
    }

    /// <summary>
    /// Gets an agent by agent URL (view for UI: agent info without messages).
    /// </summary>
    [HttpGet("by-url")]
    [ProducesResponseType(typeof(AgentResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<AgentResponseDto>> GetByUrl([FromQuery] string url, CancellationToken cancellationToken)
    {
        // The match rules for the query URL are those of the repository; no normalisation is
        // applied here.
        var agent = await _agentRepository.GetByUrlAsync(url, cancellationToken);
        if (agent is null)
        {
            _logger.LogWarning("Agent with URL {AgentUrl} not found", url);
            return NotFound();
        }

        return Ok(_agentMapper.ToResponseDto(agent));
    }

    /// <summary>
    /// Same lookup-and-map shape as by-url, keyed by the DID that Create and CreateAgent derive
    /// from the agent's public key.
    /// </summary>
    [HttpGet("by-did/{did}")]
    [ProducesResponseType(typeof(AgentResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<AgentResponseDto>> GetByDid(string did, CancellationToken cancellationToken)
    {
        var agent = await _agentRepository.GetByDidAsync(did, cancellationToken);
        if (agent is null)
        {
            _logger.LogWarning("Agent with DID {Did} not found", did);
            return NotFound();
        }

        return Ok(_agentMapper.ToResponseDto(agent));
    }

    /// <summary>
    /// Gets all agents with pagination.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(PagedResultDto<AgentResponseDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<PagedResultDto<AgentResponseDto>>> GetAll(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // Validate pagination parameters
        if (page < 1) page = 1;
        // Out-of-range sizes are corrected rather than rejected: pageSize 0 becomes 20 and 500
        // becomes 100, and page 0 becomes 1.
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;

        // The context id decides what a hosted instance may return; with no context this stays
        // Guid.Empty.
        var agentId = _agentContext.Current?.AgentId ?? Guid.Empty;

        // A hosted instance never reaches the global listing below, so its reply holds at most one
        // item.
        if (_hosting.Hosted)
        {
            if (agentId == Guid.Empty)
            {
                // hosted — никогда не отдаём глобальный неотфильтрованный список
                _logger.LogWarning(
                    "GET /api/agents: hosted-режим, но контекст агента не резолвится (Host={Host}) — отдан пустой список (без глобальной выдачи)",
                    Request.Host.Value);
            }

            // The lookup is skipped when no agent is resolved; a context id that matches no stored
            // agent also yields an empty list.
            var self = agentId == Guid.Empty ? null : await _agentRepository.GetByIdAsync(agentId, cancellationToken);

            // Page and PageSize echo the clamped request even though the result is at most one
            // item on a single page.
            return Ok(new PagedResultDto<AgentResponseDto>
            {
                Items = self is not null ? new List<AgentResponseDto>(1) { _agentMapper.ToResponseDto(self) } : new List<AgentResponseDto>(),
                TotalCount = self is not null ? 1 : 0,
                Page = page,
                PageSize = pageSize,
                TotalPages = self is not null ? 1 : 0
            });
        }

        // Every agent is loaded and paging is done in memory, so TotalCount is the full count, not
        // the page length.
        var all = await _agentRepository.GetAllAsync(cancellationToken);
        var totalCount = all.Count;
        // Skip is (page − 1) × pageSize: page 3 of size 20 skips 40 and takes agents 41–60; a page
        // past the end gives an empty list.
        var paged = all.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        var items = paged.Select(_agentMapper.ToResponseDto).ToList();

        // TotalPages rounds up: 41 agents at pageSize 20 gives ceil(2.05) = 3, and 0 agents gives
        // 0.
        var result = new PagedResultDto<AgentResponseDto>
        {
            Items = items,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
        };

        return Ok(result);
    }

    /// <summary>
    /// Creates a new agent (registration).
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(AgentResponseDto), StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<ActionResult<AgentResponseDto>> Create(
        [FromBody] CreateAgentRequestDto request,
        CancellationToken cancellationToken)
    {
        // The URL conflict is checked before any key work, so a duplicate URL returns 409 without
        // generating keys.
        if (await _agentRepository.ExistsByUrlAsync(request.AgentUrl, cancellationToken))
        {
            _logger.LogWarning("Agent with URL {AgentUrl} already exists", request.AgentUrl);
            return Conflict($"Agent with URL '{request.AgentUrl}' already exists");
        }

        var publicKey = request.PublicKey;
        var privateKeyEncrypted = request.PrivateKeyEncrypted;
        var keysGenerated = false;

        // A blank key, one that IsDummyKey flags, or one that is not Base64 causes both the public
        // and the private key from the request to be replaced by a new pair.
        if (string.IsNullOrWhiteSpace(publicKey) || IsDummyKey(publicKey) || !IsValidBase64(publicKey))
        {
            var (pub, priv) = _cryptoService.GenerateKeyPair();
            publicKey = pub;
            privateKeyEncrypted = priv;
            keysGenerated = true;
            _logger.LogInformation("Generated new ECDSA P-256 key pair for agent");
        }

        // The DID is derived from the final public key, so a generated pair gets a fresh DID and a
        // reused caller key maps back to an existing DID.
        var did = DidGenerator.FromPublicKey(publicKey);

        // Registering the same public key twice gives the same DID and therefore 409 here, even
        // when the URL differs.
        if (await _agentRepository.ExistsByDidAsync(did, cancellationToken))
        {
            return Conflict(_localizer["Agents.AlreadyExists"]);
        }

        var id = Guid.NewGuid();
        // CreatedAt and UpdatedAt are both set to the current UTC time at creation.
        var agent = new Agent
        {
            Id = id,
            Name = request.Name,
            AgentUrl = request.AgentUrl,
            Did = did,
            Type = request.Type,
            PublicKey = publicKey,
            PrivateKeyEncrypted = privateKeyEncrypted!,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // Create Cybercard
        var cybercard = new Cybercard
        {
            AgentUrl = agent.AgentUrl,
            Did = did,
            PrincipalName = agent.Name,
            PrincipalType = agent.Type,
            PublicKey = publicKey,
            IssuedAt = DateTime.UtcNow,
            Version = "1.0"
        };

        // The cybercard advertises three relative endpoints, for card, invite and message;
        // CreateAgent adds the same three.
        cybercard.Endpoints.Add(new Endpoint { Name = "cybercard", Uri = "/api/agents/cybercard", Method = "GET" });
        cybercard.Endpoints.Add(new Endpoint { Name = "invite", Uri = "/api/handshake/invite", Method = "POST" });
        cybercard.Endpoints.Add(new Endpoint { Name = "message", Uri = "/api/messages/send", Method = "POST" });

        // Sign cybercard with agent's private key (skip dummy keys)
        if (keysGenerated || IsValidPrivateKey(privateKeyEncrypted))
        {
            // A signing failure is logged and the card is stored unsigned; registration still
            // succeeds.
            try
            {
                _cryptoService.SignCybercard(cybercard, privateKeyEncrypted!);
                _logger.LogInformation("Cybercard signed for agent {AgentUrl}", agent.AgentUrl);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to sign cybercard for {AgentUrl} — using unsigned", agent.AgentUrl);
            }
        }

        // The card is attached before AddAsync so that it is persisted together with the agent.
        agent.Cybercard = cybercard;

        await _agentRepository.AddAsync(agent, cancellationToken);

        _logger.LogInformation("Created new agent with ID {AgentId}, URL {AgentUrl}", agent.Id, agent.AgentUrl);

        // CreatedAtAction builds the Location header from GetById with the new id, and the body is
        // the mapped agent.
        return CreatedAtAction(nameof(GetById), new { id = agent.Id }, _agentMapper.ToResponseDto(agent));
    }

    /// <summary>
    /// Создание локального агента (first-run setup): имя + пароль (+ почта в настройки).
    /// Пара ключей и DID генерируются на сервере; в ответе — токен и одноразовый код восстановления.
    /// В hosted-режиме недоступно.
    /// </summary>
    [HttpPost("create")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(AgentSetupCreateResultDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<ActionResult<AgentSetupCreateResultDto>> CreateAgent(
        [FromBody] AgentSetupCreateRequest request,
        CancellationToken cancellationToken)
    {
        // Hosted instances refuse local setup before any validation or lookup.
        if (_hosting.Hosted)
            return BadRequest("This instance hosts many agents (hub): create agents via POST /api/hub/register-new.");

        if (string.IsNullOrWhiteSpace(request.Name))
            return BadRequest("Name is required");
        // Both empty and short passwords are rejected; "ab" fails, and "abc" passes.
        if (string.IsNullOrWhiteSpace(request.Password) || request.Password.Length < 3)
            return BadRequest("Password must be at least 3 characters");

        // Only one local agent can exist per base URL; running setup a second time with the same
        // BaseUrl returns 409 below.
        var agentUrl = string.IsNullOrWhiteSpace(_baseUrl) ? "http://localhost" : _baseUrl;
        if (await _agentRepository.ExistsByUrlAsync(agentUrl, cancellationToken))
            return Conflict(_localizer["Agents.AlreadyExists"]);

        // Генерация ключей на сервере
        var (publicKey, privateKey) = _cryptoService.GenerateKeyPair();
        // Keys are always generated here, so the DID check guards only against a collision with a
        // stored agent.
        var did = DidGenerator.FromPublicKey(publicKey);
        if (await _agentRepository.ExistsByDidAsync(did, cancellationToken))
            return Conflict(_localizer["Agents.AlreadyExists"]);

        // An unknown or empty type falls back to Person instead of failing the request.
        var type = ResolveRequestType(request.Type);

        // The password is stored only as a salted hash; VerifyPassword reads it back in
        // ChangePassword.
        var passwordHash = HashPassword(request.Password);

        // Код восстановления отдаётся пользователю один раз в ответе; хранится только его хеш.
        var recoveryCode = RecoveryCode.Generate();

        // The agent is created with both the password hash and the recovery-code hash already in
        // place, before it is persisted.
        var agent = new Agent
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            AgentUrl = agentUrl,
            Did = did,
            Type = type,
            PublicKey = publicKey,
            PrivateKeyEncrypted = privateKey,
            PasswordHash = passwordHash,
            RecoveryCodeHash = RecoveryCode.Hash(recoveryCode),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // Cybercard как в Create()
        var cybercard = new Cybercard
        {
            AgentUrl = agentUrl,
            Did = did,
            PrincipalName = request.Name,
            PrincipalType = type,
            PublicKey = publicKey,
            IssuedAt = DateTime.UtcNow,
            Version = "1.0"
        };
        // Same three advertised endpoints as in Create.
        cybercard.Endpoints.Add(new Endpoint { Name = "cybercard", Uri = "/api/agents/cybercard", Method = "GET" });
        cybercard.Endpoints.Add(new Endpoint { Name = "invite", Uri = "/api/handshake/invite", Method = "POST" });
        cybercard.Endpoints.Add(new Endpoint { Name = "message", Uri = "/api/messages/send", Method = "POST" });

        // Unlike Create, signing is attempted unconditionally because the key was just generated;
        // a failure still leaves an unsigned card.
        try
        {
            _cryptoService.SignCybercard(cybercard, privateKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to sign cybercard for {AgentUrl} — using unsigned", agentUrl);
        }

        agent.Cybercard = cybercard;

        // Settings are created only when an email is given; otherwise the agent's Settings are
        // left as constructed.
        if (!string.IsNullOrWhiteSpace(request.Email))
            agent.Settings = new Dictionary<string, string> { ["email"] = request.Email };

        // The agent is persisted before the token is issued, so the token refers to a stored
        // agent.
        await _agentRepository.AddAsync(agent, cancellationToken);

        _logger.LogInformation("Setup: created agent '{Name}' at {Url} (DID {Did})", agent.Name, agentUrl, did);

        // The agent id is passed in "N" format, which is 32 hex digits with no hyphens, together
        // with the URL, name and stored private key.
        var token = _authPort.IssueToken(
            agent.Id.ToString("N"), agent.AgentUrl, agent.Name, agent.PrivateKeyEncrypted);

        // This response is the only place the raw recovery code appears; only RecoveryCode.Hash of
        // it was stored.
        return Ok(new AgentSetupCreateResultDto
        {
            AgentId = agent.Id,
            Name = agent.Name,
            AgentUrl = agent.AgentUrl,
            Did = agent.Did,
            Token = token,
            RecoveryCode = recoveryCode
        });
    }

    /// <summary>
    /// Смена пароля from existing session (требуется старый пароль).
    /// </summary>
    [HttpPost("{id:guid}/change-password")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> ChangePassword(Guid id, [FromBody] ChangePasswordRequest request, CancellationToken cancellationToken)
    {
        // An unknown agent gives 404 before any password field is examined.
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
            return NotFound();

        // Both fields are required before verification is attempted.
        if (string.IsNullOrWhiteSpace(request.OldPassword) || string.IsNullOrWhiteSpace(request.NewPassword))
            return BadRequest("Old and new passwords are required");

        // The old password is checked before the new one's length, so a wrong old password
        // together with a short new one gives 401, not 400.
        if (!VerifyPassword(request.OldPassword, agent.PasswordHash))
            return Unauthorized("Invalid old password");

        if (request.NewPassword.Length < 3)
            return BadRequest("New password must be at least 3 characters");

        // A fresh salted hash replaces the stored one, so hashes in the older SHA-256 format are
        // upgraded on the first successful change.
        agent.PasswordHash = HashPassword(request.NewPassword);
        agent.UpdatedAt = DateTime.UtcNow;
        await _agentRepository.UpdateAsync(agent, cancellationToken);

        _logger.LogInformation("Password changed for agent {AgentId}", agent.Id);
        return Ok();
    }

    /// <summary>
    /// Перевыпускает одноразовый код восстановления доступа: сырой код отдаётся
    /// пользователю один раз, хранится только его хеш.
    /// </summary>
    [HttpPost("{id:guid}/recovery-code")]
    [ProducesResponseType(typeof(RecoveryCodeResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<RecoveryCodeResponse>> RegenerateRecoveryCode(Guid id, CancellationToken cancellationToken)
    {
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
            return NotFound();

        // Generate and store the hash in one step, which overwrites the previous hash, so only the
        // newest code's hash remains on the agent.
        var code = RecoveryCode.Generate();
        agent.RecoveryCodeHash = RecoveryCode.Hash(code);
        agent.UpdatedAt = DateTime.UtcNow;
        await _agentRepository.UpdateAsync(agent, cancellationToken);

        _logger.LogInformation("Recovery code regenerated for agent {AgentId}", agent.Id);
        // The raw code is returned once and is not kept anywhere by this action.
        return Ok(new RecoveryCodeResponse { RecoveryCode = code });
    }

    /// <summary>
    /// Updates an existing agent.
    /// </summary>
    [HttpPut("{id:guid}")]
    [ProducesResponseType(typeof(AgentResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<AgentResponseDto>> Update(
        Guid id,
        [FromBody] UpdateAgentRequestDto request,
        CancellationToken cancellationToken)
    {
        // The 404 comes before any validation of the request body.
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            return NotFound();
        }

        // The public key is bound to the stored private key and the DID: it is not replaced.
        if (!string.IsNullOrWhiteSpace(request.PublicKey) && request.PublicKey != agent.PublicKey)
            return BadRequest("PublicKey does not match the agent's key pair");

        // Name, Type and WebsiteUrl are overwritten unconditionally, so a null WebsiteUrl in the
        // request clears the stored one.
        agent.Name = request.Name;
        agent.Type = request.Type;
        if (!string.IsNullOrWhiteSpace(request.PublicKey))
            agent.PublicKey = request.PublicKey;
        agent.WebsiteUrl = request.WebsiteUrl;
        agent.UpdatedAt = DateTime.UtcNow;

        // Cybercard properties are only set, never removed: omitted, empty or empty-list fields
        // keep their previous values, and none can be cleared through this action.
        var cybercard = agent.Cybercard;
        if (!string.IsNullOrWhiteSpace(request.ShortName))
            cybercard.SetProperty("shortName", request.ShortName);
        if (!string.IsNullOrWhiteSpace(request.Description))
            cybercard.SetProperty("description", request.Description);
        if (request.Competencies is { Count: > 0 })
            cybercard.SetProperty("competencies", request.Competencies);
        if (request.Services is { Count: > 0 })
            cybercard.SetProperty("services", request.Services);
        if (!string.IsNullOrWhiteSpace(request.AvatarFull))
            cybercard.SetProperty("avatarFull", request.AvatarFull);
        if (!string.IsNullOrWhiteSpace(request.AvatarThumb))
            cybercard.SetProperty("avatarThumb", request.AvatarThumb);
        // HasValue rather than truthiness is tested, so an explicit false is written too.
        if (request.AvatarIsLandscape.HasValue)
            cybercard.SetProperty("avatarIsLandscape", request.AvatarIsLandscape.Value);
        // The card's principal name follows the agent name so that both stay equal.
        cybercard.PrincipalName = request.Name;

        // Re-signing happens after all property changes so that the signature covers the updated
        // card; an invalid or dummy key leaves the old signature in place.
        if (IsValidPrivateKey(agent.PrivateKeyEncrypted))
        {
            try
            {
                _cryptoService.SignCybercard(cybercard, agent.PrivateKeyEncrypted);
                _logger.LogInformation("Cybercard re-signed after update for agent {AgentUrl}", agent.AgentUrl);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to re-sign cybercard for {AgentUrl} — leaving as-is", agent.AgentUrl);
            }
        }

        // The card is reassigned before saving so that the modified card is what UpdateAsync
        // persists.
        agent.Cybercard = cybercard;

        // A single save writes both the agent fields and the re-signed card.
        await _agentRepository.UpdateAsync(agent, cancellationToken);

        return Ok(_agentMapper.ToResponseDto(agent));
    }

    /// <summary>
    /// Updates the agent's cybercard (humanLayer: person/org).
    /// On update, the cybercard is re-signed with the stored PrivateKeyEncrypted.
    /// </summary>
    [HttpPut("{id:guid}/cybercard")]
    [ProducesResponseType(typeof(CybercardDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<CybercardDto>> UpdateCybercard(
        Guid id,
        [FromBody] UpdateCybercardRequest request,
        CancellationToken cancellationToken)
    {
        // An unknown agent gives 404 before the request body is used.
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            return NotFound();
        }

        var cybercard = agent.Cybercard;

        // With no humanLayer the card content is unchanged, but the name sync and re-signing below
        // still run.
        if (request.HumanLayer is not null)
        {
            _agentMapper.ApplyHumanLayer(cybercard, request.HumanLayer);
        }

        // PrincipalName is reset from the agent's name, so the card's name cannot drift from the
        // agent record through this endpoint.
        cybercard.PrincipalName = agent.Name;

        // Re-sign after modification
        if (IsValidPrivateKey(agent.PrivateKeyEncrypted))
        {
            try
            {
                _cryptoService.SignCybercard(cybercard, agent.PrivateKeyEncrypted);
                _logger.LogInformation("Cybercard re-signed after update for agent {AgentUrl}", agent.AgentUrl);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to re-sign cybercard for {AgentUrl} — leaving as-is", agent.AgentUrl);
            }
        }

        agent.Cybercard = cybercard;
        // UpdatedAt is bumped even when only the name sync and re-signing happened.
        agent.UpdatedAt = DateTime.UtcNow;

        await _agentRepository.UpdateAsync(agent, cancellationToken);

        // The response maps the stored card after the save, not the request.
        return Ok(_agentMapper.ToCybercardDto(agent.Cybercard));
    }

    /// <summary>
    /// Смена URL агента: обновляет AgentUrl и URL в cybercard, переопубликует DDO
    /// и оповещает контрагентов о новом адресе. Для резидента хаба недоступно.
    /// </summary>
    [HttpPost("{id:guid}/change-uri")]
    [ProducesResponseType(typeof(AgentResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<AgentResponseDto>> ChangeUri(
        Guid id,
        [FromBody] ChangeUriRequestDto request,
        CancellationToken cancellationToken)
    {
        // The agent is loaded through GetExportDataAsync here, not GetByIdAsync as in most
        // actions.
        var agent = await _agentRepository.GetExportDataAsync(id, cancellationToken);
        if (agent is null)
        {
            return NotFound();
        }

        // Адрес резидента управляется хабом.
        if (_hosting.Hosted)
        {
            // The hosted check runs after the lookup, so an unknown id still gives 404 on a hosted
            // instance.
            return BadRequest("Резидент хаба: адрес управляется хабом — смена URL недоступна.");
        }

        if (!Uri.TryCreate(request.NewAgentUrl, UriKind.Absolute, out var probedUri)
            || (probedUri.Scheme != Uri.UriSchemeHttp && probedUri.Scheme != Uri.UriSchemeHttps))
        {
            return BadRequest("NewAgentUrl должен быть абсолютным URL (http/https).");
        }

        var oldUrl = agent.AgentUrl;
        // The comparison is exact and case-sensitive; a URL that differs only in letter case
        // counts as a change.
        if (oldUrl == request.NewAgentUrl)
        {
            return BadRequest("New URL is the same as current URL");
        }

        // The new URL must not belong to any stored agent.
        if (await _agentRepository.ExistsByUrlAsync(request.NewAgentUrl, cancellationToken))
        {
            return Conflict($"Agent with URL '{request.NewAgentUrl}' already exists");
        }

        // The URL is changed on both the agent and its cybercard, and the card is re-signed only
        // when the stored key passes IsValidPrivateKey.
        agent.AgentUrl = request.NewAgentUrl;
        var cybercard = agent.Cybercard;
        cybercard.AgentUrl = request.NewAgentUrl;
        if (IsValidPrivateKey(agent.PrivateKeyEncrypted))
            _cryptoService.SignCybercard(cybercard, agent.PrivateKeyEncrypted);
        agent.Cybercard = cybercard;
        agent.UpdatedAt = DateTime.UtcNow;

        // The agent is saved before the DDO is republished and counterparties are notified, so
        // both steps run after the new URL is stored.
        await _agentRepository.UpdateAsync(agent, cancellationToken);

        // Переопубликация DDO с новым URL.
        if (!string.IsNullOrWhiteSpace(agent.Did))
        {
            // An agent without a DID skips republishing, but its counterparties are still
            // notified.
            await _orchestrator.PublishDdoAsync(agent.Did, cancellationToken);
        }

        // Оповещаем контрагентов о смене адреса.
        await _notifier.NotifyAddressChangedAsync(agent.Id, oldUrl, request.NewAgentUrl, cancellationToken);

        return Ok(_agentMapper.ToResponseDto(agent));
    }

    /// <summary>
    /// Deletes an agent.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        // Deletion needs the loaded entity; an unknown id is logged and returns 404.
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            _logger.LogWarning("Agent with ID {AgentId} not found", id);
            return NotFound();
        }

        await _agentRepository.DeleteAsync(agent, cancellationToken);

        _logger.LogInformation("Deleted agent with ID {AgentId}", id);
        return NoContent();
    }

    /// <summary>
    /// Gets the current agent's cybercard (own principal profile, humanLayer person/org)
    /// with runtime status (isOnline/isPrincipalOnline/lastSeen).
    /// Identified by bearer token (agent context). If the context is missing — falls back to
    /// the agent by BaseUrl.
    /// </summary>
    [HttpGet("cybercard")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(CybercardDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<CybercardDto>> GetCurrentCybercard(CancellationToken cancellationToken)
    {
        // Anonymous access is allowed because the agent can be resolved from BaseUrl when no token
        // context exists.
        var agent = await ResolveCurrentAgentAsync(cancellationToken);
        if (agent is null)
        {
            // The message names BaseUrl even when the failed lookup was by context id.
            return NotFound($"Agent with URL '{_baseUrl}' not found");
        }

        // Unlike GetCybercard by id, this card is enriched with runtime presence before it is
        // returned.
        var card = _agentMapper.ToCybercardDto(agent.Cybercard);
        await FillRuntimeAsync(card, agent, cancellationToken);
        return Ok(card);
    }

    /// <summary>
    /// Compact runtime presence of the current agent (lastSeen/principalLastSeen).
    /// </summary>
    [HttpGet("presence")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(PelmeTro.API.Services.AgentPresenceDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<PelmeTro.API.Services.AgentPresenceDto>> GetPresence(CancellationToken cancellationToken)
    {
        var agent = await ResolveCurrentAgentAsync(cancellationToken);
        if (agent is null)
        {
            return NotFound($"Agent with URL '{_baseUrl}' not found");
        }

        // Only the two timestamps are returned, each falling back to the stored value when
        // presence lacks it.
        var p = await _peerPresence.GetAsync(agent.AgentUrl, cancellationToken);
        return Ok(new PelmeTro.API.Services.AgentPresenceDto
        {
            LastSeen = p?.LastSeen ?? agent.LastSeen,
            PrincipalLastSeen = p?.PrincipalLastSeen ?? agent.PrincipalLastSeen
        });
    }

    /// <summary>
    /// Forced status probe of an agent: the status monitor checks the agent synchronously,
    /// so isOnline/lastSeen are updated before the response. agentUrl is a query param.
    /// </summary>
    [HttpPost("refresh-status")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(AgentStatusRefreshDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<AgentStatusRefreshDto>> RefreshStatus([FromQuery] string url, CancellationToken cancellationToken)
    {
        // The agent is found by the exact query URL; a miss returns 404 without probing.
        var agent = await _agentRepository.GetByUrlAsync(url, cancellationToken);
        if (agent is null)
        {
            return NotFound($"Agent with URL '{url}' not found");
        }

        // The repository is passed so that the monitor can persist what it finds; the response
        // below reads the same agent instance after the awaited check.
        await _statusMonitor.CheckAgentAsync(agent, _agentRepository, cancellationToken);

        return Ok(new AgentStatusRefreshDto
        {
            IsOnline = agent.IsOnline,
            IsPrincipalOnline = agent.IsPrincipalOnline,
            LastSeen = agent.LastSeen,
            PrincipalLastSeen = agent.PrincipalLastSeen
        });
    }

    /// <summary>
    /// Переключение режима агента без рестарта: DDO пересобирается и переопубликуется,
    /// режим выставляется в провайдере; в integrated агент регистрируется в хабе,
    /// иначе — снимается с регистрации. Ответ — опубликованный DDO.
    /// </summary>
    [HttpPost("{id:guid}/mode")]
    [ProducesResponseType(typeof(DdoModel), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<DdoModel>> SwitchMode(
        Guid id, [FromBody] SwitchAgentModeRequestDto request, CancellationToken cancellationToken)
    {
        // The mode is validated before the agent lookup, so a bad mode gives 400 even for an
        // unknown id.
        if (request is null || !AgentRuntimeModes.IsKnown(request.Mode))
        {
            return BadRequest("Mode must be 'autonomous' or 'integrated'");
        }

        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            return NotFound($"Agent with ID '{id}' not found");
        }

        // The orchestrator works by DID; a null result, for example for an agent without a DID,
        // gives 404.
        var ddo = await _orchestrator.SwitchModeAsync(agent.Did, request.Mode, cancellationToken);
        if (ddo is null)
        {
            return NotFound($"Agent with ID '{id}' not found or has no DID");
        }

        // The provider's mode is set only after the DDO has been rebuilt and republished
        // successfully.
        _modeProvider.Set(request.Mode);

        // The comparison ignores case; any other known mode, meaning autonomous, takes the
        // unregister branch.
        if (string.Equals(request.Mode, "integrated", StringComparison.OrdinalIgnoreCase))
        {
            // Registration carries the freshly republished DDO together with the agent's DID, URL,
            // name and public key.
            await _hubClient.RegisterAsync(agent.Did, agent.AgentUrl, agent.Name, agent.PublicKey, ddo, cancellationToken);
        }
        else
        {
            await _hubClient.UnregisterAsync(agent.Did, cancellationToken);
        }

        _logger.LogInformation("Agent {AgentId} switched to mode '{Mode}' (DDO republished)", id, request.Mode);
        // The response is the DDO returned by the orchestrator.
        return Ok(ddo);
    }

    /// <summary>
    /// Переезд агента: toHub — в хаб по адресу TargetUrl, fromHub — из хаба на TargetUrl.
    /// При неудаче — 400.
    /// </summary>
    [HttpPost("{id:guid}/relocate")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Relocate(
        Guid id, [FromBody] RelocateRequest request, CancellationToken cancellationToken)
    {
        // A null body and a blank direction share a single 400.
        if (request is null || string.IsNullOrWhiteSpace(request.Direction))
        {
            return BadRequest("direction is required (toHub|fromHub)");
        }

        // Direction matching ignores case, so "TOHUB" and "fromhub" are both accepted.
        var toHub = string.Equals(request.Direction, "toHub", StringComparison.OrdinalIgnoreCase);
        if (!toHub && !string.Equals(request.Direction, "fromHub", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest("direction must be 'toHub' or 'fromHub'");
        }

        // The agent must exist locally for either direction, even though the move to a hub is
        // keyed by id.
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            return NotFound($"Agent with ID '{id}' not found");
        }

        bool ok;
        if (toHub)
        {
            // A move to a hub is passed the local agent id, while a move from a hub is passed the
            // agent's DID.
            ok = await _relocation.RelocateToHubAsync(id, request.TargetUrl, cancellationToken);
        }
        else
        {
            ok = await _relocation.RelocateFromHubAsync(agent.Did, request.TargetUrl, cancellationToken);
        }

        // Any false result becomes 400 with a localized error; this action adds no further detail.
        if (!ok)
        {
            return BadRequest(new { error = _localizer["Agents.RelocationFailed"] });
        }

        _logger.LogInformation("Agent {AgentId} relocated ({Direction})", id, request.Direction);
        return Ok(new { relocated = true, direction = request.Direction });
    }

    /// <summary>
    /// Приём переезжающего агента на принимающем хабе: тело запроса — архив агента.
    /// </summary>
    [HttpPost("import-relocated")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(ImportAgentResultDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<ImportAgentResultDto>> ImportRelocated(CancellationToken cancellationToken)
    {
        // The whole raw request body is buffered in memory as the agent archive; no multipart form
        // is expected here, unlike Import.
        using var ms = new MemoryStream();
        await Request.Body.CopyToAsync(ms, cancellationToken);
        var zipBytes = ms.ToArray();
        // An empty body is rejected before adoption is attempted.
        if (zipBytes.Length == 0)
            return BadRequest(new { error = _localizer["Agents.ImportArchiveMissing"] });

        // A null result means the archive was not adopted and gives 400.
        var agent = await _relocation.AdoptRelocatedAsync(zipBytes, cancellationToken);
        if (agent is null)
            return BadRequest(new { error = _localizer["Agents.RelocationAdoptFailed"] });

        return Ok(ImportAgentResultDto.Ok(agent.Id, agent.Name, agent.AgentUrl));
    }

    /// <summary>
    /// DDO агента. 404 — если DDO ещё не опубликован.
    /// </summary>
    [HttpGet("{id:guid}/ddo")]
    [ProducesResponseType(typeof(DdoModel), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<DdoModel>> GetDdo(Guid id, CancellationToken cancellationToken)
    {
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            return NotFound($"Agent with ID '{id}' not found");
        }

        // Two distinct 404s: an unknown agent, or a known agent whose DDO is null.
        return agent.Ddo is null
            ? NotFound(_localizer["Agents.DdoNotPublished", id])
            : Ok(agent.Ddo);
    }

    /// <summary>
    /// Gets an agent's cybercard (by agent ID - for admin/debug use).
    /// For the current agent, use GET /api/agents/cybercard.
    /// </summary>
    [HttpGet("{id:guid}/cybercard")]
    [ProducesResponseType(typeof(CybercardDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<CybercardDto>> GetCybercard(Guid id, CancellationToken cancellationToken)
    {
        var agent = await _agentRepository.GetByIdAsync(id, cancellationToken);
        if (agent is null)
        {
            return NotFound();
        }

        // Returns the stored card as mapped, with no runtime presence, unlike GetCurrentCybercard.
        var dto = _agentMapper.ToCybercardDto(agent.Cybercard);
        return Ok(dto);
    }

    /// <summary>
    /// Prefers the request's agent context; only when it is absent or Guid.Empty does it fall back
    /// to the agent stored at BaseUrl.
    /// </summary>
    private async Task<Agent?> ResolveCurrentAgentAsync(CancellationToken cancellationToken)
    {
        var context = _agentContext.Current;
        if (context is not null && context.AgentId != Guid.Empty)
        {
            return await _agentRepository.GetByIdAsync(context.AgentId, cancellationToken);
        }

        return await _agentRepository.GetByUrlAsync(_baseUrl, cancellationToken);
    }

    /// <summary>
    /// Writes Runtime on the given DTO in place; presence wins per field, and stored agent values
    /// fill any gaps.
    /// </summary>
    private async Task FillRuntimeAsync(CybercardDto card, Agent agent, CancellationToken cancellationToken)
    {
        var p = await _peerPresence.GetAsync(agent.AgentUrl, cancellationToken);

        card.Runtime = new CybercardRuntimeDto
        {
            IsOnline = p?.IsOnline ?? agent.IsOnline,
            LastSeen = p?.LastSeen ?? agent.LastSeen,
            IsPrincipalOnline = p?.IsPrincipalOnline ?? agent.IsPrincipalOnline,
            PrincipalLastSeen = p?.PrincipalLastSeen ?? agent.PrincipalLastSeen
        };
    }

    /// <summary>
    /// Gets the current agent. Identified by bearer token (agent context).
    /// </summary>
    [HttpGet("me")]
    [ProducesResponseType(typeof(AgentResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<AgentResponseDto>> GetMe(CancellationToken cancellationToken)
    {
        // Unlike the cybercard and presence endpoints, there is no BaseUrl fallback here: no
        // resolved context gives 401.
        var agentId = _agentContext.Current?.AgentId ?? Guid.Empty;

        if (agentId == Guid.Empty)
        {
            _logger.LogWarning("Agent context not found or empty for /api/agents/me");
            return Unauthorized();
        }

        // The agent is loaded through GetExportDataAsync, the same loader ChangeUri uses.
        var agent = await _agentRepository.GetExportDataAsync(agentId, cancellationToken);
        if (agent is null)
        {
            _logger.LogWarning("Agent with ID {AgentId} not found", agentId);
            return NotFound($"Agent with ID '{agentId}' not found");
        }

        return Ok(_agentMapper.ToResponseDto(agent));
    }

    /// <summary>
    /// Matches a fixed set of literal strings, the empty string, or any value beginning with
    /// "TEST", case-sensitively; so "test" matches but "testing" does not.
    /// </summary>
    private static bool IsDummyKey(string key)
    {
        return key is "TEST_KEY" or "test" or "dummy" or "" || key.StartsWith("TEST");
    }

    /// <summary>
    /// Тип агента из setup-запроса: пустое или недопустимое значение — Person.
    /// </summary>
    private static PrincipalType ResolveRequestType(string? type)
    {
        // Null, empty and whitespace map straight to Person without trying the constructor.
        if (string.IsNullOrWhiteSpace(type))
            return PrincipalType.Person;
        try
        {
            // The PrincipalType constructor rejects values it does not allow with
            // ArgumentException, which maps to Person; other exceptions propagate.
            return new PrincipalType(type);
        }
        catch (ArgumentException)
        {
            return PrincipalType.Person;
        }
    }

    /// <summary>
    /// True only for non-blank text that Convert.FromBase64String accepts; "abc" fails because its
    /// length is not a multiple of 4.
    /// </summary>
    private static bool IsValidBase64(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;
        try
        {
            Convert.FromBase64String(key);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a non-dummy Base64 key that decodes to at least 32 bytes; 44 Base64 characters with
    /// one padding sign decode to exactly 32.
    /// </summary>
    private static bool IsValidPrivateKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        if (IsDummyKey(key)) return false;
        try
        {
            var bytes = Convert.FromBase64String(key);
            return bytes.Length >= 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// One shared hasher serves both helpers, and null is passed as the user. VerifyPassword
    /// returns false for a null hash, accepts any hasher result other than Failed, and otherwise
    /// compares against Base64 of SHA-256 over the UTF-8 password with an ordinal match.
    /// </summary>
    private static readonly PasswordHasher<Agent> PasswordHasher = new();

    /// <summary>
    /// Хеширует пароль с солью (PBKDF2, формат ASP.NET Core Identity).
    /// </summary>
    internal static string HashPassword(string password) => PasswordHasher.HashPassword(null!, password);

    /// <summary>
    /// Проверяет пароль по хешу; хеши прежнего формата (SHA-256 → Base64) тоже читаются.
    /// </summary>
    internal static bool VerifyPassword(string password, string? passwordHash) =>
        passwordHash is not null
        && (PasswordHasher.VerifyHashedPassword(null!, passwordHash, password) != PasswordVerificationResult.Failed
            || string.Equals(passwordHash, Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password))), StringComparison.Ordinal));

    /// <summary>
    /// Экспорт агента в архив.
    /// </summary>
    [HttpGet("{id:guid}/export")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Export(Guid id, CancellationToken cancellationToken)
    {
        // Only AgentExportException is caught and becomes 404; any other exception from the
        // service propagates.
        try
        {
            var zipBytes = await _exportService.ExportAgentAsync(id, cancellationToken);
            // The archive is served as application/zip under a fixed download name, the same for
            // every agent.
            return File(zipBytes, "application/zip", "agent-backup.cyberagent");
        }
        catch (Domain.Export.AgentExportException ex)
        {
            _logger.LogWarning("Export failed for agent {AgentId}: {Message}", id, ex.Message);
            return NotFound(ex.Message);
        }
    }

    /// <summary>
    /// Импорт агента из архива.
    /// </summary>
    [HttpPost("import")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ImportAgentResultDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<ActionResult<ImportAgentResultDto>> Import(
        IFormFile file, CancellationToken cancellationToken)
    {
        // A missing or zero-length upload is reported in the same result shape the import service
        // returns.
        if (file is null || file.Length == 0)
        {
            return BadRequest(ImportAgentResultDto.Fail(
                Shared.Enums.ImportErrorCode.ArchiveFormatInvalid,
                _localizer["Import.FileMissing"].Value));
        }

        // The upload is buffered in memory because the import service takes a byte array.
        await using var ms = new MemoryStream();
        await file.CopyToAsync(ms, cancellationToken);
        var zipBytes = ms.ToArray();

        var result = await _importService.ImportAgentAsync(zipBytes, cancellationToken);

        if (!result.Success)
        {
            // A result saying the agent already exists gives 409; every other failure code gives
            // 400 with the same result body.
            if (result.ErrorCode == Shared.Enums.ImportErrorCode.AgentAlreadyExists)
            {
                return Conflict(result);
            }
            return BadRequest(result);
        }

        // The log uses the id and URL reported by the import result.
        _logger.LogInformation("Imported agent {AgentId} ({AgentUrl})", result.AgentId, result.AgentUrl);
        return Ok(result);
    }
}
