/*
 * Storage port for file records: lists the files one agent owns, finds one record by id, and adds
 * or deletes a record.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

public interface IFileRepository
{
    Task<IReadOnlyList<FileMetadata>> GetByOwnerAsync(Guid ownerAgentId, CancellationToken cancellationToken = default);
    Task<FileMetadata?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task AddAsync(FileMetadata file, CancellationToken cancellationToken = default);
    Task DeleteAsync(FileMetadata file, CancellationToken cancellationToken = default);
}
