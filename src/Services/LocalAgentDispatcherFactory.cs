using PelmeTro.Communication.Core;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Services;
using PelmeTro.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PelmeTro.API.Services;

/// <summary>
/// Строит обработчик запросов для ЛОКАЛЬНОГО агента: агент ищется по <c>BaseUrl</c>
/// из конфигурации, обработка идёт через <see cref="AgentInvokeDispatcher"/>.
/// </summary>
public sealed class LocalAgentDispatcherFactory : IRequestDispatcherFactory
{
    private readonly IAgentRepository _agents;
    private readonly HandshakeEngine _handshake;
    private readonly ICommunicator _communicator;
    private readonly IRoomService _rooms;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AgentInvokeDispatcher> _logger;
    private readonly IHandshakeResponseSender _responseSender;

    public LocalAgentDispatcherFactory(
        IAgentRepository agents,
        HandshakeEngine handshake,
        ICommunicator communicator,
        IRoomService rooms,
        IConfiguration configuration,
        ILogger<AgentInvokeDispatcher> logger,
        IHandshakeResponseSender responseSender)
    {
        _agents = agents;
        _handshake = handshake;
        _communicator = communicator;
        _rooms = rooms;
        _configuration = configuration;
        _logger = logger;
        _responseSender = responseSender;
    }

    public async Task<IRequestHandler?> CreateForLocalAgentAsync(CancellationToken cancellationToken = default)
    {
        // A missing BaseUrl is looked up as an empty string rather than causing an exception,
        // which in practice finds no agent and yields null.
        var baseUrl = _configuration["BaseUrl"] ?? string.Empty;
        var agent = await _agents.GetByUrlAsync(baseUrl, cancellationToken);
        // Without a DID the dispatcher cannot act for the agent, so no handler is created.
        if (agent == null || string.IsNullOrWhiteSpace(agent.Did)) return null;
        return new AgentInvokeDispatcher(
            agent.Did, agent.Name, _handshake, _communicator, _logger, _rooms, null, _responseSender);
    }
}
