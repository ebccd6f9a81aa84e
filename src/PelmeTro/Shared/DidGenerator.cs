using System.Security.Cryptography;

namespace PelmeTro.Shared;

/// <summary>Derives an agent's DID from its public key.</summary>
public static class DidGenerator
{
    public static string FromPublicKey(string publicKey)
    {
        var hash = SHA256.HashData(Convert.FromBase64String(publicKey));
        return "did:pelmetro:" + Convert.ToHexString(hash, 0, 20).ToLowerInvariant();
    }
}
