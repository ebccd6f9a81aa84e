namespace PelmeTro.API.Abstractions;

/// <summary>Presence of a direct/indirect partner, enriched with the principal's Human Layer lastSeen when supplied by the owner.</summary>
public sealed record PeerPresence(
    bool IsOnline,
    DateTime? LastSeen,
    bool IsPrincipalOnline,
    DateTime? PrincipalLastSeen);
