namespace PelmeTro.API.Hubs;

/// <summary>
/// Абстракция над NotificationHub, чтобы <see cref="PelmeTro.API.Services.NotificationService"/>
/// не зависел напрямую от SignalR-хаба и мог быть замокан в тестах.
/// </summary>
public interface INotificationHubPublisher
{
    /// <summary>
    /// Peer and proxy events carry only the agent URL, so clients have to fetch the current state
    /// themselves.
    /// </summary>
    void PeerStatusChanged(string agentUrl);
    void RoomInvite(Guid roomId, string roomName);
    void RoomMessage(Guid roomId);
    void RoomJoined(Guid roomId, string roomName);
    /// <summary>
    /// The icon defaults to a bell, and a null navigation target means nothing to open.
    /// </summary>
    void Notification(string title, string message, string icon = "🔔", string? navigationTarget = null);
    void MessageReceived(string fromAgentUrl);
    void ProxyStatusChanged(string agentUrl);
    void DeliveryFailed(Guid messageId);
}
