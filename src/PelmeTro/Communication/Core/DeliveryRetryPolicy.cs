namespace PelmeTro.Communication.Core;

/// <summary>When to try an undelivered message or invite again: a fixed, growing schedule.</summary>
public sealed class DeliveryRetryPolicy
{
    private static readonly TimeSpan[] Schedule =
    {
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15), TimeSpan.FromHours(1), TimeSpan.FromHours(6)
    };

    /// <summary>The next attempt after <paramref name="retryCount"/> failed retries; null when the attempts are exhausted.</summary>
    public DateTime? ComputeNextRetryAt(int retryCount, DateTime utcNow) =>
        retryCount >= 0 && retryCount < Schedule.Length ? utcNow + Schedule[retryCount] : null;
}
