/*
 * Identity of the agent a request acts for, and its authentication.
 */
namespace PelmeTro.Domain.Abstractions;

public interface IAgentContext
{
    Guid AgentId { get; }
    bool IsAuthenticated { get; }
}
