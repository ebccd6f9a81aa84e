namespace PelmeTro.Domain.Abstractions;

/// <summary>The agent the current request acts for.</summary>
public interface IAgentContextAccessor
{
    IAgentContext? Current { get; set; }
}
