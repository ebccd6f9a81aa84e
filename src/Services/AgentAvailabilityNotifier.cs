using System.Threading.Channels;

namespace PelmeTro.API.Services;

/// <summary>Сигнал от хост-агента о том, что появился доступный публичный адрес.</summary>
public sealed class AgentAvailabilityNotifier : IAgentAvailabilityNotifier
{
    /// <summary>
    /// One unbounded queue per waiting service, so signals are never dropped or blocked; every
    /// written URL stays queued in each of them until that service takes it.
    /// </summary>
    private readonly List<Channel<string>> _channels = new();
    private Channel<string>? _channel;

    /// <summary>
    /// Every queue gets the URL: invite delivery and message delivery both wait here, and both have
    /// work for an agent that came back, even when one of them is busy as it is written.
    /// </summary>
    public void SignalAgentAvailable(string agentUrl)
    {
        lock (_channels)
            foreach (var channel in _channels)
                channel.Writer.TryWrite(agentUrl);
    }

    /// <summary>
    /// The URLs written since the first wait on this instance, in write order; cancellation ends
    /// the wait with an exception.
    /// </summary>
    public async Task<string> WaitAsync(CancellationToken ct)
    {
        lock (_channels) _channel ??= Open();
        return await _channel.Reader.ReadAsync(ct);
    }

    /// <summary>A waiter with a queue of its own, for one waiting service; signals go to every queue.</summary>
    public IAgentAvailabilityNotifier Subscribe() => new Subscription(this, Open());

    private Channel<string> Open()
    {
        var channel = Channel.CreateUnbounded<string>();
        lock (_channels) _channels.Add(channel);
        return channel;
    }

    private sealed class Subscription(AgentAvailabilityNotifier notifier, Channel<string> channel) : IAgentAvailabilityNotifier
    {
        public void SignalAgentAvailable(string agentUrl) => notifier.SignalAgentAvailable(agentUrl);

        public async Task<string> WaitAsync(CancellationToken ct) => await channel.Reader.ReadAsync(ct);
    }
}
