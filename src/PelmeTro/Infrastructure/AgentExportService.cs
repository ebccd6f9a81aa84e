using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Infrastructure;

public sealed class AgentExportService : IExportService
{
    public AgentExportService(IAgentRepository agents) { }
    public Task<byte[]> ExportAgentAsync(Guid agentId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
