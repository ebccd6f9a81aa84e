using PelmeTro.API.Services;
using PelmeTro.Contracts;

namespace PelmeTro.Domain.Entities;

/// <summary>An agent living on this instance: identity, keys, card and runtime presence.</summary>
public class Agent
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AgentUrl { get; set; } = string.Empty;
    public string Did { get; set; } = string.Empty;
    public PrincipalType Type { get; set; } = PrincipalType.Person;
    public string PublicKey { get; set; } = string.Empty;
    public string PrivateKeyEncrypted { get; set; } = string.Empty;
    public string? PasswordHash { get; set; }
    public string? RecoveryCodeHash { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public Cybercard Cybercard { get; set; } = new();
    public Dictionary<string, string> Settings { get; set; } = new();
    public string? WebsiteUrl { get; set; }
    public DdoModel? Ddo { get; set; }

    /// <summary>Liveness of the agent's host, set by the status monitor.</summary>
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }

    /// <summary>Last activity of the person behind the agent.</summary>
    public DateTime? PrincipalLastSeen { get; set; }
    public bool IsPrincipalOnline =>
        PrincipalLastSeen.HasValue && DateTime.UtcNow - PrincipalLastSeen.Value < PrincipalStatusService.OnlineWindow;

    public ICollection<ProxyAgent>? Proxies { get; set; }
    public ICollection<MailboxMessage>? Messages { get; set; }
}
