using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.API.Services;

public sealed class AgentOrchestrator : IAgentOrchestrator
{
    public Task<DdoModel?> SwitchModeAsync(string did, string mode, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task PublishDdoAsync(string did, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
