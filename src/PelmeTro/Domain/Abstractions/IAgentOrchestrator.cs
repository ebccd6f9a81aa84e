using PelmeTro.Contracts;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Builds and publishes an agent's DDO for its runtime mode.</summary>
public interface IAgentOrchestrator
{
    /// <summary>Stores the mode, rebuilds and stores the DDO; null for an unknown DID.</summary>
    Task<DdoModel?> SwitchModeAsync(string did, string mode, CancellationToken cancellationToken = default);
    Task PublishDdoAsync(string did, CancellationToken cancellationToken = default);
}
