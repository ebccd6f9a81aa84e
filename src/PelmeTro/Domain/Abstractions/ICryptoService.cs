using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>ECDSA P-256 keys (Base64 SPKI public, PKCS#8 private) and signatures over SHA-256 hashes.</summary>
public interface ICryptoService
{
    (string PublicKey, string PrivateKey) GenerateKeyPair();
    /// <summary>Signs the card's content without its signature and sets <see cref="Cybercard.Signature"/>.</summary>
    void SignCybercard(Cybercard cybercard, string privateKey);
    string Sign(byte[] hash, string privateKey);
    bool Verify(byte[] hash, string signature, string publicKey);
}
