using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.Infrastructure;

public sealed class MessageRepository : IMessageRepository
{
    public MessageRepository(PelmeTroDbContext db) { }
    public Task<IEnumerable<MailboxMessage>> GetUnreadByAgentIdAsync(Guid agentId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<MailboxMessage?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<MailboxMessage>> GetByAgentIdAsync(Guid agentId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<MailboxMessage>> GetDueOutgoingAsync(DateTime utcNow, int limit, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<MailboxMessage>> GetPendingOutgoingByPartnerAsync(string partnerUrl, int limit, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<string>> GetPendingPartnerUrlsAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task AddAsync(MailboxMessage message, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task UpdateAsync(MailboxMessage message, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
