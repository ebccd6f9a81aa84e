/*
 * Lets agents upload, download, inspect and delete files over HTTP through IFileService. Upload,
 * Info and Delete first resolve the calling agent from a Bearer JWT and return 401 when none is
 * found; Info and Delete then require the file's OwnerAgentId to match that agent. Download takes
 * only the Guid and streams whatever the service opens.
 */
using PelmeTro.API.Middleware;
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using Microsoft.AspNetCore.Mvc;

namespace PelmeTro.API.Controllers;

/// <summary>
/// HTTP-обмен бинарными данными. WebSocket остаётся для сигнальных сообщений.
/// Авторизация: Authorization: Bearer &lt;jwt от /api/auth/verify&gt;.
/// </summary>
[ApiController]
[Route("api/files")]
[Tags("Files")]
public class FilesController : ControllerBase
{
    private readonly IFileService _fileService;
    public FilesController(IFileService fileService) => _fileService = fileService;

    /// <summary>
    /// Загрузка файла. Multipart с полем "file". Возвращает fileId для отправки в мессенджер.
    /// </summary>
    [HttpPost("upload")]
    [ProducesResponseType(typeof(FileUploadResultDto), 200)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> Upload(IFormFile file, CancellationToken ct)
    {
        // Authentication is checked before the file, so an anonymous empty upload gets 401 rather
        // than 400.
        var agent = await GetAuthenticatedAgentAsync();
        if (agent is null) return Unauthorized();

        // A missing "file" form field, which binding leaves null, and a zero-length file both
        // return 400.
        if (file is null || file.Length == 0)
            return BadRequest("File is required");

        // The stream is disposed when Upload returns, so SaveAsync must finish reading it before
        // then.
        using var stream = file.OpenReadStream();
        var meta = await _fileService.SaveAsync(agent.Id, file.FileName, file.ContentType, stream, ct);

        // IsImage is true only when the stored FileType equals FileType.Image.
        return Ok(new FileUploadResultDto
        {
            FileId = meta.Id,
            Name = meta.Name,
            Size = meta.Size,
            ContentType = meta.ContentType,
            FileType = meta.FileType,
            IsImage = meta.FileType == PelmeTro.Shared.Enums.FileType.Image
        });
    }

    /// <summary>
    /// Скачать файл по fileId. Доступ к блобу — открытый (рандомный Guid, как во многих файлоообменниках),
    /// чтобы можно было напрямую отдать URL в &lt;img src=".../api/files/{id}"&gt;. Метаданные требуют JWT.
    /// </summary>
    [HttpGet("{id:guid}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Download(Guid id, CancellationToken ct)
    {
        // No agent is resolved here; any caller holding the id gets the content.
        var result = await _fileService.OpenAsync(id, ct);
        if (result is null) return NotFound();

        var (meta, stream) = result.Value;
        // A null or blank stored content type falls back to application/octet-stream.
        var contentType = string.IsNullOrWhiteSpace(meta.ContentType)
            ? "application/octet-stream"
            : meta.ContentType;

        // The returned result disposes the stream after writing the response, so it is not wrapped
        // in using.
        return File(stream, contentType);
    }

    /// <summary>
    /// Метаданные файла. Только владелец.
    /// </summary>
    [HttpGet("{id:guid}/info")]
    [ProducesResponseType(typeof(FileMetadataDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Info(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent is null) return Unauthorized();

        var meta = await _fileService.GetMetadataAsync(id, ct);
        if (meta is null) return NotFound();

        // A missing file returns 404 before ownership is checked, so a non-owner sees 403 only for
        // ids that exist.
        if (meta.OwnerAgentId != agent.Id)
            return StatusCode(StatusCodes.Status403Forbidden);

        return Ok(ToDto(meta));
    }

    /// <summary>
    /// Удалить файл. Только владелец.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent is null) return Unauthorized();

        var meta = await _fileService.GetMetadataAsync(id, ct);
        if (meta is null) return NotFound();

        if (meta.OwnerAgentId != agent.Id)
            return StatusCode(StatusCodes.Status403Forbidden);

        // Deletion runs only after existence and ownership pass; 204 follows without checking a
        // result.
        await _fileService.DeleteAsync(id, ct);
        return NoContent();
    }

    /// <summary>
    /// Извлекает токен из заголовка и валидирует через AuthMiddleware.
    /// Формат заголовка: "Bearer &lt;token&gt;".
    /// </summary>
    private async Task<Agent?> GetAuthenticatedAgentAsync()
    {
        var header = Request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;

        // Example: "Bearer abc " becomes "abc"; the prefix match ignores case, so "bearer abc"
        // works too.
        var token = header["Bearer ".Length..].Trim();
        // Token validation and the agent lookup are done by AuthMiddleware using this request's
        // service provider.
        return await AuthMiddleware.ValidateJwtAndGetAgent(token, HttpContext.RequestServices);
    }

    private static FileMetadataDto ToDto(FileMetadata m) => new()
    {
        Id = m.Id,
        Name = m.Name,
        Size = m.Size,
        ContentType = m.ContentType,
        UploadedAt = m.UploadedAt,
        MessageId = m.MessageId,
        FileType = m.FileType,
        OwnerAgentId = m.OwnerAgentId
    };
}
