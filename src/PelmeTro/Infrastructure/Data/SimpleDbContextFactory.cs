/*
 * Creates a new context from fixed options on each call; the caller owns and disposes it.
 */
using Microsoft.EntityFrameworkCore;

namespace PelmeTro.Infrastructure.Data;

public sealed class SimpleDbContextFactory : IDbContextFactory<PelmeTroDbContext>
{
    private readonly DbContextOptions<PelmeTroDbContext> _options;
    public SimpleDbContextFactory(DbContextOptions<PelmeTroDbContext> options) => _options = options;
    public PelmeTroDbContext CreateDbContext() => new(_options);
}
