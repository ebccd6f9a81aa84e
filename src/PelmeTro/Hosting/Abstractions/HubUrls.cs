namespace PelmeTro.Hosting.Abstractions;

/// <summary>Addresses on the DID hub.</summary>
public static class HubUrls
{
    /// <summary>The URL at which the hub takes A2A calls for an agent it hosts.</summary>
    public static string BuildInvokeUrl(string hubBaseUrl, string did) =>
        $"{hubBaseUrl.TrimEnd('/')}/api/agents/{did}/invoke";
}
