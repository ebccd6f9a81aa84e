/*
 * Tests messaging between agent hosts: sending through a confirmed proxy, receiving messages and
 * read receipts, delayed delivery to a stopped peer, and the delivery worker's retry and failure
 * handling. ContactsAsync makes two hosts contacts by having A invite B and B accept, which gives
 * A a proxy id to send through. Outgoing and Insert seed pending outgoing mailbox rows straight
 * into a host's database, and Message reads a row back by id. Delivery is started by a send
 * request, by signalling a partner URL as available, or by calling DeliveryWorker directly, so the
 * tests do not wait for the periodic timer.
 */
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
    /// <summary>
    /// The caller owns the returned host and disposes it, as the tests do with using blocks.
    /// </summary>
    private static async Task<(AgentHost Host, Guid Id)> AgentAsync(string name)
    {
        var host = AgentHost.Start();
        var setup = await host.CreateAgentAsync(name);
        return (host, setup.GetProperty("agentId").GetGuid());
    }

    /// <summary>
    /// Builds a Pending outgoing row with a fresh id; retryCount lets a test place a message at the
    /// end of the retry policy, as the value 6 does in the worker test.
    /// </summary>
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

    /// <summary>
    /// Writes the rows directly to the database, so no send request wakes delivery for them.
    /// </summary>
    private static void Insert(AgentHost host, params MailboxMessage[] messages) =>
        host.Db(db => { db.Messages.AddRange(messages); return db.SaveChanges(); });

    /// <summary>
    /// Returns null when the host has no row with that id, which tests use to see whether B has
    /// received a message.
    /// </summary>
    private static MailboxMessage? Message(AgentHost host, Guid id) => host.Db(db => db.Messages.FirstOrDefault(m => m.Id == id));

    /// <summary>A invites B, B takes A's proxy from its list and accepts; returns both agents' ids, B's token and A's proxy for B.</summary>
    private static async Task<(Guid AId, Guid BId, string BToken, Guid AProxy)> ContactsAsync(AgentHost a, AgentHost b)
    {
        var aId = (await a.CreateAgentAsync("Alice")).GetProperty("agentId").GetGuid();
        var bSetup = await b.CreateAgentAsync("Bob");
        var bId = bSetup.GetProperty("agentId").GetGuid();
        // A invites B by URL, and the response body carries A's new proxy id.
        var invite = await a.Client().PostAsJsonAsync("/api/handshake/invite", new { fromAgentUrl = a.BaseUrl, toAgentUrl = b.BaseUrl });
        var aProxy = (await invite.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("proxyId").GetGuid();
        // B's first proxy is taken as the one for A; B's agent is new here, so that is its only
        // contact.
        var bProxy = (await b.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{bId}/proxies"))[0].GetProperty("id").GetGuid();
        (await b.Client().PostAsJsonAsync("/api/handshake/response", new { proxyId = bProxy, decision = "accept" })).EnsureSuccessStatusCode();
        return (aId, bId, bSetup.GetProperty("token").GetString()!, aProxy);
    }

    private static Task<HttpResponseMessage> SendAsync(AgentHost host, Guid agentId, object body) =>
        host.Client().PostAsJsonAsync($"/api/messages/send?agentId={agentId}", body);

    private static async Task<int> UnreadAsync(AgentHost host, Guid agentId) =>
        (await host.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{agentId}")).GetProperty("unreadMessagesCount").GetInt32();

    [Fact]
    public async Task Proxies_list_the_agents_counterparties()
    {
        using var a = AgentHost.Start();
        using var b = AgentHost.Start();
        var (aId, bId, _, aProxy) = await ContactsAsync(a, b);

        var mine = Assert.Single((await b.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{bId}/proxies")).EnumerateArray());
        Assert.Equal((a.BaseUrl, "Confirmed", "Alice"), (mine.GetProperty("agentUrl").GetString(), mine.GetProperty("status").GetString(),
            mine.GetProperty("cybercardCache").GetProperty("principalName").GetString()));
        Assert.Equal("Active", mine.GetProperty("incomingRelations")[0].GetProperty("status").GetString());
        // A's side turns Confirmed only once B's acceptance reaches it, so the test polls.
        Assert.True(await Wait.UntilAsync(async () =>
        {
            var theirs = (await a.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{aId}/proxies"))[0];
            return theirs.GetProperty("id").GetGuid() == aProxy && theirs.GetProperty("status").GetString() == "Confirmed";
        }));
        // An unknown agent id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await a.Client().GetAsync($"/api/agents/{Guid.NewGuid()}/proxies")).StatusCode);
    }

    [Fact]
    public async Task Sent_messages_reach_the_partner_unread_and_a_read_mark_reaches_the_sender()
    {
        using var a = AgentHost.Start();
        using var b = AgentHost.Start();
        var (aId, bId, bToken, aProxy) = await ContactsAsync(a, b);
        // A's monitor has already seen B up, so only the send itself wakes delivery before the 30 s timer.
        await a.Services.GetRequiredService<PelmeTro.API.Services.AgentStatusMonitor>().RefreshStatusesAsync(aId);
        await Task.Delay(500);

        // The send response is the stored outgoing message, with the partner URL and name taken
        // from the proxy.
        var first = await (await SendAsync(a, aId, new { proxyId = aProxy, content = "one" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("Outgoing", b.BaseUrl, "Bob"), (first.GetProperty("direction").GetString(),
            first.GetProperty("partnerAgentUrl").GetString(), first.GetProperty("partnerAgentName").GetString()));
        (await SendAsync(a, aId, new { proxyId = aProxy, content = "two" })).EnsureSuccessStatusCode();
        // Both messages count as unread on B.
        Assert.True(await Wait.UntilAsync(async () => await UnreadAsync(b, bId) == 2, 10));
        // The unified rooms feed needs B's token and lists the newest message first.
        var feed = (await b.Client(bToken).GetFromJsonAsync<JsonElement>("/api/rooms/unified")).EnumerateArray();
        Assert.Equal(new[] { "two", "one" }, feed.Select(m => m.GetProperty("content").GetString()));

        var id = first.GetProperty("id").GetGuid();
        // The sender cannot mark its own outgoing message read; under A's agent id the request is
        // a 404.
        Assert.Equal(HttpStatusCode.NotFound, (await a.Client().PostAsync($"/api/messages/{id}/read?agentId={aId}", null)).StatusCode);
        var read = await b.Client().PostAsync($"/api/messages/{id}/read?agentId={bId}", null);
        Assert.True((await read.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isRead").GetBoolean());
        Assert.Equal(1, await UnreadAsync(b, bId));
        // B's read mark is carried back to A, so A's copy turns IsRead asynchronously and the test
        // polls for it.
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(Message(a, id)!.IsRead), 5));
    }

    [Fact]
    public async Task A_message_sent_while_the_peer_is_stopped_is_delivered_when_it_starts_again()
    {
        var port = AgentHost.FreePort();
        // B keeps its database in a temp directory, so restarting it with the same port and
        // settings brings back the same agent and contact.
        var data = Directory.CreateTempSubdirectory("pelmetro-peer-").FullName;
        var settings = new Dictionary<string, string?> { ["AgentHosting:DatabasePath"] = Path.Combine(data, "agent.db") };
        using var a = AgentHost.Start();
        var b = AgentHost.Start(port, settings: settings);
        var (aId, bId, _, aProxy) = await ContactsAsync(a, b);
        // Disposing stops B; the send that follows cannot be delivered, and the message is flagged
        // WasDelayed.
        b.Dispose();

        var sent = await (await SendAsync(a, aId, new { proxyId = aProxy, content = "later" })).Content.ReadFromJsonAsync<JsonElement>();
        var id = sent.GetProperty("id").GetGuid();
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(Message(a, id)!.WasDelayed), 10));
        using var again = AgentHost.Start(port, settings: settings);
        // The restarted host has the same URL, and the message reaches it within 30 s, with A's
        // copy then marked Sent.
        Assert.True(await Wait.UntilAsync(async () => await UnreadAsync(again, bId) == 1, 30));
        Assert.Equal(DeliveryStatus.Sent, Message(a, id)!.DeliveryStatus);
    }

    [Fact]
    public async Task Send_and_read_refuse_a_missing_caller_empty_content_and_anothers_proxy_or_message()
    {
        using var a = AgentHost.Start();
        using var b = AgentHost.Start();
        var (aId, bId, _, aProxy) = await ContactsAsync(a, b);

        // Without agentId the send is 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await a.Client().PostAsJsonAsync("/api/messages/send", new { proxyId = aProxy, content = "x" })).StatusCode);
        // Content that is only whitespace counts as empty.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(a, aId, new { proxyId = aProxy, content = " " })).StatusCode);
        // Bot is a second agent record on A with no relation to the proxy, so sending through A's
        // proxy under Bot's id gives 404.
        var other = await (await a.Client().PostAsJsonAsync("/api/agents", new { name = "Bot", agentUrl = "http://127.0.0.1:1/bot", type = "client", publicKey = "TEST_KEY" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(a, other.GetProperty("id").GetGuid(), new { proxyId = aProxy, content = "x" })).StatusCode);
        // A read mark without agentId is 401; with agentId, an unknown message is 404.
        Assert.Equal(HttpStatusCode.Unauthorized, (await b.Client().PostAsync($"/api/messages/{Guid.NewGuid()}/read", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await b.Client().PostAsync($"/api/messages/{Guid.NewGuid()}/read?agentId={bId}", null)).StatusCode);
    }

    [Fact]
    public async Task Received_message_is_stored_as_unread_incoming()
    {
        var (b, bId) = await AgentAsync("Bob");
        using (b)
        {
            // The listener collects the partner URLs of MessageReceived events pushed to the
            // browser connection.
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
            // Two rows show the repeat was not dropped as a duplicate.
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
            // A missing sender URL or missing content gives 400, and no row is stored.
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
            // The row is marked Sent, as after a delivery, before the receipt arrives.
            sent.DeliveryStatus = DeliveryStatus.Sent;
            Insert(a, sent);
            // A fixed time lets the stored ReadAt be compared with the receipt's value to within
            // one second.
            var readAt = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            var ok = await a.Client().PostAsJsonAsync("/api/agent/messages/read-receipt", new { messageId = sent.Id, fromAgentUrl = "http://127.0.0.1:1", readAt });
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            var read = Message(a, sent.Id)!;
            Assert.True(read.IsRead);
            Assert.Equal(readAt, read.ReadAt!.Value, TimeSpan.FromSeconds(1));

            // A receipt for an unknown message id gives 404.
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
            // This partner URL ends in /api/agent/invoke, so delivery goes through the invoke
            // endpoint; B still records A's base URL as the partner.
            var relayed = Outgoing(aId, b.BaseUrl + "/api/agent/invoke", "relayed");
            Insert(a, direct, relayed);
            // As the status monitor does when a partner comes back (the 30 s timer is slower).
            var availability = a.Services.GetRequiredService<PelmeTro.API.Services.IAgentAvailabilityNotifier>();
            // Each message is woken by its own signal and awaited in turn, for up to 35 s each.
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
    public async Task A_partner_that_never_answers_times_out_into_a_retry_and_delivery_goes_on()
    {
        // The silent server accepts requests but never answers them.
        var (silent, silentUrl) = AgentHost.Silent();
        // The 1 s HTTP timeout makes the hung attempt fail quickly.
        using var a = AgentHost.Start(httpTimeout: TimeSpan.FromSeconds(1));
        var aId = (await a.CreateAgentAsync("Alice")).GetProperty("agentId").GetGuid();
        using (silent.Server)
        {
            var message = Outgoing(aId, silentUrl, "hello?");
            Insert(a, message);
            a.Services.GetRequiredService<PelmeTro.API.Services.IAgentAvailabilityNotifier>().SignalAgentAvailable(silentUrl);
            // The timeout counts as one failed attempt: RetryCount becomes 1 and the message stays
            // Pending.
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(Message(a, message.Id)!.RetryCount == 1)));
            Assert.Equal(DeliveryStatus.Pending, Message(a, message.Id)!.DeliveryStatus);
            // /health still answers, so the hung call did not block the host.
            Assert.Equal(HttpStatusCode.OK, (await a.Client().GetAsync("/health")).StatusCode);
        }
    }

    [Fact]
    public async Task DeliveryWorker_schedules_a_retry_then_fails_when_the_policy_runs_out()
    {
        var (a, aId) = await AgentAsync("Alice");
        using (a)
        {
            // A free port with nothing listening makes every attempt fail.
            var dead = $"http://127.0.0.1:{AgentHost.FreePort()}";
            var retry = Outgoing(aId, dead, "later");
            // A retryCount of 6 puts this row at the end of the policy, so its next failure is
            // final.
            var last = Outgoing(aId, dead, "never", retryCount: 6);
            Insert(a, retry, last);

            using var scope = a.Services.CreateScope();
            var changed = await scope.ServiceProvider.GetRequiredService<DeliveryWorker>().ProcessForTargetAsync(dead, 50);

            // ProcessForTargetAsync returns only the rows whose status changed, here the one that
            // failed.
            Assert.Equal(last.Id, Assert.Single(changed).Id);
            var failed = Message(a, last.Id)!;
            Assert.Equal((DeliveryStatus.Failed, true), (failed.DeliveryStatus, failed.WasDelayed));
            var pending = Message(a, retry.Id)!;
            Assert.Equal((DeliveryStatus.Pending, 1, true), (pending.DeliveryStatus, pending.RetryCount, pending.WasDelayed));
            // The remaining message is rescheduled more than 20 s ahead.
            Assert.True(pending.NextRetryAt > DateTime.UtcNow.AddSeconds(20));
        }
    }
}
