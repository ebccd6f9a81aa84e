/*
 * Holds the instance's current runtime mode in memory, always as a known mode in lower case.
 */
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Models;

namespace PelmeTro.API.Services;

/// <summary>The instance's runtime mode, held in memory; starts from the "AgentMode" setting, else autonomous.</summary>
public sealed class AgentModeProvider : IAgentModeProvider
{
    /// <summary>
    /// Volatile, so a Set on one thread is seen by reads on other threads without a lock.
    /// </summary>
    private volatile string _current;

    public AgentModeProvider(string? initialMode)
    {
        // A blank or unknown initial value falls back to autonomous instead of throwing as Set
        // does.
        _current = !string.IsNullOrWhiteSpace(initialMode) && AgentRuntimeModes.IsKnown(initialMode)
            ? initialMode.ToLowerInvariant()
            : AgentRuntimeModes.Autonomous;
    }

    public string Current => _current;

    public void Set(string mode)
    {
        // An unknown mode throws and leaves the current mode unchanged.
        if (!AgentRuntimeModes.IsKnown(mode))
            throw new ArgumentException($"Unknown agent mode '{mode}'", nameof(mode));
        _current = mode.ToLowerInvariant();
    }
}
