using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Infrastructure;

public sealed class CryptoService : ICryptoService
{
    public (string PublicKey, string PrivateKey) GenerateKeyPair() => throw new NotImplementedException();
    public void SignCybercard(Cybercard cybercard, string privateKey) => throw new NotImplementedException();
    public string Sign(byte[] hash, string privateKey) => throw new NotImplementedException();
    public bool Verify(byte[] hash, string signature, string publicKey) => throw new NotImplementedException();
}
