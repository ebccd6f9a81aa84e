/*
 * Stores uploaded streams as files on local disk and keeps a metadata record for each one in the
 * file repository. SaveAsync writes the bytes under a fresh GUID path first and adds the record
 * afterwards. OpenAsync and DeleteAsync both look records up through GetMetadataAsync, so a record
 * whose FileType differs from this instance's kind counts as absent. Stored paths are relative to
 * the root that the constructor resolves.
 */
using PelmeTro.Communication.Core;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Infrastructure;

/// <summary>Files on local disk under <c>RootPath/files/{id}</c>, their metadata in <see cref="IFileRepository"/>.</summary>
public class LocalFileService : IFileService
{
    private readonly IFileRepository _files;
    /// <summary>
    /// Absolute form of the configured root; each access combines a record's relative StoragePath
    /// with it.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Kind stamped on every saved record and required on every lookup; LocalImageService passes
    /// Image with the folder "images".
    /// </summary>
    private readonly FileType _fileType;
    private readonly string _folder;

    public LocalFileService(IFileRepository files, FileStorageOptions options) : this(files, options, FileType.File, "files") { }

    protected LocalFileService(IFileRepository files, FileStorageOptions options, FileType fileType, string folder)
    {
        _files = files;
        _root = Path.GetFullPath(options.RootPath);
        _fileType = fileType;
        _folder = folder;
    }

    public async Task<FileMetadata> SaveAsync(Guid ownerAgentId, string fileName, string contentType, Stream content, CancellationToken ct = default)
    {
        var id = Guid.NewGuid();
        // The "N" format gives 32 hex digits without dashes, e.g. files/3f2a…; this relative path
        // is stored, not the full one.
        var storagePath = Path.Combine(_folder, id.ToString("N"));
        var fullPath = Path.Combine(_root, storagePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        long size;
        await using (var file = File.Create(fullPath))
        {
            await content.CopyToAsync(file, ct);
            // Read before the stream is disposed, this is the number of bytes written.
            size = file.Length;
        }

        var meta = new FileMetadata
        {
            Id = id,
            OwnerAgentId = ownerAgentId,
            Name = fileName,
            Size = size,
            ContentType = contentType,
            UploadedAt = DateTime.UtcNow,
            FileType = _fileType,
            StoragePath = storagePath
        };
        // The record is added only after the copy has finished, so lookups cannot reach a file
        // that is still being written.
        await _files.AddAsync(meta, ct);
        return meta;
    }

    public async Task<(FileMetadata Metadata, Stream Content)?> OpenAsync(Guid id, CancellationToken ct = default)
    {
        var meta = await GetMetadataAsync(id, ct);
        if (meta is null) return null;
        var fullPath = Path.Combine(_root, meta.StoragePath);
        if (!File.Exists(fullPath)) return null;
        // FileShare.Delete lets DeleteAsync remove the file while a reader still has it open; the
        // caller must dispose the returned stream.
        return (meta, new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920, useAsync: true));
    }

    /// <summary>The record, or null when unknown or of the other kind (file vs image).</summary>
    public async Task<FileMetadata?> GetMetadataAsync(Guid id, CancellationToken ct = default)
    {
        var meta = await _files.GetByIdAsync(id, ct);
        // Null both when the id is unknown and when the record belongs to the other kind.
        return meta?.FileType == _fileType ? meta : null;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var meta = await GetMetadataAsync(id, ct);
        if (meta is null) return;
        // File.Delete does not throw for a file that is already gone, so the record is still
        // removed.
        File.Delete(Path.Combine(_root, meta.StoragePath));
        await _files.DeleteAsync(meta, ct);
    }
}
