using PelmeTro.Communication.Core;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Infrastructure;

public class LocalFileService : IFileService
{
    public LocalFileService(IFileRepository files, FileStorageOptions options) { }
    public Task<FileMetadata> SaveAsync(Guid ownerAgentId, string fileName, string contentType, Stream content, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<(FileMetadata Metadata, Stream Content)?> OpenAsync(Guid id, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<FileMetadata?> GetMetadataAsync(Guid id, CancellationToken ct = default) => throw new NotImplementedException();
    public Task DeleteAsync(Guid id, CancellationToken ct = default) => throw new NotImplementedException();
}
