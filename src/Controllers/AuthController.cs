/*
 * Issues JWTs to agents in three ways: password login by DID, registration that creates an agent
 * with a server-generated key pair, and a challenge-response exchange. Each challenge is a random
 * Base64 string kept in a process-wide static dictionary for five minutes and removed once a valid
 * signature arrives. SignChallenge produces the signature that VerifyChallenge checks, and both
 * hash the challenge's UTF-8 bytes with SHA-256. Recovery replaces the password hash and the
 * stored recovery-code hash together. Every token goes through GenerateJwt to IAuthPort.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using Microsoft.AspNetCore.Mvc;
using PelmeTro.Shared;

namespace PelmeTro.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Tags("Auth")]
public class AuthController : ControllerBase
{
    private readonly IAgentRepository _agentRepository;
    private readonly ICryptoService _cryptoService;
    private readonly IAuthPort _authPort;
    /// <summary>
    /// Prefix for every agent URL built in Register; a slash and the chosen path are appended to
    /// it, so a trailing slash here would produce a double slash.
    /// </summary>
    private readonly string _baseUrl;
    private readonly ILogger<AuthController> _logger;

    public AuthController(
        IAgentRepository agentRepository,
        ICryptoService cryptoService,
        IAuthPort authPort,
        string baseUrl,
        ILogger<AuthController> logger)
    {
        _agentRepository = agentRepository;
        _cryptoService = cryptoService;
        _authPort = authPort;
        _baseUrl = baseUrl;
        _logger = logger;
    }

    [HttpPost("register")]
    [ProducesResponseType(typeof(VerifyResponse), 200)]
    [ProducesResponseType(409)]
    public async Task<ActionResult<VerifyResponse>> Register([FromBody] RegisterRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            return BadRequest("Name is required");

        // Only null and whitespace are rejected before the length test, so "abc" passes while "ab"
        // or "   " return 400.
        if (string.IsNullOrWhiteSpace(request.Password) || request.Password.Length < 3)
            return BadRequest("Password must be at least 3 characters");

        // Собираем URL для проверки на дубликат
        var path = string.IsNullOrWhiteSpace(request.Path)
            ? Guid.NewGuid().ToString("N")[..8]
            : request.Path.Trim('/').ToLowerInvariant();
        // Example: Path "/Bob/" is trimmed and lowercased to "bob", giving _baseUrl + "/bob"; with
        // no Path, the first 8 hex digits of a new Guid are used, such as "3f2a9c1d".
        var agentUrl = _baseUrl + "/" + path;

        // The duplicate check uses the full URL and runs before any key is generated, so a taken
        // path returns 409 without creating keys.
        if (await _agentRepository.ExistsByUrlAsync(agentUrl, cancellationToken))
            return Conflict($"Path '{path}' already taken");

        // Генерация ключей на сервере
        var (publicKey, privateKey) = _cryptoService.GenerateKeyPair();
        // The DID is derived from the new public key, so it differs on every registration even
        // with the same name and path.
        var did = DidGenerator.FromPublicKey(publicKey);

        // Серверное хеширование с солью
        var passwordHash = AgentsController.HashPassword(request.Password);

        // Both timestamps are UTC. The private key from GenerateKeyPair is assigned directly to
        // PrivateKeyEncrypted, the value SignChallenge and GenerateJwt later read. Only a null
        // Type falls back to "person"; any other value, an empty string included, goes to
        // PrincipalType as given.
        var agent = new Agent
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            AgentUrl = agentUrl,
            Did = did,
            Type = new PrincipalType(request.Type ?? "person"),
            PublicKey = publicKey,
            PrivateKeyEncrypted = privateKey,
            PasswordHash = passwordHash,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        await _agentRepository.AddAsync(agent, cancellationToken);
        _logger.LogInformation("AUTH: Registered agent '{Name}' at {Url} (DID {Did})", agent.Name, agentUrl, did);

        // The token is issued right after the insert, so a new agent is logged in without a
        // separate login call.
        var token = GenerateJwt(agent);

        return Ok(new VerifyResponse
        {
            Token = token,
            AgentId = agent.Id,
            AgentName = agent.Name,
            AgentUrl = agent.AgentUrl,
            Did = agent.Did
        });
    }

    [HttpPost("login")]
    [ProducesResponseType(typeof(VerifyResponse), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<VerifyResponse>> Login([FromBody] LoginRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Did))
            return BadRequest("Did is required");

        if (string.IsNullOrWhiteSpace(request.Password))
            return BadRequest("Password is required");

        // The null-conditional chain yields null when there is no HttpContext or remote address,
        // and the log then records a null ip.
        var clientIp = HttpContext?.Connection?.RemoteIpAddress?.ToString();

        // Login looks the agent up by DID only, the value Register returned in VerifyResponse.Did.
        var agent = await _agentRepository.GetByDidAsync(request.Did, cancellationToken);

        if (agent == null)
        {
            // An unknown DID gives 404 and a wrong password 401, so callers can tell the two cases
            // apart; both are logged with DID and IP.
            _logger.LogWarning("AUTH: login FAILED (agent not found) DID={Did} ip={Ip}", request.Did, clientIp);
            return NotFound($"Agent with DID '{request.Did}' not found");
        }

        // Register and Recover hash with the matching static helper, so all three must keep one
        // hash format.
        if (!AgentsController.VerifyPassword(request.Password, agent.PasswordHash))
        {
            _logger.LogWarning("AUTH: login FAILED (invalid password) DID={Did} ip={Ip}", agent.Did, clientIp);
            return Unauthorized("Invalid password");
        }

        var token = GenerateJwt(agent);

        _logger.LogInformation("AUTH: login OK DID={Did} ip={Ip}", agent.Did, clientIp);

        return Ok(new VerifyResponse
        {
            Token = token,
            AgentId = agent.Id,
            AgentName = agent.Name,
            AgentUrl = agent.AgentUrl,
            Did = agent.Did
        });
    }

    /// <summary>
    /// Сброс пароля по recovery-коду. После успеха — старый код аннулируется,
    /// в ответ выдаётся новый. Агент должен сохранить новый код в .account.txt.
    /// </summary>
    [HttpPost("recover")]
    [ProducesResponseType(typeof(RecoverResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<RecoverResponse>> Recover([FromBody] RecoverRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Did))
            return BadRequest("Did is required");

        if (string.IsNullOrWhiteSpace(request.RecoveryCode))
            return BadRequest("RecoveryCode is required");

        if (string.IsNullOrWhiteSpace(request.NewPassword) || request.NewPassword.Length < 3)
            return BadRequest("New password must be at least 3 characters");

        var agent = await _agentRepository.GetByDidAsync(request.Did, cancellationToken);
        if (agent == null)
            return NotFound($"Agent with DID '{request.Did}' not found");

        // Проверяем recovery-код по хешу
        if (!RecoveryCode.Matches(request.RecoveryCode, agent.RecoveryCodeHash))
        {
            // Only the stored hash is compared; a failed attempt changes nothing, so the same code
            // can be tried again.
            _logger.LogWarning("AUTH: Invalid recovery code for DID {Did}", agent.Did);
            return Unauthorized("Invalid recovery code");
        }

        // Устанавливаем новый пароль и ротируем recovery-код
        var newHash = AgentsController.HashPassword(request.NewPassword);
        // The plaintext code exists only in this response; only its hash is saved, so once lost it
        // cannot be read back.
        var newCode = RecoveryCode.Generate();

        // Password hash and recovery-code hash change on the same entity and are written in one
        // UpdateAsync, so the old code stops matching once the update is saved.
        agent.PasswordHash = newHash;
        agent.RecoveryCodeHash = RecoveryCode.Hash(newCode);
        agent.UpdatedAt = DateTime.UtcNow;

        await _agentRepository.UpdateAsync(agent, cancellationToken);

        _logger.LogInformation("AUTH: Password reset via recovery code for DID {Did}", agent.Did);

        // No token is returned; the agent logs in with the new password afterwards.
        return Ok(new RecoverResponse { RecoveryCode = newCode });
    }

    // =====================
    // Аутентификация — challenge-response (сервер владеет ключом)
    // =====================

    /// <summary>
    /// Агент запрашивает challenge — случайную строку
    /// </summary>
    [HttpPost("challenge")]
    [ProducesResponseType(typeof(ChallengeResponse), 200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<ChallengeResponse>> RequestChallenge(
        [FromBody] ChallengeRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.AgentUrl))
            return BadRequest("AgentUrl is required");

        // The agent is found by its full URL, the exact string built at registration.
        var agent = await _agentRepository.GetByUrlAsync(request.AgentUrl, cancellationToken);
        if (agent == null)
            return NotFound($"Agent '{request.AgentUrl}' not found");

        // 32 random bytes from the system's cryptographic generator encode to a 44-character
        // Base64 string, which is both the value handed out and the dictionary key.
        var challengeBytes = new byte[32];
        RandomNumberGenerator.Fill(challengeBytes);
        var challengeStr = Convert.ToBase64String(challengeBytes);

        // The indexer overwrites on a key collision instead of failing. The entry keeps the URL,
        // so VerifyChallenge finds the agent without the client resending it.
        _challenges[challengeStr] = new ChallengeEntry
        {
            AgentUrl = agent.AgentUrl,
            AgentId = agent.Id,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddMinutes(5)
        };

        // Expired entries are purged only here, when a challenge is issued; if none are issued,
        // stale entries stay in memory.
        CleanExpiredChallenges();

        _logger.LogInformation("AUTH: Challenge issued for {AgentUrl}", agent.AgentUrl);

        return Ok(new ChallengeResponse
        {
            Challenge = challengeStr,
            ExpiresAt = _challenges[challengeStr].ExpiresAt,
            AgentUrl = agent.AgentUrl
        });
    }

    /// <summary>
    /// Агент присылает подпись challenge — сервер верифицирует и выдаёт JWT
    /// </summary>
    [HttpPost("verify")]
    [ProducesResponseType(typeof(VerifyResponse), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<VerifyResponse>> VerifyChallenge(
        [FromBody] VerifyRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Challenge))
            return BadRequest("Challenge is required");
        if (string.IsNullOrWhiteSpace(request.Signature))
            return BadRequest("Signature is required");

        // Challenges never issued, already used, or already purged all miss here and get the same
        // 401.
        if (!_challenges.TryGetValue(request.Challenge, out var entry))
            return Unauthorized("Unknown or expired challenge");

        // Because purging is lazy, an expired entry can still be present, so the time is checked
        // and the entry dropped.
        if (DateTime.UtcNow > entry.ExpiresAt)
        {
            _challenges.TryRemove(request.Challenge, out _);
            return Unauthorized("Challenge expired");
        }

        var agent = await _agentRepository.GetByUrlAsync(entry.AgentUrl, cancellationToken);
        if (agent == null)
        {
            // The entry is dropped when its agent no longer exists, since it could never verify.
            _challenges.TryRemove(request.Challenge, out _);
            return NotFound($"Agent '{entry.AgentUrl}' not found");
        }

        // The signed message is the SHA-256 of the challenge string's UTF-8 bytes, not of the
        // decoded 32 bytes, matching what SignChallenge hashes.
        var messageHash = SHA256.HashData(Encoding.UTF8.GetBytes(request.Challenge));

        // On a bad signature the entry is kept, so the same challenge can be retried until it
        // expires.
        if (!_cryptoService.Verify(messageHash, request.Signature, agent.PublicKey))
        {
            _logger.LogWarning("AUTH: Invalid signature for {AgentUrl}", agent.AgentUrl);
            return Unauthorized("Invalid signature");
        }

        // Removal happens only after a valid signature, so each challenge yields one token.
        _challenges.TryRemove(request.Challenge, out _);

        var token = GenerateJwt(agent);

        _logger.LogInformation("AUTH: Challenge verified for {AgentUrl}, token issued", agent.AgentUrl);

        return Ok(new VerifyResponse
        {
            Token = token,
            AgentId = agent.Id,
            AgentName = agent.Name,
            AgentUrl = agent.AgentUrl,
            Did = agent.Did
        });
    }

    /// <summary>
    /// Временный эндпоинт: сервер подписывает challenge приватным ключом агента — только для самого
    /// агента (его контекст запроса).
    /// </summary>
    [HttpPost("sign")]
    [ProducesResponseType(typeof(SignResponse), 200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<SignResponse>> SignChallenge(
        [FromBody] SignRequest request, [FromServices] IAgentContextAccessor agentContext, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Challenge))
            return BadRequest("Challenge is required");

        if (string.IsNullOrWhiteSpace(request.AgentUrl))
            return BadRequest("AgentUrl is required");

        var agent = await _agentRepository.GetByUrlAsync(request.AgentUrl, cancellationToken);
        if (agent == null)
            return NotFound($"Agent '{request.AgentUrl}' not found");

        // A null Current gives a null AgentId, which never equals a Guid, so an anonymous caller
        // gets 401, as does a caller authenticated as another agent.
        if (agentContext.Current?.AgentId != agent.Id)
            return Unauthorized("Only the agent itself may have a challenge signed");

        // A stored key that is empty or equal to the literal "ENCRYPTED" is not passed to Sign;
        // the request stops with 400.
        if (string.IsNullOrWhiteSpace(agent.PrivateKeyEncrypted) || agent.PrivateKeyEncrypted == "ENCRYPTED")
            return BadRequest("Agent has no usable private key");

        var messageHash = SHA256.HashData(Encoding.UTF8.GetBytes(request.Challenge));
        // The signature covers the same hash VerifyChallenge computes, so it verifies there for
        // the same challenge string.
        var signature = _cryptoService.Sign(messageHash, agent.PrivateKeyEncrypted);

        return Ok(new SignResponse { Signature = signature });
    }

    private string GenerateJwt(Agent agent)
    {
        // The id is passed in "N" format, 32 hex digits without hyphens, together with the URL,
        // name and stored private key value.
        return _authPort.IssueToken(agent.Id.ToString("N"), agent.AgentUrl, agent.Name, agent.PrivateKeyEncrypted);
    }

    /// <summary>
    /// Static because a controller instance is created per request; the map lives only in this
    /// process's memory and is empty after a restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ChallengeEntry> _challenges = new();

    private static void CleanExpiredChallenges()
    {
        // Expired keys are copied to a list first, then removed one by one; TryRemove just returns
        // false for a key VerifyChallenge already removed.
        foreach (var key in _challenges.Where(kv => DateTime.UtcNow > kv.Value.ExpiresAt).Select(kv => kv.Key).ToList())
            _challenges.TryRemove(key, out _);
    }
}

// =====================
// Requests & Responses
// =====================

public class ChallengeRequest
{
    public string AgentUrl { get; set; } = "";
}

/// <summary>
/// Returned by RequestChallenge; ExpiresAt is UTC, five minutes after issue.
/// </summary>
public class ChallengeResponse
{
    public string Challenge { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public string AgentUrl { get; set; } = "";
}

/// <summary>
/// Challenge must be the exact Base64 string from ChallengeResponse, since it is both the lookup
/// key and the hashed message.
/// </summary>
public class VerifyRequest
{
    public string Challenge { get; set; } = "";
    public string Signature { get; set; } = "";
}

/// <summary>
/// Returned unchanged by Register, Login and VerifyChallenge.
/// </summary>
public class VerifyResponse
{
    public string Token { get; set; } = "";
    public Guid AgentId { get; set; }
    public string AgentName { get; set; } = "";
    public string AgentUrl { get; set; } = "";
    public string Did { get; set; } = "";
}

public class RegisterRequest
{
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>person или client, по умолчанию person</summary>
    public string? Type { get; set; }
    /// <summary>Желаемый путь, например "11" → url = api/agents/11. Если не указан — сгенерируется.</summary>
    public string? Path { get; set; }
}

public class LoginRequest
{
    public string Did { get; set; } = "";
    public string Password { get; set; } = "";
}

public class RecoverRequest
{
    public string Did { get; set; } = "";
    public string RecoveryCode { get; set; } = "";
    /// <summary>
    /// Held to the same 3-character minimum as a registration password.
    /// </summary>
    public string NewPassword { get; set; } = "";
}

public class RecoverResponse
{
    /// <summary>Новый recovery-код. Старый аннулирован. Сохрани в .account.txt.</summary>
    public string RecoveryCode { get; set; } = "";
}

public class SignRequest
{
    public string AgentUrl { get; set; } = "";
    public string Challenge { get; set; } = "";
}

public class SignResponse
{
    public string Signature { get; set; } = "";
}

/// <summary>
/// Value stored per challenge string in the static map; ExpiresAt drives both the expiry check in
/// VerifyChallenge and purging.
/// </summary>
internal class ChallengeEntry
{
    public string AgentUrl { get; set; } = "";
    public Guid AgentId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}
