namespace PelmeTro.Infrastructure.Data;

public static class DbUsageCalculator
{
    public static Task<long> SumAgentBytesAsync(PelmeTroDbContext db, Guid agentId) => throw new NotImplementedException();
}
