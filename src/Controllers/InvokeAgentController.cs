/*
 * Lets an authenticated caller send any request type with a raw payload to the local agent's
 * dispatcher. The body is validated first, then the dispatcher is resolved and an IncomingRequest
 * is built. Unlike the handshake and messaging controllers, every unhandled result here becomes
 * 400, whatever its status.
 */
using PelmeTro.Domain.Abstractions;
using PelmeTro.Shared;
using PelmeTro.Domain.Models;
using PelmeTro.Contracts;
using PelmeTro.API.Filters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

namespace PelmeTro.API.Controllers;

/// <summary>
/// REST-endpoint для вызова действий агента.
/// </summary>
[ApiController]
[Route("api/agent")]
[Tags("A2A")]
[A2AAuthenticate]
public class InvokeAgentController : ControllerBase
{
    private readonly IRequestDispatcherFactory _dispatchers;
    private readonly ILogger<InvokeAgentController> _logger;
    private readonly IStringLocalizer<ServerStrings> _localizer;

    public InvokeAgentController(
        IRequestDispatcherFactory dispatchers,
        ILogger<InvokeAgentController> logger,
        IStringLocalizer<ServerStrings> localizer)
    {
        _dispatchers = dispatchers;
        _logger = logger;
        _localizer = localizer;
    }

    /// <summary>
    /// Вызов действия агента через диспетчер локального агента.
    /// </summary>
    [HttpPost("invoke")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public async Task<IActionResult> Invoke(
        [FromBody] InvokeRequest? body,
        CancellationToken cancellationToken)
    {
        // A missing body, or a Type that is empty or whitespace, is rejected before any dispatcher
        // is created.
        if (body is null || string.IsNullOrWhiteSpace(body.Type))
        {
            return BadRequest(new { error = _localizer["Invoke.BodyRequired"] });
        }

        var dispatcher = await _dispatchers.CreateForLocalAgentAsync(cancellationToken);
        if (dispatcher is null)
        {
            return NotFound(new { error = _localizer["Agents.LocalNotFound"] });
        }

        // The type is trimmed, so " x " becomes "x". A missing FromUrl becomes empty, and a blank
        // payload becomes "{}". The payload is otherwise forwarded without parsing.
        var request = new IncomingRequest(
            Type: body.Type.Trim(),
            FromUrl: body.FromUrl ?? string.Empty,
            PayloadRaw: string.IsNullOrWhiteSpace(body.PayloadRaw) ? "{}" : body.PayloadRaw);

        var result = await dispatcher.HandleRequestAsync(request, cancellationToken);

        if (!result.Handled)
        {
            // The log shows the type as sent, before trimming.
            _logger.LogWarning("Invoke {Type}: {Error}", body.Type, result.Error);
            // When the dispatcher gives no Error, a localized generic failure message fills the
            // response instead.
            return BadRequest(new { error = result.Error ?? _localizer["Invoke.ProcessFailed"].Value });
        }

        return Content(result.ResponseJson ?? "{}", "application/json");
    }
}
