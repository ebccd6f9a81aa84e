using Microsoft.EntityFrameworkCore;

namespace PelmeTro.Infrastructure;

/// <summary>Shared repository helpers: the lookup key of an agent URL, and saving a possibly detached entity.</summary>
internal static class UrlKey
{
    /// <summary>URLs are compared case-insensitively, without a trailing slash.</summary>
    public static string Of(string? url) => (url ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();

    public static async Task SaveAsync<T>(DbContext db, T entity, CancellationToken cancellationToken) where T : class
    {
        if (db.Entry(entity).State == EntityState.Detached)
            db.Update(entity);
        await db.SaveChangesAsync(cancellationToken);
    }
}
