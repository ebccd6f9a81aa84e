using PelmeTro.API.Hubs;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.API.Services;

/// <summary>
/// SignalR implementation of INotificationPort (push-notifications to connected agents).
/// This adapter lives in the API layer and uses the SignalR hub publisher.
/// </summary>
public sealed class SignalRNotificationPort : INotificationPort
{
    private readonly INotificationHubPublisher _publisher;

    public SignalRNotificationPort(INotificationHubPublisher publisher)
    {
        _publisher = publisher;
    }

    /// <summary>
    /// The agent URL is passed through unchanged. Delivery is entirely up to the publisher.
    /// </summary>
    public void ProxyStatusChanged(string agentUrl) => _publisher.ProxyStatusChanged(agentUrl);
}
