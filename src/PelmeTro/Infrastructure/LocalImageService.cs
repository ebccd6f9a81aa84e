using PelmeTro.Communication.Core;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Infrastructure;

/// <summary>Images on local disk under <c>RootPath/images/{id}</c>, recorded as <see cref="FileType.Image"/>.</summary>
public sealed class LocalImageService : LocalFileService, IImageService
{
    public LocalImageService(IFileRepository files, FileStorageOptions options) : base(files, options, FileType.Image, "images") { }
}
