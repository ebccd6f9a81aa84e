using PelmeTro.Domain.Entities;

namespace PelmeTro.Communication.Core;

public interface IFileService
{
    Task<FileMetadata> SaveAsync(Guid ownerAgentId, string fileName, string contentType, Stream content, CancellationToken ct = default);
    Task<(FileMetadata Metadata, Stream Content)?> OpenAsync(Guid id, CancellationToken ct = default);
    Task<FileMetadata?> GetMetadataAsync(Guid id, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
