using Microsoft.Extensions.Logging;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Core;

/// <summary>
/// One delivery pass over pending outgoing messages: sends each to its partner and moves it to
/// Sent, or schedules the next retry, or marks it Failed when the retry policy runs out.
/// </summary>
public sealed class DeliveryWorker
{
    private readonly IMessageRepository _messages;
    private readonly IAgentRepository _agents;
    private readonly IA2AMessageSender _sender;
    private readonly DeliveryRetryPolicy _retryPolicy;
    private readonly ILogger<DeliveryWorker> _logger;

    public DeliveryWorker(IMessageRepository messages, IAgentRepository agents, IA2AMessageSender sender, DeliveryRetryPolicy retryPolicy, ILogger<DeliveryWorker> logger)
    {
        _messages = messages;
        _agents = agents;
        _sender = sender;
        _retryPolicy = retryPolicy;
        _logger = logger;
    }

    /// <summary>Delivers the due pending messages; returns those now Sent or Failed.</summary>
    public async Task<IReadOnlyList<MailboxMessage>> ProcessPendingAsync(int batchSize, CancellationToken ct = default) =>
        await DeliverAsync(await _messages.GetDueOutgoingAsync(DateTime.UtcNow, batchSize, ct), ct);

    /// <summary>Delivers every pending message for one partner URL; returns those now Sent or Failed.</summary>
    public async Task<IReadOnlyList<MailboxMessage>> ProcessForTargetAsync(string url, int batchSize, CancellationToken ct = default) =>
        await DeliverAsync(await _messages.GetPendingOutgoingByPartnerAsync(url, batchSize, ct), ct);

    private async Task<IReadOnlyList<MailboxMessage>> DeliverAsync(IReadOnlyList<MailboxMessage> pending, CancellationToken ct)
    {
        var changed = new List<MailboxMessage>();
        var owners = new Dictionary<Guid, Agent?>();
        foreach (var message in pending)
        {
            if (!owners.TryGetValue(message.AgentId, out var owner))
                owners[message.AgentId] = owner = await _agents.GetByIdAsync(message.AgentId, ct);
            if (owner == null) continue;

            var dto = new AgentMessageDto
            {
                MessageId = message.Id,
                FromAgentUrl = owner.AgentUrl,
                FromAgentName = owner.Name,
                ToAgentUrl = message.PartnerAgentUrl,
                Type = message.Type,
                Content = message.Content,
                PayloadJson = message.PayloadJson,
                SentAt = message.SentAt,
                ConversationId = message.ConversationId,
                Signature = message.Signature
            };

            var now = DateTime.UtcNow;
            if (await _sender.SendMessageAsync(message.PartnerAgentUrl, dto, ct))
            {
                message.DeliveryStatus = DeliveryStatus.Sent;
                message.NextRetryAt = null;
                changed.Add(message);
            }
            else
            {
                message.NextRetryAt = _retryPolicy.ComputeNextRetryAt(message.RetryCount, now);
                message.RetryCount++;
                message.WasDelayed = true;
                if (message.NextRetryAt is null)
                {
                    message.DeliveryStatus = DeliveryStatus.Failed;
                    changed.Add(message);
                    _logger.LogWarning("Message {MessageId} to {Url}: delivery attempts exhausted", message.Id, message.PartnerAgentUrl);
                }
            }
            await _messages.UpdateAsync(message, ct);
        }
        return changed;
    }
}
