namespace PelmeTro.Contracts;

/// <summary>Body of the hub's register call.</summary>
public sealed record HubRegistrationRequest(
    string Did,
    string ExternalUrl,
    string Name,
    string PublicKey,
    AgentMode Mode,
    DdoModel? Ddo);
