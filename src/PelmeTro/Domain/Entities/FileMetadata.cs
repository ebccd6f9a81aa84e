using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

/// <summary>A stored file's record; its bytes lie under the files root.</summary>
public class FileMetadata
{
    public Guid Id { get; set; }
    public Guid OwnerAgentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public string? ContentType { get; set; }
    public DateTime UploadedAt { get; set; }
    public Guid? MessageId { get; set; }
    public FileType FileType { get; set; }
    public string StoragePath { get; set; } = string.Empty;
}
