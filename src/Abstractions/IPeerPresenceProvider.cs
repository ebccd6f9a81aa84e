/*
 * Gets partner presence by URL; refresh works per agent id, returning an int.
 */
namespace PelmeTro.API.Abstractions;

public interface IPeerPresenceProvider
{
    Task<PeerPresence> GetAsync(string partnerUrl, CancellationToken ct = default);
    Task<int> RefreshAsync(Guid agentId, CancellationToken ct = default);
}
