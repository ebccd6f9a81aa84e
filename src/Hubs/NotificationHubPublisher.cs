/*
 * Pushes server-side events to every browser connected to NotificationHub through IHubContext, so
 * it can run outside any hub invocation. Each public method names one client event and its
 * arguments, then passes a send delegate to Publish. Publish starts the send without awaiting it,
 * so callers never wait on clients. Neither targeted connections nor groups are used; every event
 * reaches all clients.
 */
using Microsoft.AspNetCore.SignalR;
using PelmeTro.Contracts;

namespace PelmeTro.API.Hubs;

/// <summary>
/// Wypychanie zdarzeń do przeglądarki przez NotificationHub (broadcast do wszystkich klientów):
/// PeerStatusChanged(agentUrl), RoomInvite(roomId, roomName), RoomMessage(roomId),
/// RoomJoined(roomId, roomName), Notification(title, message, icon, navigationTarget),
/// MessageReceived(fromAgentUrl), ProxyStatusChanged(agentUrl), DeliveryFailed(messageId).
/// </summary>
public sealed class NotificationHubPublisher : INotificationHubPublisher
{
    /// <summary>
    /// The hub context can reach the hub's clients without an active connection, which lets plain
    /// services use this publisher.
    /// </summary>
    private readonly IHubContext<NotificationHub> _hub;
    private readonly ILogger<NotificationHubPublisher> _logger;

    public NotificationHubPublisher(IHubContext<NotificationHub> hub, ILogger<NotificationHubPublisher> logger)
    {
        _hub = hub;
        _logger = logger;
    }

    /// <summary>
    /// The logged argument text is built eagerly, before the send starts, on every call.
    /// </summary>
    public void PeerStatusChanged(string agentUrl) => Publish("PeerStatusChanged", $"agentUrl={agentUrl}",
        () => _hub.Clients.All.SendAsync("PeerStatusChanged", agentUrl));

    // Zaproszenie do pokoju.
    public void RoomInvite(Guid roomId, string roomName) =>
        Publish("RoomInvite", $"roomId={roomId} name={roomName}",
            () => _hub.Clients.All.SendAsync("RoomInvite", roomId, roomName));

    // Nowa wiadomość w pokoju.
    public void RoomMessage(Guid roomId) =>
        Publish("RoomMessage", $"roomId={roomId}",
            () => _hub.Clients.All.SendAsync("RoomMessage", roomId));

    public void RoomJoined(Guid roomId, string roomName) =>
        Publish("RoomJoined", $"roomId={roomId} name={roomName}",
            () => _hub.Clients.All.SendAsync("RoomJoined", roomId, roomName));

    /// <summary>
    /// The default icon matches the one used by NotificationHub.SendNotification, so both paths
    /// send the same five arguments in the same order.
    /// </summary>
    public void Notification(string title, string message, string icon = "🔔",
        string? navigationTarget = null) =>
        Publish("Notification", $"title={title} nav={navigationTarget}",
            () => _hub.Clients.All.SendAsync("Notification", title, message, icon, navigationTarget));

    public void MessageReceived(string fromAgentUrl) =>
        Publish("MessageReceived", $"from={fromAgentUrl}",
            () => _hub.Clients.All.SendAsync("MessageReceived", fromAgentUrl));

    public void ProxyStatusChanged(string agentUrl) =>
        Publish("ProxyStatusChanged", $"agentUrl={agentUrl}",
            () => _hub.Clients.All.SendAsync("ProxyStatusChanged", agentUrl));

    public void DeliveryFailed(Guid messageId) =>
        Publish("DeliveryFailed", $"messageId={messageId}",
            () => _hub.Clients.All.SendAsync("DeliveryFailed", messageId));

    // Fire-and-forget: wysyłka nie jest oczekiwana; błąd zgłoszony przy jej starcie jest logowany.
    private void Publish(string eventName, string args, Func<Task> send)
    {
        try
        {
            // The returned task is discarded. The catch only sees exceptions thrown while the send
            // is starting, and the information log means the send began, not that any client
            // received it.
            send();
            _logger.LogInformation("SignalR publish (push): {Event} [{Args}]", eventName, args);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SignalR publish failed: {Event} [{Args}]", eventName, args);
        }
    }
}
