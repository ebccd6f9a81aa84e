/*
 * Creates P-256 key pairs and signs or checks precomputed hashes, with keys passed as Base64
 * strings. A cybercard is signed over CybercardHash, the hash of the card's JSON with the
 * signature field removed, so a verifier recomputes that hash from the card it received.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Infrastructure;

/// <summary>ECDSA P-256 keys and signatures; keys are Base64 SubjectPublicKeyInfo / PKCS#8.</summary>
public sealed class CryptoService : ICryptoService
{
    /// <summary>
    /// Web defaults give camelCase names, which is why the removed property is spelled signature.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJson = new(JsonSerializerDefaults.Web);

    public (string PublicKey, string PrivateKey) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()));
    }

    public void SignCybercard(Cybercard cybercard, string privateKey) =>
        cybercard.Signature = Sign(CybercardHash(cybercard), privateKey);

    /// <summary>
    /// Each call imports the key into a new ECDsa instance; a malformed key throws here, whereas
    /// Verify returns false.
    /// </summary>
    public string Sign(byte[] hash, string privateKey)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        // SignHash returns the IEEE P1363 form, r followed by s, 64 bytes for P-256.
        return Convert.ToBase64String(ecdsa.SignHash(hash));
    }

    public bool Verify(byte[] hash, string signature, string publicKey)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyHash(hash, Convert.FromBase64String(signature));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>SHA-256 of the card's canonical JSON without its signature (stable across a JSON round trip).</summary>
    internal static byte[] CybercardHash(Cybercard card)
    {
        // Working on a JSON node removes the signature without touching the card, so the card's
        // current signature never affects the hash.
        var node = JsonSerializer.SerializeToNode(card, CanonicalJson)!.AsObject();
        node.Remove("signature");
        return SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(node, CanonicalJson));
    }
}
