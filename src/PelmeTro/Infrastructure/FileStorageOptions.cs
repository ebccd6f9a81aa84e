namespace PelmeTro.Infrastructure;

/// <summary>Where uploaded files and images are kept.</summary>
public sealed class FileStorageOptions
{
    public string RootPath { get; set; } = "data";
}
