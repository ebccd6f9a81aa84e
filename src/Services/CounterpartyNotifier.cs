

namespace PelmeTro.API.Services;

public sealed class CounterpartyNotifier
{
    public Task NotifyAddressChangedAsync(Guid agentId, string oldUrl, string newUrl, CancellationToken ct = default) => throw new NotImplementedException();
}
