using Microsoft.Extensions.Logging;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Models;
using PelmeTro.Domain.Services;

namespace PelmeTro.Communication.Core;

public sealed class AgentInvokeDispatcher : IRequestHandler
{
    public AgentInvokeDispatcher(string did, string name, HandshakeEngine handshake, ICommunicator communicator, ILogger<AgentInvokeDispatcher> logger, IRoomService rooms, INotificationPort? notifications, IHandshakeResponseSender responseSender) { }
    public Task<AgentRequestResult> HandleRequestAsync(IncomingRequest request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
