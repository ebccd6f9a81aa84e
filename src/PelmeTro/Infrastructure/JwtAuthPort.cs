/*
 * Issues and checks compact ES256 tokens without a JWT library. IssueToken signs the Base64url
 * header and payload with the agent's PKCS#8 key. TryParseClaims only decodes the payload and
 * checks expiry, while VerifySignature checks the signature against a SubjectPublicKeyInfo key, so
 * a caller needs both to accept a token.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Infrastructure;

/// <summary>Own ES256 JWT: ECDSA P-256 over SHA-256 of "header.payload", IEEE P1363 signature, 7 days.</summary>
public sealed class JwtAuthPort : IAuthPort
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// The header never changes, so it is encoded once.
    /// </summary>
    private static readonly string Header = Base64Url.EncodeToString("""{"alg":"ES256","typ":"JWT"}"""u8);

    public string IssueToken(string subject, string agentUrl, string name, string privateKey)
    {
        var now = DateTimeOffset.UtcNow;
        // Times are Unix seconds; a token issued at 1,000,000 expires at 1,604,800, which is 7 ×
        // 86,400 seconds later.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["sub"] = subject, ["url"] = agentUrl, ["name"] = name,
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.Add(Lifetime).ToUnixTimeSeconds()
        });
        var signingInput = Header + "." + Base64Url.EncodeToString(payload);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        // SignData hashes the ASCII signing input with SHA-256 and returns 64 bytes in IEEE P1363
        // form, the layout ES256 uses.
        var signature = ecdsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256);
        return signingInput + "." + Base64Url.EncodeToString(signature);
    }

    public AuthClaims? TryParseClaims(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return null;
            // The signature part is ignored here, so a forged token with a future exp still
            // parses.
            using var doc = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var root = doc.RootElement;
            var expires = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()).UtcDateTime;
            // An exp equal to the current second already counts as expired.
            if (expires <= DateTime.UtcNow) return null;
            // sub and url are required, and their absence throws KeyNotFoundException, giving
            // null; a missing or null name becomes an empty string.
            return new AuthClaims(root.GetProperty("sub").GetString()!, root.GetProperty("url").GetString()!,
                root.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "", expires);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    public bool VerifySignature(string token, string publicKey)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return false;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // The signed bytes are the first two parts exactly as received, so any re-encoding of
            // the header or payload breaks verification.
            return ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }
}
