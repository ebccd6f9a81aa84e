using PelmeTro.API.Abstractions;
using PelmeTro.Contracts;
using PelmeTro.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace PelmeTro.API.Controllers;

/// <summary>
/// Every action here delegates to IHandshakeService, which returns the IActionResult itself, so the
/// status codes come from the service rather than from this controller.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Tags("Handshake")]
public class HandshakeController : ControllerBase
{
    private readonly IHandshakeService _handshakeService;

    public HandshakeController(IHandshakeService handshakeService)
    {
        _handshakeService = handshakeService;
    }

    /// <summary>
    /// Получить Cybercard агента по его URL для отображения в UI.
    /// </summary>
    [HttpGet("cybercard")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(CybercardDto), 200)]
    [ProducesResponseType(404)]
    public Task<IActionResult> GetCybercardByUrl(
        [FromQuery] string url,
        CancellationToken cancellationToken)
    {
        return _handshakeService.GetCybercardByUrlAsync(url, cancellationToken);
    }

    /// <summary>
    /// Отправить приглашение агенту.
    /// </summary>
    [HttpPost("invite")]
    [AllowAnonymous]
    [ProducesResponseType(202)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public Task<IActionResult> SendInvite(
        [FromBody] InviteRequestDto request,
        CancellationToken cancellationToken)
    {
        return _handshakeService.SendInviteAsync(request, cancellationToken);
    }

    /// <summary>
    /// Ответить на входящее приглашение.
    /// </summary>
    [HttpPost("response")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public Task<IActionResult> RespondToInvite(
        [FromBody] InviteResponseDto response,
        CancellationToken cancellationToken)
    {
        // Of the actions here, only this one and PublishToHolder lack [AllowAnonymous], so the
        // application's default authorization stays in force for them.
        return _handshakeService.RespondToInviteAsync(response, cancellationToken);
    }

    /// <summary>
    /// Гарантировать наличие контрагента.
    /// </summary>
    [HttpPost("contragent")]
    [AllowAnonymous]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public Task<IActionResult> EnsureContragent(
        [FromBody] ContragentRequestDto request,
        CancellationToken cancellationToken)
    {
        // Only the two URLs are forwarded. The DTO defaults both to "", so a body that omits them
        // passes empty strings rather than null.
        return _handshakeService.EnsureContragentAsync(
            request.FromAgentUrl, request.TargetUrl, cancellationToken);
    }

    /// <summary>
    /// Публикация контрагента в Holder находящегося на обратной связи.
    /// </summary>
    [HttpPost("publish-to-holder")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public Task<IActionResult> PublishToHolder(
        [FromBody] PublishToHolderRequestDto request,
        CancellationToken cancellationToken)
    {
        // As with EnsureContragent, an omitted FromAgentUrl or HolderUrl reaches the service as ""
        // because of the DTO defaults.
        return _handshakeService.PublishToHolderAsync(
            request.FromAgentUrl, request.HolderUrl, cancellationToken);
    }
}

/// <summary>Запрос на гарантирование контрагента.</summary>
public class ContragentRequestDto
{
    /// <summary>URL агента, делающего запрос (обычно адрес получателя пакета).</summary>
    public string FromAgentUrl { get; set; } = "";
    /// <summary>URL целевого агента, с которым нужно обеспечить контрагентство.</summary>
    public string TargetUrl { get; set; } = "";
}

/// <summary>Запрос на публикацию контрагента в Holder.</summary>
public class PublishToHolderRequestDto
{
    /// <summary>URL агента, передающего пакет (получатель + отправитель в inbox).</summary>
    public string FromAgentUrl { get; set; } = "";
    /// <summary>URL Holder-сервера, в которого нужно опубликовать контрагента.</summary>
    public string HolderUrl { get; set; } = "";
}
