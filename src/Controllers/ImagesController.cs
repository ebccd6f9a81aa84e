/*
 * Uploads, serves, describes and deletes images through IImageService. Upload, Info and Delete
 * find the caller by reading a Bearer token from the Authorization header and validating it with
 * AuthMiddleware.ValidateJwtAndGetAgent. Info and Delete also require the stored owner to match
 * the caller, and answer 403 otherwise. Download takes no token and streams an image by its id
 * alone.
 */
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Entities;
using PelmeTro.API.Middleware;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace PelmeTro.API.Controllers;

/// <summary>
/// REST API для работы с изображениями
/// </summary>
[ApiController]
[Route("api/images")]
[Tags("Images")]
public class ImagesController : ControllerBase
{
    private readonly IImageService _imageService;

    public ImagesController(IImageService imageService)
    {
        _imageService = imageService;
    }

    /// <summary>
    /// Загружает новое изображение
    /// </summary>
    [HttpPost("upload")]
    [ProducesResponseType(typeof(FileUploadResultDto), 200)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> Upload(IFormFile file, CancellationToken ct)
    {
        // Authentication is checked before the file, so an unauthenticated request with no file
        // gets 401, not 400.
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();
        if (file == null || file.Length == 0) return BadRequest("File is required");

        // The using declaration disposes the upload stream when the method returns, so SaveAsync
        // must finish reading it before its await completes.
        using var stream = file.OpenReadStream();
        var saved = await _imageService.SaveAsync(
            agent.Id,
            file.FileName,
            file.ContentType,
            stream,
            ct);

        // IsImage is set to true unconditionally, whatever content type the client sent.
        return Ok(new FileUploadResultDto
        {
            FileId = saved.Id,
            Name = saved.Name,
            Size = saved.Size,
            ContentType = saved.ContentType,
            FileType = saved.FileType,
            IsImage = true
        });
    }

    /// <summary>
    /// Получает изображение по идентификатору
    /// </summary>
    [HttpGet("{id:guid}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Download(Guid id, CancellationToken ct)
    {
        // A null result means the id is unknown. Otherwise the value carries both the metadata and
        // an open content stream.
        var opened = await _imageService.OpenAsync(id, ct);
        if (opened == null) return NotFound();

        var (metadata, stream) = opened.Value;
        // A missing or whitespace-only stored content type falls back to the generic binary type.
        var contentType = string.IsNullOrWhiteSpace(metadata.ContentType)
            ? "application/octet-stream"
            : metadata.ContentType;

        // FileStreamResult writes the stream to the response and disposes it afterwards, so the
        // stream is not disposed here.
        return File(stream, contentType);
    }

    /// <summary>
    /// Получает метаданные изображения
    /// </summary>
    [HttpGet("{id:guid}/info")]
    [ProducesResponseType(typeof(FileMetadataDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Info(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();

        var metadata = await _imageService.GetMetadataAsync(id, ct);
        if (metadata == null) return NotFound();
        // The owner check runs only after the image is found, so an unknown id gives 404 even when
        // the caller would not own it.
        if (metadata.OwnerAgentId != agent.Id) return StatusCode(StatusCodes.Status403Forbidden);

        return Ok(ToDto(metadata));
    }

    /// <summary>
    /// Удаляет изображение по идентификатору
    /// </summary>
    [HttpDelete("{id:guid}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var agent = await GetAuthenticatedAgentAsync();
        if (agent == null) return Unauthorized();

        var metadata = await _imageService.GetMetadataAsync(id, ct);
        if (metadata == null) return NotFound();
        if (metadata.OwnerAgentId != agent.Id) return StatusCode(StatusCodes.Status403Forbidden);

        // Deletion runs only after the 404 and 403 checks, so a caller cannot remove another
        // agent's image.
        await _imageService.DeleteAsync(id, ct);
        return NoContent();
    }

    private async Task<Agent?> GetAuthenticatedAgentAsync()
    {
        // Only the first Authorization header value is considered.
        var authHeader = Request.Headers.Authorization.FirstOrDefault();
        // The prefix check ignores case, so "bearer abc" is accepted as well as "Bearer abc".
        if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;

        // Surrounding spaces are trimmed from the token. For example, "Bearer  abc " yields "abc".
        var token = authHeader.Substring("Bearer ".Length).Trim();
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
