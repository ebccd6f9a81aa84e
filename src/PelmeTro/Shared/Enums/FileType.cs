/*
 * Kind of stored file; each LocalFileService instance handles exactly one kind.
 */
namespace PelmeTro.Shared.Enums;

public enum FileType
{
    File,
    Image
}
