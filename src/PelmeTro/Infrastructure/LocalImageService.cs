using PelmeTro.Communication.Core;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Infrastructure;

public sealed class LocalImageService : LocalFileService, IImageService
{
    public LocalImageService(IFileRepository files, FileStorageOptions options) : base(files, options) { }
}
