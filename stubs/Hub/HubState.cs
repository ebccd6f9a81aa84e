using System.Collections.Concurrent;
using System.Text.Json;

namespace PelmeTro.Stubs.Hub;

/// <summary>Everything the stand-in keeps, in memory (one singleton; tests read it from the host's services).</summary>
public sealed class HubState
{
    /// <summary>Registrations by DID: the register body as it arrived (did, externalUrl, name, publicKey, mode, ddo).</summary>
    public ConcurrentDictionary<string, JsonElement> Agents { get; } = new();
    /// <summary>Archives of agents relocated to the hub, by the DID read from agent.json.</summary>
    public ConcurrentDictionary<string, byte[]> Archives { get; } = new();
    /// <summary>Invoke calls received per DID.</summary>
    public ConcurrentDictionary<string, ConcurrentQueue<InvokeCall>> Inbox { get; } = new();
    /// <summary>Issued, not yet used proof-of-work challenges by token.</summary>
    public ConcurrentDictionary<string, (string Challenge, int Difficulty)> Challenges { get; } = new();
    /// <summary>Published cybercards by DID (or agent URL when the card has no DID).</summary>
    public ConcurrentDictionary<string, JsonElement> Cards { get; } = new();
}

public sealed record InvokeCall(string? Type, string? FromUrl, string? PayloadRaw);

public sealed record PublishRequest(JsonElement Cybercard, string? ChallengeToken, string? ProofOfWork);
