namespace PelmeTro.Domain.Abstractions;

/// <summary>Agent tokens: JWT signed ES256 with the agent's own key.</summary>
public interface IAuthPort
{
    string IssueToken(string subject, string agentUrl, string name, string privateKey);
    /// <summary>The token's claims, or null when it is malformed or expired.</summary>
    AuthClaims? TryParseClaims(string token);
    bool VerifySignature(string token, string publicKey);
}

public sealed record AuthClaims(string Subject, string AgentUrl, string Name, DateTime ExpiresAt);
