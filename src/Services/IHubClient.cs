using PelmeTro.Contracts;

namespace PelmeTro.API.Services;

/// <summary>
/// Thin client for the external DID Hub validator node.
/// Communicates purely via the public REST API (no shared code dependency).
/// </summary>
public interface IHubClient
{
    /// <summary>
    /// Registers an agent on the Hub.
    /// Returns true on success or if the agent is already registered.
    /// </summary>
    Task<bool> RegisterAsync(string did, string externalUrl, string name, string publicKey, DdoModel? ddo = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an agent from the Hub. Returns true on success or if not found.
    /// </summary>
    Task<bool> UnregisterAsync(string did, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries the Hub for the DID Document co-signed by the Hub.
    /// Returns null if not found.
    /// </summary>
    Task<DdoModel?> GetDdoAsync(string did, CancellationToken cancellationToken = default);

    /// <summary>
    /// The Hub's own base URL (from config). Used to build AccessModel.AccessUrl.
    /// </summary>
    string HubBaseUrl { get; }
}
