using PelmeTro.Domain.Abstractions;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.Infrastructure;

public sealed class AgentImportService : IImportService
{
    public AgentImportService(IAgentRepository agents) { }
    public Task<ImportAgentResultDto> ImportAgentAsync(byte[] archive, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
