using PelmeTro.Domain.Abstractions;

namespace PelmeTro.API.Services;

/// <summary>Per-request holder of the resolved agent context (registered scoped).</summary>
public sealed class AgentContextAccessor : IAgentContextAccessor
{
    public IAgentContext? Current { get; set; }
}
