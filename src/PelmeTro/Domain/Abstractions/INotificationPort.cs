namespace PelmeTro.Domain.Abstractions;

/// <summary>Push notifications to the agent's connected browsers.</summary>
public interface INotificationPort
{
    void ProxyStatusChanged(string agentUrl);
}
