using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;
using Microsoft.AspNetCore.Mvc;

namespace PelmeTro.API.Abstractions;

/// <summary>
/// Operations that talk to other agents return IActionResult, so the HTTP status decided here
/// passes straight through to the calling controller.
/// </summary>
public interface IHandshakeService
{
    Task<IActionResult> GetCybercardByUrlAsync(string url, CancellationToken cancellationToken);
    Task<IActionResult> SendInviteAsync(InviteRequestDto request, CancellationToken cancellationToken);
    /// <summary>
    /// Both agent URLs are plain strings; this contract does not check their format.
    /// </summary>
    Task<IActionResult> EnsureContragentAsync(string fromAgentUrl, string targetUrl, CancellationToken cancellationToken);
    Task<IActionResult> PublishToHolderAsync(string fromAgentUrl, string holderUrl, CancellationToken cancellationToken);
    Task<IActionResult> RespondToInviteAsync(InviteResponseDto response, CancellationToken cancellationToken);

    /// <summary>
    /// Отправляет на targetAgentUrl запрос на подтверждение relation.
    /// Содержит callback URL обратно ко мне. Используется когда я — receiver/holder.
    /// </summary>
    Task SendRelationConfirmationRequestAsync(
        string targetAgentUrl,
        RelationRequestCallbackDto callback,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Отправляет ответ на callback (accept/reject) обратно отправителю.
    /// Используется receiver-агентом после того как proxy одобрил (или отклонил) запрос.
    /// </summary>
    Task SendRelationConfirmationResponseAsync(
        string targetAgentUrl,
        RelationResponseCallbackDto callback,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Tries to deliver an undelivered invite (BypassToken == null) by sending it to the Holder.
    /// </summary>
    Task<bool> TryDeliverInviteAsync(ProxyAgent proxyInSender, CancellationToken cancellationToken = default);
}
