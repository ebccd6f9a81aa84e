using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Infrastructure;

public sealed class JwtAuthPort : IAuthPort
{
    public string IssueToken(string subject, string agentUrl, string name, string privateKey) => throw new NotImplementedException();
    public AuthClaims? TryParseClaims(string token) => throw new NotImplementedException();
    public bool VerifySignature(string token, string publicKey) => throw new NotImplementedException();
}
