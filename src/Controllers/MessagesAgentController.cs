/*
 * Receives relayed messages and read receipts from other agents and forwards them to the local
 * agent's dispatcher under fixed type identifiers. Each request carries the sender URL taken from
 * the DTO. Only a handled relay triggers a MessageReceived notification through the hub publisher.
 * Read receipts that arrive with no local agent are acknowledged with 200 "ignored" instead of
 * 404. The local ToActionResult has no Conflict branch, so a Conflict status ends as 500 here.
 */
using PelmeTro.API.Hubs;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Shared;
using PelmeTro.Communication.Models;
using PelmeTro.Domain.Models;
using PelmeTro.API.Filters;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Microsoft.Extensions.Localization;

namespace PelmeTro.API.Controllers;

/// <summary>
/// HTTP transport for A2A messaging operations (relay, read receipts).
/// Each action dispatches via <see cref="IRequestDispatcherFactory.CreateForLocalAgentAsync"/>
/// to the local agent's dispatcher.
/// </summary>
[ApiController]
[Route("api/agent/messages")]
[Tags("MessagesAgent")]
[A2AAuthenticate]
public class MessagesAgentController : ControllerBase
{
    private readonly IRequestDispatcherFactory _dispatchers;
    private readonly INotificationHubPublisher _publisher;
    private readonly ILogger<MessagesAgentController> _logger;
    private readonly IStringLocalizer<ServerStrings> _localizer;

    public MessagesAgentController(
        IRequestDispatcherFactory dispatchers,
        INotificationHubPublisher publisher,
        ILogger<MessagesAgentController> logger,
        IStringLocalizer<ServerStrings> localizer)
    {
        _dispatchers = dispatchers;
        _publisher = publisher;
        _logger = logger;
        _localizer = localizer;
    }

    /// <summary>POST incoming message envelope from sender.</summary>
    [HttpPost("receive")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public async Task<IActionResult> ReceiveMessage(
        [FromBody] AgentMessageDto message,
        CancellationToken cancellationToken)
    {
        // With no local agent, an incoming message is refused with 404 rather than silently
        // dropped.
        var dispatcher = await _dispatchers.CreateForLocalAgentAsync(cancellationToken);
        if (dispatcher is null)
        {
            return NotFound(new { error = _localizer["Agents.LocalNotFound"] });
        }

        // A null sender URL becomes empty for the request, and the whole DTO becomes the payload.
        var request = new IncomingRequest(
            Type: "https://pelmetro.org/a2a/messaging/1.0/relay",
            FromUrl: message.FromAgentUrl ?? string.Empty,
            PayloadRaw: JsonSerializer.Serialize(message));

        var result = await dispatcher.HandleRequestAsync(request, cancellationToken);

        // The notification is pushed only after the dispatcher accepts the message, so rejected
        // messages never reach connected clients.
        if (result.Handled)
        {
            _logger.LogInformation("A2A: pushing MessageReceived for {FromUrl}", message.FromAgentUrl);
            _publisher.MessageReceived(message.FromAgentUrl);
        }

        return ToActionResult(result);
    }

    /// <summary>POST read receipt from recipient back to sender.</summary>
    [HttpPost("read-receipt")]
    [ProducesResponseType(200)]
    public async Task<IActionResult> ReadReceipt(
        [FromBody] ReadReceiptDto receipt,
        CancellationToken cancellationToken)
    {
        // Unlike a relay, a receipt with no local agent is acknowledged with 200 and a status of
        // "ignored", so the sender does not see an error.
        var dispatcher = await _dispatchers.CreateForLocalAgentAsync(cancellationToken);
        if (dispatcher is null)
        {
            _logger.LogWarning("Read receipt: локальный агент не найден — игнорируем");
            return Ok(new { status = "ignored" });
        }

        var request = new IncomingRequest(
            Type: "https://pelmetro.org/a2a/messaging/1.0/read-receipt",
            FromUrl: receipt.FromAgentUrl ?? string.Empty,
            PayloadRaw: JsonSerializer.Serialize(receipt));

        var result = await dispatcher.HandleRequestAsync(request, cancellationToken);
        return ToActionResult(result);
    }

    /// <summary>
    /// Handled results return the dispatcher's JSON, with "{}" standing in when it is null.
    /// NotFound and InvalidRequest map to 404 and 400. Every other status becomes a bare 500.
    /// </summary>
    private IActionResult ToActionResult(AgentRequestResult result)
    {
        if (result.Handled)
        {
            return Content(result.ResponseJson ?? "{}", "application/json");
        }

        return result.Status switch
        {
            AgentRequestStatus.NotFound      => NotFound(result.Error),
            AgentRequestStatus.InvalidRequest => BadRequest(result.Error),
            _                                => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }
}
