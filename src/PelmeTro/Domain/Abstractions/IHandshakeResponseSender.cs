using PelmeTro.Contracts;

namespace PelmeTro.Domain.Abstractions;

/// <summary>Sends an invite decision back to the agent that sent the invite.</summary>
public interface IHandshakeResponseSender
{
    Task SendResponseAsync(string senderUrl, AgentResponseCallbackDto callback, CancellationToken cancellationToken = default);
}
