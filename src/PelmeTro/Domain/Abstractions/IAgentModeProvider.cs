namespace PelmeTro.Domain.Abstractions;

/// <summary>The instance's current runtime mode ("autonomous" or "integrated").</summary>
public interface IAgentModeProvider
{
    string Current { get; }
    void Set(string mode);
}
