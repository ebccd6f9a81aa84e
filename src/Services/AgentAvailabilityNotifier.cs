using System.Threading.Channels;

namespace PelmeTro.API.Services;

/// <summary>Сигнал от хост-агента о том, что появился доступный публичный адрес.</summary>
public sealed class AgentAvailabilityNotifier : IAgentAvailabilityNotifier
{
    /// <summary>
    /// Unbounded, so signals are never dropped or blocked; every written URL stays queued until a
    /// reader takes it.
    /// </summary>
    private readonly Channel<string> _channel = Channel.CreateUnbounded<string>();

    public void SignalAgentAvailable(string agentUrl) =>
        _channel.Writer.TryWrite(agentUrl);

    /// <summary>
    /// Each URL is delivered to one waiter only, in write order; cancellation ends the wait with an
    /// exception.
    /// </summary>
    public async Task<string> WaitAsync(CancellationToken ct) =>
        await _channel.Reader.ReadAsync(ct);
}
