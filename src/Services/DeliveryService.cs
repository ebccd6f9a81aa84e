/*
 * Runs a hosted loop that hands mailbox messages to a scoped DeliveryWorker and publishes
 * user-facing results. After an initial pass over due messages, each round waits until either the
 * interval expires or the availability notifier yields a target URL. A signal triggers delivery
 * only for that target, and a timeout triggers the general due pass. Each pass creates and
 * disposes its own DI scope. The returned messages are then turned into localized hub
 * notifications.
 */
using PelmeTro.Communication.Core;
using PelmeTro.API.Hubs;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;
using PelmeTro.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelmeTro.API.Services;

/// <summary> Hosts the message-dispatch worker: loops every <see cref="Interval"/>,
/// builds a scope, runs <see cref="DeliveryWorker"/>, and disposes between iterations so each
/// pass gets fresh scoped dependencies (DB contexts, etc). </summary>
public class DeliveryService : BackgroundService
{
    /// <summary>
    /// This is only the fallback poll period, because an availability signal ends a round's wait
    /// early.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAgentAvailabilityNotifier _notifier;
    private readonly INotificationHubPublisher _publisher;
    private readonly ILogger<DeliveryService> _logger;
    /// <summary>
    /// Used in PublishDeliveryEvents to choose the notification language for each message's
    /// AgentId.
    /// </summary>
    private readonly AgentLanguageStore _languageStore;

    public DeliveryService(IServiceScopeFactory scopeFactory, IAgentAvailabilityNotifier notifier, INotificationHubPublisher publisher, ILogger<DeliveryService> logger, AgentLanguageStore languageStore)
    {
        _scopeFactory = scopeFactory;
        _notifier = notifier;
        _publisher = publisher;
        _logger = logger;
        _languageStore = languageStore;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Drain anything that is already due, so startup does not wait a full interval.
        try { await ProcessDueAsync(stoppingToken); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
        catch (Exception ex) { _logger.LogWarning(ex, "DeliveryService startup check failed"); }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The round source is linked to stoppingToken, so a host shutdown also cancels the
                // pending delay and wait, not only round.Cancel().
                using var round = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                var pause = Task.Delay(Interval, round.Token);
                var signal = _notifier.WaitAsync(round.Token);
                // WhenAny races the timer against an availability signal; the loser is cancelled, so
                // an abandoned wait cannot take a later signal, and a new delay and wait are created
                // each iteration.
                var winner = await Task.WhenAny(pause, signal);
                round.Cancel();
                // If the timer won but the signal also finished before round.Cancel() took effect,
                // its target is still processed rather than dropped. A signal cancelled by
                // round.Cancel() is not IsCompletedSuccessfully, so it falls through to the due
                // pass.
                if (winner == signal || signal.IsCompletedSuccessfully)
                {
                    var target = await signal;
                    var changed = await ProcessForTargetAsync(target, stoppingToken);
                    if (changed.Count > 0)
                    {
                        _logger.LogInformation("DeliveryService delivered {Count} messages to {Url}", changed.Count, target);
                        PublishDeliveryEvents(changed);
                    }
                    // This skips the due pass for this round, and the next iteration starts a
                    // fresh full delay.
                    continue;
                }

                var processed = await ProcessDueAsync(stoppingToken);
                if (processed.Count > 0)
                {
                    _logger.LogInformation("DeliveryService processed {Count} pending messages", processed.Count);
                    PublishDeliveryEvents(processed);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { _logger.LogWarning(ex, "DeliveryService iteration failed"); }
        }
    }

    /// <summary>
    /// The scope is disposed only after the awaited worker call finishes, so scoped dependencies
    /// outlive the batch of at most 50 messages.
    /// </summary>
    private async Task<IReadOnlyList<MailboxMessage>> ProcessDueAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var worker = scope.ServiceProvider.GetRequiredService<DeliveryWorker>();
        return await worker.ProcessPendingAsync(batchSize: 50, ct);
    }

    /// <summary>
    /// This works like ProcessDueAsync, but the worker is limited to messages for the given URL.
    /// </summary>
    private async Task<IReadOnlyList<MailboxMessage>> ProcessForTargetAsync(string url, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var worker = scope.ServiceProvider.GetRequiredService<DeliveryWorker>();
        return await worker.ProcessForTargetAsync(url, batchSize: 50, ct);
    }

    /// <summary>
    /// Only two outcomes notify: Sent with WasDelayed set, or Failed. A message that is Sent but
    /// not delayed, or that has any other status, produces nothing.
    /// </summary>
    private void PublishDeliveryEvents(IReadOnlyList<MailboxMessage> changed)
    {
        foreach (var m in changed)
        {
            // A blank or whitespace-only partner name falls back to the partner URL, so the title
            // always names someone.
            var name = string.IsNullOrWhiteSpace(m.PartnerAgentName) ? m.PartnerAgentUrl : m.PartnerAgentName;
            if (m.DeliveryStatus == DeliveryStatus.Sent && m.WasDelayed)
            {
                var loc = ServerStringsLocalizer.CreateLocalizer(_languageStore.Get(m.AgentId));
                _publisher.Notification(loc["Delivery.DeliveredTitle", name], "Delivered", "✅", $"/communication?proxy={m.ProxyId}");
            }
            else if (m.DeliveryStatus == DeliveryStatus.Failed)
            {
                _logger.LogWarning("Delivery of message {MessageId} finally failed", m.Id);
                var loc = ServerStringsLocalizer.CreateLocalizer(_languageStore.Get(m.AgentId));
                _publisher.Notification(loc["Delivery.FailedTitle", name], "Delivery failed", "⚠\uFE0F", "/environment");
                // Besides the toast, a failed message gets a separate event carrying its Id.
                _publisher.DeliveryFailed(m.Id);
            }
        }
    }
}
