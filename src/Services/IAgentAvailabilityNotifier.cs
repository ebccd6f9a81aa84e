namespace PelmeTro.API.Services;

/// <summary>
/// Дает медленному polling-плану шанс немедленно проснуться, когда агент стал доступен.
/// </summary>
public interface IAgentAvailabilityNotifier
{
    void SignalAgentAvailable(string agentUrl);
    /// <summary>
    /// Completes with the URL of an agent reported as available, or ends when the token is
    /// cancelled.
    /// </summary>
    Task<string> WaitAsync(CancellationToken ct);
}
