namespace PelmeTro.Domain.Services;

/// <summary>Result of applying a decision on an incoming invite; who to tell and what.</summary>
public sealed class InviteDecisionOutcome
{
    public InviteDecisionStatus Status { get; init; }
    public string? Message { get; init; }
    public string? SenderUrl { get; init; }
    public Guid SenderProxyId { get; init; }
    public string? ReceiverUrl { get; init; }
    public string? Decision { get; init; }
    public string? RelationType { get; init; }
}
