using PelmeTro.Communication.Models;
using PelmeTro.Domain.Models;

namespace PelmeTro.Communication.Core;

/// <summary>The local agent's mailbox port for messages arriving from other agents.</summary>
public interface ICommunicator
{
    /// <summary>Stores a relayed message as an incoming, unread message of the agent with this DID.</summary>
    Task<AgentRequestResult> ReceiveAsync(string localDid, AgentMessageDto message, CancellationToken ct = default);
    /// <summary>Marks the matching outgoing message of the agent with this DID as read.</summary>
    Task<AgentRequestResult> ApplyReadReceiptAsync(string localDid, ReadReceiptDto receipt, CancellationToken ct = default);
}
