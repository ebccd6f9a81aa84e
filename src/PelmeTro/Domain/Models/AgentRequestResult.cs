namespace PelmeTro.Domain.Models;

/// <summary>What the dispatcher made of a request: handled with a JSON answer, or refused with a reason.</summary>
public sealed record AgentRequestResult(bool Handled, string? ResponseJson, AgentRequestStatus Status, string? Error)
{
    public static AgentRequestResult Ok(string responseJson = "{}") => new(true, responseJson, AgentRequestStatus.Handled, null);
    public static AgentRequestResult NotFound(string error) => new(false, null, AgentRequestStatus.NotFound, error);
    public static AgentRequestResult Conflict(string error) => new(false, null, AgentRequestStatus.Conflict, error);
    public static AgentRequestResult Invalid(string error) => new(false, null, AgentRequestStatus.InvalidRequest, error);
}
