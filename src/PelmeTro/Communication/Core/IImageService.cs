namespace PelmeTro.Communication.Core;

/// <summary>The file service for images: the same operations, stored as <c>FileType.Image</c>.</summary>
public interface IImageService : IFileService
{
}
