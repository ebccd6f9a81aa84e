/*
 * Stores and finds file metadata rows by owner agent or id through one context. Add and delete
 * each save at once in their own SaveChanges call. Reads are tracked, so a file returned by
 * GetByIdAsync can be passed straight to DeleteAsync.
 */
using Microsoft.EntityFrameworkCore;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.Infrastructure;

public sealed class FileRepository : IFileRepository
{
    private readonly PelmeTroDbContext _db;

    public FileRepository(PelmeTroDbContext db) => _db = db;

    /// <summary>
    /// An owner with no files gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<FileMetadata>> GetByOwnerAsync(Guid ownerAgentId, CancellationToken cancellationToken = default) =>
        await _db.Files.Where(f => f.OwnerAgentId == ownerAgentId).ToListAsync(cancellationToken);

    public Task<FileMetadata?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        _db.Files.FirstOrDefaultAsync(f => f.Id == id, cancellationToken);

    public async Task AddAsync(FileMetadata file, CancellationToken cancellationToken = default)
    {
        _db.Files.Add(file);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(FileMetadata file, CancellationToken cancellationToken = default)
    {
        _db.Files.Remove(file);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
