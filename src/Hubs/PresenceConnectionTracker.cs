using System.Collections.Concurrent;

namespace PelmeTro.API.Hubs;

/// <summary>
/// Singleton: liczba żywych połączeń przeglądarki per AgentUrl
/// (klucze bez rozróżniania wielkości liter).
/// </summary>
public sealed class PresenceConnectionTracker
{
    private readonly ConcurrentDictionary<string, int> _counts =
        new(StringComparer.OrdinalIgnoreCase);

    // true, gdy to pierwsze połączenie dla AgentUrl.
    public bool Add(string agentUrl) =>
        _counts.AddOrUpdate(agentUrl, 1, (_, c) => c + 1) == 1;

    // true, gdy to było ostatnie połączenie dla AgentUrl.
    public bool Remove(string agentUrl)
    {
        // An unknown URL is added with 0 and then removed, and Remove returns true. The count
        // never goes below zero.
        var after = _counts.AddOrUpdate(agentUrl, 0, (_, c) => Math.Max(0, c - 1));
        if (after == 0)
            _counts.TryRemove(KeyValuePair.Create(agentUrl, 0));
        return after == 0;
    }

    public int Count(string agentUrl) =>
        _counts.TryGetValue(agentUrl, out var c) ? c : 0;
}
