/*
 * Runs EF Core queries over mailbox messages, both per agent and for the outgoing delivery queue.
 * Pending() narrows the set to outgoing messages still in Pending status, and every queue query
 * builds on it. GetDueOutgoingAsync picks the messages whose retry time has come; the partner
 * queries select or list them by URL. Add saves at once, and UpdateAsync reattaches a detached
 * message before saving.
 */
using Microsoft.EntityFrameworkCore;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Infrastructure;

public sealed class MessageRepository : IMessageRepository
{
    private readonly PelmeTroDbContext _db;

    public MessageRepository(PelmeTroDbContext db) => _db = db;

    public async Task<IEnumerable<MailboxMessage>> GetUnreadByAgentIdAsync(Guid agentId, CancellationToken cancellationToken = default) =>
        await _db.Messages.Where(m => m.AgentId == agentId && !m.IsRead).ToListAsync(cancellationToken);

    public Task<MailboxMessage?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        _db.Messages.FirstOrDefaultAsync(m => m.Id == id, cancellationToken);

    public async Task<IReadOnlyList<MailboxMessage>> GetByAgentIdAsync(Guid agentId, CancellationToken cancellationToken = default) =>
        await _db.Messages.Where(m => m.AgentId == agentId).OrderBy(m => m.SentAt).ToListAsync(cancellationToken);

    /// <summary>
    /// A null NextRetryAt means the message has not been tried yet, so it is due at once; oldest
    /// SentAt first, capped at limit.
    /// </summary>
    public async Task<IReadOnlyList<MailboxMessage>> GetDueOutgoingAsync(DateTime utcNow, int limit, CancellationToken cancellationToken = default) =>
        await Pending().Where(m => m.NextRetryAt == null || m.NextRetryAt <= utcNow)
            .OrderBy(m => m.SentAt).Take(limit).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<MailboxMessage>> GetPendingOutgoingByPartnerAsync(string partnerUrl, int limit, CancellationToken cancellationToken = default)
    {
        // UrlKey.Of trims the URL, drops the trailing slash and lowercases it; the query
        // lowercases the stored URL in SQL to compare against this key.
        var key = UrlKey.Of(partnerUrl);
        return await Pending().Where(m => m.PartnerAgentUrl.ToLower() == key)
            .OrderBy(m => m.SentAt).Take(limit).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Distinct over the stored strings as they are, with no normalization applied.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPendingPartnerUrlsAsync(CancellationToken cancellationToken = default) =>
        await Pending().Select(m => m.PartnerAgentUrl).Distinct().ToListAsync(cancellationToken);

    public async Task AddAsync(MailboxMessage message, CancellationToken cancellationToken = default)
    {
        _db.Messages.Add(message);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public Task UpdateAsync(MailboxMessage message, CancellationToken cancellationToken = default) =>
        UrlKey.SaveAsync(_db, message, cancellationToken);

    /// <summary>
    /// Shared base for the three delivery-queue queries above.
    /// </summary>
    private IQueryable<MailboxMessage> Pending() =>
        _db.Messages.Where(m => m.Direction == MessageDirection.Outgoing && m.DeliveryStatus == DeliveryStatus.Pending);
}
