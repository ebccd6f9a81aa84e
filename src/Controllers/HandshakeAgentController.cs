/*
 * Receives handshake, relation and URI-change callbacks from other agents over HTTP and passes
 * each one to the local agent's request dispatcher. Each public action pairs its body with a fixed
 * message-type identifier and calls DispatchAsync. DispatchAsync resolves the dispatcher,
 * serializes the body into an IncomingRequest and awaits the result. ToActionResult then turns
 * that result into the HTTP response. The A2AAuthenticate attribute on the class applies to every
 * action here.
 */
using PelmeTro.Domain.Abstractions;
using PelmeTro.Shared;
using PelmeTro.Domain.Models;
using PelmeTro.Contracts;
using System.Text.Json;
using PelmeTro.API.Filters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

namespace PelmeTro.API.Controllers;

/// <summary>
/// HTTP transport for agent-to-agent handshake operations (invite, response, relations).
/// Each message is dispatched via <see cref="IRequestDispatcherFactory.CreateForLocalAgentAsync"/>
/// to the local agent's dispatcher.
/// </summary>
[ApiController]
[Route("api/agent/handshake")]
[Tags("HandshakeAgent")]
[A2AAuthenticate]
public class HandshakeAgentController : ControllerBase
{
    private readonly IRequestDispatcherFactory _dispatchers;
    private readonly ILogger<HandshakeAgentController> _logger;
    private readonly IStringLocalizer<ServerStrings> _localizer;

    public HandshakeAgentController(
        IRequestDispatcherFactory dispatchers,
        ILogger<HandshakeAgentController> logger,
        IStringLocalizer<ServerStrings> localizer)
    {
        _dispatchers = dispatchers;
        _logger = logger;
        _localizer = localizer;
    }

    /// <summary>POST invite from contragent (B → A).</summary>
    [HttpPost("invite")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public Task<IActionResult> ReceiveInvite(
        [FromBody] AgentInviteCallbackDto callback,
        CancellationToken cancellationToken)
    {
        // This is logged at warning level, and before dispatch, so the invite is recorded even
        // when no local agent exists and the call ends in 404.
        _logger.LogWarning("[A2A-RECV] ← Получено приглашение: from={FromUrl} to={ToUrl}", callback.FromAgentUrl, callback.ToAgentUrl);
        return DispatchAsync(
            "https://pelmetro.org/a2a/handshake/1.0/invite",
            callback,
            cancellationToken);
    }

    /// <summary>POST handshake response from B → A.</summary>
    [HttpPost("response/callback")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public Task<IActionResult> ReceiveResponse(
        [FromBody] AgentResponseCallbackDto callback,
        CancellationToken cancellationToken)
    {
        return DispatchAsync(
            "https://pelmetro.org/a2a/handshake/1.0/response",
            callback,
            cancellationToken);
    }

    /// <summary>POST relation request from sender (A → B notification).</summary>
    [HttpPost("relation/request")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public Task<IActionResult> ReceiveRelationRequest(
        [FromBody] RelationRequestCallbackDto callback,
        CancellationToken cancellationToken)
    {
        return DispatchAsync(
            "https://pelmetro.org/a2a/relations/1.0/request",
            callback,
            cancellationToken);
    }

    /// <summary>POST relation response from sender to the agent who initiated the request (B → A).</summary>
    [HttpPost("relation/response")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public Task<IActionResult> ReceiveRelationResponse(
        [FromBody] RelationResponseCallbackDto callback,
        CancellationToken cancellationToken)
    {
        return DispatchAsync(
            "https://pelmetro.org/a2a/relations/1.0/response",
            callback,
            cancellationToken);
    }

    /// <summary>
    /// Уведомление об изменении публичного URI агента.
    /// </summary>
    [HttpPost("uri-changed")]
    [ProducesResponseType(200)]
    public Task<IActionResult> ReceiveUriChange(
        [FromBody] AgentUriChangeDto dto,
        CancellationToken cancellationToken)
    {
        // This is logged before dispatch, so the old and new URLs appear even if the dispatcher
        // later rejects the change.
        _logger.LogInformation("URI change: {OldUrl} → {NewUrl}", dto.OldAgentUrl, dto.NewAgentUrl);
        return DispatchAsync(
            "https://pelmetro.org/a2a/identity/1.0/uri-changed",
            dto,
            cancellationToken);
    }

    /// <summary>
    /// Shared by every action: the type string selects the handler inside the dispatcher, and the
    /// payload is any DTO. The result passes through ToActionResult.
    /// </summary>
    private async Task<IActionResult> DispatchAsync(
        string type,
        object payload,
        CancellationToken cancellationToken)
    {
        // A null dispatcher means no local agent is available. The action then answers 404 with a
        // localized message and dispatches nothing.
        var dispatcher = await _dispatchers.CreateForLocalAgentAsync(cancellationToken);
        if (dispatcher is null)
        {
            return NotFound(new { error = _localizer["Agents.LocalNotFound"] });
        }

        // FromUrl is left empty for all these callbacks, so any sender identity reaches the
        // handler only inside the payload. The DTO is serialized with default System.Text.Json
        // options, so property names keep their declared casing.
        var request = new IncomingRequest(
            Type: type,
            FromUrl: string.Empty,
            PayloadRaw: JsonSerializer.Serialize(payload));

        var result = await dispatcher.HandleRequestAsync(request, cancellationToken);

        return ToActionResult(result);
    }

    /// <summary>
    /// Handled results pass the dispatcher's JSON through unchanged. Unhandled results map the
    /// status to 404, 409 or 400, with the dispatcher's Error as the body.
    /// </summary>
    private IActionResult ToActionResult(AgentRequestResult result)
    {
        if (result.Handled)
        {
            // A handled result with null ResponseJson still yields a valid JSON body, the empty
            // object "{}".
            return Content(result.ResponseJson ?? "{}", "application/json");
        }

        // Any status not listed here, including an unhandled result with an unexpected status,
        // becomes a bare 500 with no body.
        return result.Status switch
        {
            AgentRequestStatus.NotFound      => NotFound(result.Error),
            AgentRequestStatus.Conflict      => Conflict(result.Error),
            AgentRequestStatus.InvalidRequest => BadRequest(result.Error),
            _                                => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }
}
