using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PelmeTro.Communication.Core;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.API.Tests;

public class MessagingTests
{
    private static async Task<(AgentHost Host, Guid Id)> AgentAsync(string name)
    {
        var host = AgentHost.Start();
        var setup = await host.CreateAgentAsync(name);
        return (host, setup.GetProperty("agentId").GetGuid());
    }

    private static MailboxMessage Outgoing(Guid agentId, string partnerUrl, string content, int retryCount = 0) => new()
    {
        Id = Guid.NewGuid(),
        AgentId = agentId,
        PartnerAgentUrl = partnerUrl,
        PartnerAgentName = "Bob",
        Direction = MessageDirection.Outgoing,
        Content = content,
        SentAt = DateTime.UtcNow,
        DeliveryStatus = DeliveryStatus.Pending,
        RetryCount = retryCount
    };

    private static void Insert(AgentHost host, params MailboxMessage[] messages) =>
        host.Db(db => { db.Messages.AddRange(messages); return db.SaveChanges(); });

    private static MailboxMessage? Message(AgentHost host, Guid id) => host.Db(db => db.Messages.FirstOrDefault(m => m.Id == id));

    [Fact]
    public async Task Received_message_is_stored_as_unread_incoming()
    {
        var (b, bId) = await AgentAsync("Bob");
        using (b)
        {
            var (browser, events) = await b.ListenAsync("MessageReceived");
            await using var _ = browser;
            var id = Guid.NewGuid();
            var response = await b.Client().PostAsJsonAsync("/api/agent/messages/receive",
                new { messageId = id, fromAgentUrl = "http://127.0.0.1:1", fromAgentName = "Alice", content = "hi", sentAt = DateTime.UtcNow });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var stored = Message(b, id)!;
            Assert.Equal((MessageDirection.Incoming, false, "hi", "Alice"), (stored.Direction, stored.IsRead, stored.Content, stored.PartnerAgentName));
            var agent = await b.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{bId}");
            Assert.Equal(1, agent.GetProperty("unreadMessagesCount").GetInt32());
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(events.Contains("http://127.0.0.1:1")), 5));

            // The same id again is kept as another message under a fresh id.
            await b.Client().PostAsJsonAsync("/api/agent/messages/receive", new { messageId = id, fromAgentUrl = "http://127.0.0.1:1", content = "again" });
            Assert.Equal(2, b.Db(db => db.Messages.Count()));
        }
    }

    [Theory]
    [InlineData(null, "hi")]
    [InlineData("http://127.0.0.1:1", null)]
    public async Task Message_without_sender_or_content_is_refused(string? from, string? content)
    {
        var (b, _) = await AgentAsync("Bob");
        using (b)
        {
            var response = await b.Client().PostAsJsonAsync("/api/agent/messages/receive", new { messageId = Guid.NewGuid(), fromAgentUrl = from, content });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(0, b.Db(db => db.Messages.Count()));
        }
    }

    [Fact]
    public async Task Read_receipt_marks_the_outgoing_message_read()
    {
        var (a, aId) = await AgentAsync("Alice");
        using (a)
        {
            var sent = Outgoing(aId, "http://127.0.0.1:1", "hello");
            sent.DeliveryStatus = DeliveryStatus.Sent;
            Insert(a, sent);
            var readAt = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            var ok = await a.Client().PostAsJsonAsync("/api/agent/messages/read-receipt", new { messageId = sent.Id, fromAgentUrl = "http://127.0.0.1:1", readAt });
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            var read = Message(a, sent.Id)!;
            Assert.True(read.IsRead);
            Assert.Equal(readAt, read.ReadAt!.Value, TimeSpan.FromSeconds(1));

            var unknown = await a.Client().PostAsJsonAsync("/api/agent/messages/read-receipt", new { messageId = Guid.NewGuid() });
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }
    }

    [Fact]
    public async Task DeliveryService_delivers_pending_messages_directly_and_through_an_invoke_url()
    {
        var (a, aId) = await AgentAsync("Alice");
        var (b, _) = await AgentAsync("Bob");
        using (a) using (b)
        {
            var direct = Outgoing(aId, b.BaseUrl, "direct");
            var relayed = Outgoing(aId, b.BaseUrl + "/api/agent/invoke", "relayed");
            Insert(a, direct, relayed);
            // As the status monitor does when a partner comes back (the 30 s timer is slower).
            var availability = a.Services.GetRequiredService<PelmeTro.API.Services.IAgentAvailabilityNotifier>();
            foreach (var message in new[] { direct, relayed })
            {
                availability.SignalAgentAvailable(message.PartnerAgentUrl);
                Assert.True(await Wait.UntilAsync(() => Task.FromResult(
                    Message(b, message.Id) != null && Message(a, message.Id)!.DeliveryStatus == DeliveryStatus.Sent), 35));
                await Task.Delay(300);
            }
            Assert.Equal(a.BaseUrl, Message(b, relayed.Id)!.PartnerAgentUrl);
            Assert.All(new[] { direct.Id, relayed.Id }, id => Assert.Equal(DeliveryStatus.Sent, Message(a, id)!.DeliveryStatus));
        }
    }

    [Fact]
    public async Task DeliveryWorker_schedules_a_retry_then_fails_when_the_policy_runs_out()
    {
        var (a, aId) = await AgentAsync("Alice");
        using (a)
        {
            var dead = $"http://127.0.0.1:{AgentHost.FreePort()}";
            var retry = Outgoing(aId, dead, "later");
            var last = Outgoing(aId, dead, "never", retryCount: 6);
            Insert(a, retry, last);

            using var scope = a.Services.CreateScope();
            var changed = await scope.ServiceProvider.GetRequiredService<DeliveryWorker>().ProcessForTargetAsync(dead, 50);

            Assert.Equal(last.Id, Assert.Single(changed).Id);
            var failed = Message(a, last.Id)!;
            Assert.Equal((DeliveryStatus.Failed, true), (failed.DeliveryStatus, failed.WasDelayed));
            var pending = Message(a, retry.Id)!;
            Assert.Equal((DeliveryStatus.Pending, 1, true), (pending.DeliveryStatus, pending.RetryCount, pending.WasDelayed));
            Assert.True(pending.NextRetryAt > DateTime.UtcNow.AddSeconds(20));
        }
    }
}
