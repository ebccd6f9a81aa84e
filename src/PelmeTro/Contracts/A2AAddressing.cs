namespace PelmeTro.Contracts;

/// <summary>Recognises invoke URLs: a hub's /api/agents/{did}/invoke or an agent's own /api/agent/invoke.</summary>
public static class A2AAddressing
{
    /// <summary>Agent URLs are the same when they differ only in case or a trailing '/'.</summary>
    public static bool SameUrl(string? a, string? b) =>
        string.Equals(a?.Trim().TrimEnd('/'), b?.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    public static bool IsInvokeUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.Equals("/api/agent/invoke", StringComparison.OrdinalIgnoreCase)) return true;
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 4
               && parts[^1].Equals("invoke", StringComparison.OrdinalIgnoreCase)
               && parts[^3].Equals("agents", StringComparison.OrdinalIgnoreCase)
               && parts[^4].Equals("api", StringComparison.OrdinalIgnoreCase);
    }
}
