namespace PelmeTro.API.Services;

/// <summary>Сигнал от хост-агента о том, что появился доступный публичный адрес.</summary>
public sealed class AgentAvailabilityNotifier : IAgentAvailabilityNotifier
{
    private readonly object _gate = new();
    private readonly List<TaskCompletionSource<string>> _waiters = new();
    /// <summary>
    /// Signals written while nobody waits are kept, so they are never dropped; each is handed to
    /// the next waiter, in write order.
    /// </summary>
    private readonly Queue<string> _unseen = new();

    /// <summary>
    /// Every current waiter gets the URL: invite delivery and message delivery both wait here, and
    /// both have work for an agent that came back.
    /// </summary>
    public void SignalAgentAvailable(string agentUrl)
    {
        lock (_gate)
        {
            if (_waiters.Count == 0)
                _unseen.Enqueue(agentUrl);
            foreach (var waiter in _waiters)
                waiter.TrySetResult(agentUrl);
            _waiters.Clear();
        }
    }

    /// <summary>
    /// Cancellation ends the wait with an exception and leaves later signals to other waiters.
    /// </summary>
    public Task<string> WaitAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_unseen.TryDequeue(out var url))
                return Task.FromResult(url);
            var waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Add(waiter);
            ct.Register(() =>
            {
                lock (_gate) _waiters.Remove(waiter);
                waiter.TrySetCanceled(ct);
            });
            return waiter.Task;
        }
    }
}
