using PelmeTro.Domain.Abstractions;

namespace PelmeTro.API.Services;

public sealed class AgentModeProvider : IAgentModeProvider
{
    public AgentModeProvider(string? initialMode) { }
    public string Current => throw new NotImplementedException();
    public void Set(string mode) => throw new NotImplementedException();
}
