namespace PelmeTro.Domain.Abstractions;

public interface IRequestDispatcherFactory
{
    /// <summary>The local agent's request handler, or null when there is no local agent.</summary>
    Task<IRequestHandler?> CreateForLocalAgentAsync(CancellationToken ct = default);
}
