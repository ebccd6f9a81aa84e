using PelmeTro.Communication.Models;
using PelmeTro.Domain.Models;

namespace PelmeTro.Communication.Core;

public sealed class MailboxCommunicator : ICommunicator
{
    public Task<AgentRequestResult> ReceiveAsync(string localDid, AgentMessageDto message, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<AgentRequestResult> ApplyReadReceiptAsync(string localDid, ReadReceiptDto receipt, CancellationToken ct = default) => throw new NotImplementedException();
}
