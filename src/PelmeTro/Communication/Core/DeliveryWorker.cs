using PelmeTro.Domain.Entities;

namespace PelmeTro.Communication.Core;

public sealed class DeliveryWorker
{
    public Task<IReadOnlyList<MailboxMessage>> ProcessPendingAsync(int batchSize, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<MailboxMessage>> ProcessForTargetAsync(string url, int batchSize, CancellationToken ct = default) => throw new NotImplementedException();
}
