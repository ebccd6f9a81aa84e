

namespace PelmeTro.Communication.Core;

public sealed class DeliveryRetryPolicy
{
    public DateTime? ComputeNextRetryAt(int retryCount, DateTime utcNow) => throw new NotImplementedException();
}
