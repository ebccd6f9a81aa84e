using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.Infrastructure;

public sealed class FileRepository : IFileRepository
{
    public FileRepository(PelmeTroDbContext db) { }
    public Task<IReadOnlyList<FileMetadata>> GetByOwnerAsync(Guid ownerAgentId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<FileMetadata?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task AddAsync(FileMetadata file, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task DeleteAsync(FileMetadata file, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
