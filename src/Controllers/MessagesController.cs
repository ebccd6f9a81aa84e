using Microsoft.AspNetCore.Mvc;
using PelmeTro.API.Mappers;
using PelmeTro.API.Services;
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.API.Controllers;

/// <summary>
/// Direct messages of the request's agent (its agent context): sending one to a counterparty, which
/// the delivery service carries, and marking an incoming one read, which tells the partner.
/// </summary>
[ApiController]
[Route("api/messages")]
[Tags("Messages")]
public class MessagesController : ControllerBase
{
    private readonly IAgentContextAccessor _agentContext;
    private readonly IAgentRepository _agents;
    private readonly IProxyRepository _proxies;
    private readonly IMessageRepository _messages;
    private readonly IA2AMessageSender _sender;
    private readonly IAgentAvailabilityNotifier _availability;
    private readonly IMessageMapper _mapper;
    private readonly ILogger<MessagesController> _logger;

    public MessagesController(IAgentContextAccessor agentContext, IAgentRepository agents, IProxyRepository proxies,
        IMessageRepository messages, IA2AMessageSender sender, IAgentAvailabilityNotifier availability,
        IMessageMapper mapper, ILogger<MessagesController> logger)
    {
        _agentContext = agentContext;
        _agents = agents;
        _proxies = proxies;
        _messages = messages;
        _sender = sender;
        _availability = availability;
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>
    /// Stores the message as pending and wakes delivery for the partner at once; while the partner
    /// is down it goes out on the delivery service's retries.
    /// </summary>
    [HttpPost("send")]
    [ProducesResponseType(typeof(MessageResponseDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<MessageResponseDto>> Send([FromBody] SendMessageRequest request, CancellationToken ct)
    {
        var agentId = _agentContext.Current?.AgentId ?? Guid.Empty;
        if (agentId == Guid.Empty) return Unauthorized();
        if (string.IsNullOrWhiteSpace(request.Content)) return BadRequest(new { error = "Content is required" });
        var proxy = await _proxies.GetByIdAsync(request.ProxyId, ct);
        if (proxy == null || proxy.AgentId != agentId) return NotFound(new { error = $"Proxy '{request.ProxyId}' not found" });

        var message = new MailboxMessage
        {
            Id = Guid.NewGuid(),
            AgentId = agentId,
            ProxyId = proxy.Id,
            PartnerAgentUrl = proxy.AgentUrl,
            PartnerAgentName = proxy.CybercardCache.PrincipalName,
            Direction = MessageDirection.Outgoing,
            Type = string.IsNullOrWhiteSpace(request.Type) ? "text" : request.Type,
            Content = request.Content,
            PayloadJson = request.PayloadJson,
            SentAt = DateTime.UtcNow,
            ConversationId = proxy.ConversationId,
            DeliveryStatus = DeliveryStatus.Pending
        };
        await _messages.AddAsync(message, ct);
        _availability.SignalAgentAvailable(proxy.AgentUrl);
        return Ok(_mapper.ToResponseDto(message));
    }

    /// <summary>Marks an incoming message read and sends the read receipt to its partner.</summary>
    [HttpPost("{id:guid}/read")]
    [ProducesResponseType(typeof(MessageResponseDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<MessageResponseDto>> MarkRead(Guid id, CancellationToken ct)
    {
        var agentId = _agentContext.Current?.AgentId ?? Guid.Empty;
        if (agentId == Guid.Empty) return Unauthorized();
        var message = await _messages.GetByIdAsync(id, ct);
        var agent = await _agents.GetByIdAsync(agentId, ct);
        if (message == null || agent == null || message.AgentId != agentId || message.Direction != MessageDirection.Incoming)
            return NotFound(new { error = $"Message '{id}' not found" });

        message.IsRead = true;
        message.ReadAt = DateTime.UtcNow;
        await _messages.UpdateAsync(message, ct);
        try
        {
            await _sender.SendReadReceiptAsync(message.PartnerAgentUrl,
                new ReadReceiptDto { MessageId = message.Id, FromAgentUrl = agent.AgentUrl, ReadAt = message.ReadAt.Value }, ct);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Read receipt for {MessageId} not delivered to {Url}", message.Id, message.PartnerAgentUrl);
        }
        return Ok(_mapper.ToResponseDto(message));
    }
}
