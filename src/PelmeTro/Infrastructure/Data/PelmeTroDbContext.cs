using Microsoft.EntityFrameworkCore;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Infrastructure.Data;

public class PelmeTroDbContext : DbContext
{
    public PelmeTroDbContext(DbContextOptions<PelmeTroDbContext> options) : base(options) { }
    public DbSet<Agent> Agents => Set<Agent>();
    public DbSet<ProxyAgent> Proxies => Set<ProxyAgent>();
    public DbSet<MailboxMessage> Messages => Set<MailboxMessage>();
}
