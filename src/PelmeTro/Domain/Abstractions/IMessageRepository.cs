using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

public interface IMessageRepository
{
    Task<IEnumerable<MailboxMessage>> GetUnreadByAgentIdAsync(Guid agentId, CancellationToken cancellationToken = default);
    Task<MailboxMessage?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MailboxMessage>> GetByAgentIdAsync(Guid agentId, CancellationToken cancellationToken = default);
    /// <summary>Outgoing messages still pending whose retry time has come (or never was set).</summary>
    Task<IReadOnlyList<MailboxMessage>> GetDueOutgoingAsync(DateTime utcNow, int limit, CancellationToken cancellationToken = default);
    /// <summary>Outgoing messages still pending for one partner URL, whatever their retry time.</summary>
    Task<IReadOnlyList<MailboxMessage>> GetPendingOutgoingByPartnerAsync(string partnerUrl, int limit, CancellationToken cancellationToken = default);
    /// <summary>Distinct partner URLs of pending outgoing messages.</summary>
    Task<IReadOnlyList<string>> GetPendingPartnerUrlsAsync(CancellationToken cancellationToken = default);
    Task AddAsync(MailboxMessage message, CancellationToken cancellationToken = default);
    Task UpdateAsync(MailboxMessage message, CancellationToken cancellationToken = default);
}
