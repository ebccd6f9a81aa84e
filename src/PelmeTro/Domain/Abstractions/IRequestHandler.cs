/*
 * Handles one incoming A2A request and reports how it was resolved.
 */
using PelmeTro.Domain.Models;

namespace PelmeTro.Domain.Abstractions;

public interface IRequestHandler
{
    Task<AgentRequestResult> HandleRequestAsync(IncomingRequest request, CancellationToken cancellationToken = default);
}
