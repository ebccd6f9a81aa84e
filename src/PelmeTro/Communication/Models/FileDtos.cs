/*
 * Plain data shapes for files: one returned after an upload, one describing a stored file. Both
 * carry a name, a size in bytes, an optional content type and a FileType value.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Models;

public class FileUploadResultDto
{
    public Guid FileId { get; set; }
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public string? ContentType { get; set; }
    public FileType FileType { get; set; }
    public bool IsImage { get; set; }
}

public class FileMetadataDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public string? ContentType { get; set; }
    public DateTime UploadedAt { get; set; }
    /// <summary>
    /// Nullable, so a stored file need not be tied to a message.
    /// </summary>
    public Guid? MessageId { get; set; }
    public FileType FileType { get; set; }
    public Guid OwnerAgentId { get; set; }
}
