using System.Text.Json;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Core;

/// <summary>The local agent's mailbox: stores relayed messages and applies read receipts.</summary>
public sealed class MailboxCommunicator : ICommunicator
{
    private readonly IAgentRepository _agents;
    private readonly IMessageRepository _messages;
    private readonly IProxyRepository _proxies;

    public MailboxCommunicator(IAgentRepository agents, IMessageRepository messages, IProxyRepository proxies)
    {
        _agents = agents;
        _messages = messages;
        _proxies = proxies;
    }

    public async Task<AgentRequestResult> ReceiveAsync(string localDid, AgentMessageDto message, CancellationToken ct = default)
    {
        var agent = await _agents.GetByDidAsync(localDid, ct);
        if (agent == null) return AgentRequestResult.NotFound($"Local agent '{localDid}' not found");
        if (string.IsNullOrWhiteSpace(message.FromAgentUrl)) return AgentRequestResult.Invalid("FromAgentUrl is required");
        if (string.IsNullOrWhiteSpace(message.Content) && string.IsNullOrWhiteSpace(message.PayloadJson))
            return AgentRequestResult.Invalid("Message has neither Content nor PayloadJson");

        var id = message.MessageId;
        if (id == Guid.Empty || await _messages.GetByIdAsync(id, ct) != null) id = Guid.NewGuid();
        var proxy = await _proxies.GetByAgentAndTargetAsync(agent.Id, message.FromAgentUrl, ct);

        await _messages.AddAsync(new MailboxMessage
        {
            Id = id,
            AgentId = agent.Id,
            ProxyId = proxy?.Id,
            PartnerAgentUrl = message.FromAgentUrl,
            PartnerAgentName = message.FromAgentName,
            Direction = MessageDirection.Incoming,
            Type = string.IsNullOrWhiteSpace(message.Type) ? "text" : message.Type,
            Content = message.Content,
            PayloadJson = message.PayloadJson,
            SentAt = message.SentAt == default ? DateTime.UtcNow : message.SentAt,
            ConversationId = message.ConversationId,
            Signature = message.Signature,
            DeliveryStatus = DeliveryStatus.Sent
        }, ct);

        return AgentRequestResult.Ok(JsonSerializer.Serialize(new { status = "ok", messageId = id }));
    }

    public async Task<AgentRequestResult> ApplyReadReceiptAsync(string localDid, ReadReceiptDto receipt, CancellationToken ct = default)
    {
        var agent = await _agents.GetByDidAsync(localDid, ct);
        if (agent == null) return AgentRequestResult.NotFound($"Local agent '{localDid}' not found");

        var message = await _messages.GetByIdAsync(receipt.MessageId, ct);
        if (message == null || message.AgentId != agent.Id || message.Direction != MessageDirection.Outgoing)
            return AgentRequestResult.NotFound($"Message '{receipt.MessageId}' not found");

        message.IsRead = true;
        message.ReadAt = receipt.ReadAt == default ? DateTime.UtcNow : receipt.ReadAt;
        await _messages.UpdateAsync(message, ct);
        return AgentRequestResult.Ok(JsonSerializer.Serialize(new { status = "ok", messageId = message.Id }));
    }
}
