/*
 * Keeps each agent's UI culture in a thread-safe in-memory map. Writes with an empty id or a blank
 * culture are ignored, and an unknown agent reads as ru.
 */
using System.Collections.Concurrent;

namespace PelmeTro.API.Services;

/// <summary>Язык UI агента для вычисляемого отображаемого имени владельца профиля.</summary>
public sealed class AgentLanguageStore
{
    private readonly ConcurrentDictionary<Guid, string> _cultures = new();

    public void Set(Guid agentId, string culture)
    {
        if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(culture))
            return;
        _cultures[agentId] = culture;
    }

    public string Get(Guid agentId) =>
        _cultures.TryGetValue(agentId, out var c) ? c : "ru";
}
