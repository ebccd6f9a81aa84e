namespace PelmeTro.Contracts;

/// <summary>DID document of an agent: its key and the endpoints it is reached at.</summary>
public class DdoModel
{
    public string Id { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public List<DdoEndpoint> Endpoints { get; set; } = new();
    public DateTime Updated { get; set; }

    public DdoEndpoint? GetPrimaryEndpoint() =>
        Endpoints.FirstOrDefault(e => e.Primary) ?? Endpoints.FirstOrDefault();
}

public class DdoEndpoint
{
    public string Type { get; set; } = string.Empty;
    public string? Url { get; set; }
    public bool Primary { get; set; }
}
