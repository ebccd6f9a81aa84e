namespace PelmeTro.Domain.Abstractions;

public interface IExportService
{
    /// <summary>A zip archive of the agent; throws AgentExportException for an unknown agent.</summary>
    Task<byte[]> ExportAgentAsync(Guid agentId, CancellationToken cancellationToken = default);
}
