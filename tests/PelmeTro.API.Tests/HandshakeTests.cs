/*
 * Integration tests for the handshake between two agents. Each agent runs in its own AgentHost
 * with its own database, so every cross-instance step travels over real HTTP between loopback
 * ports. A test drives one side through its API, then reads both sides' ProxyAgent rows through Db
 * to check statuses and relations. Steps the remote side finishes later are awaited with
 * Wait.UntilAsync, and notification-hub listeners opened before the action catch
 * ProxyStatusChanged events. Some tests edit rows directly to force a lost callback or used-up
 * retries, and one checks DeliveryRetryPolicy on its own.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelmeTro.Communication.Core;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure;
using PelmeTro.Shared.Enums;

namespace PelmeTro.API.Tests;

public class HandshakeTests
{
    /// <summary>
    /// Prefix of the message type URIs that /api/agent/invoke dispatches on; family, version and
    /// action follow it, as in handshake/1.0/invite.
    /// </summary>
    private const string A2A = "https://pelmetro.org/a2a/";

    /// <summary>
    /// Each host gets its own agent before the test uses it; the caller must dispose both hosts.
    /// </summary>
    private static async Task<(AgentHost A, AgentHost B)> PeersAsync()
    {
        var a = AgentHost.Start();
        var b = AgentHost.Start();
        await a.CreateAgentAsync("Alice");
        await b.CreateAgentAsync("Bob");
        return (a, b);
    }

    /// <summary>
    /// AsEnumerable loads all proxies and matches in memory, so a stored URL with a trailing slash
    /// still equals the bare BaseUrl.
    /// </summary>
    private static ProxyAgent? ProxyFor(AgentHost host, string url) =>
        host.Db(db => db.Proxies.AsEnumerable().FirstOrDefault(p => p.AgentUrl.TrimEnd('/') == url));

    /// <summary>
    /// The invite is posted to the inviter's own host, which then contacts toUrl itself.
    /// </summary>
    private static Task<HttpResponseMessage> InviteAsync(AgentHost from, string toUrl) =>
        from.Client().PostAsJsonAsync("/api/handshake/invite", new { fromAgentUrl = from.BaseUrl, toAgentUrl = toUrl });

    /// <summary>
    /// The query argument lets a test append a query string such as ?agentId=... to choose which
    /// local agent answers.
    /// </summary>
    private static Task<HttpResponseMessage> RespondAsync(AgentHost host, Guid proxyId, string decision, string query = "") =>
        host.Client().PostAsJsonAsync("/api/handshake/response" + query, new { proxyId, decision });

    private static async Task<JsonElement> Json(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Cybercard_lookup_finds_local_remote_and_refuses_unknown()
    {
        var (a, b) = await PeersAsync();
        using (a) using (b)
        {
            var http = a.Client();
            // Each suffix on the host's own URL must still resolve to Alice's local card.
            foreach (var suffix in new[] { "", "/vcard", "/agent/" })
            {
                var card = await http.GetFromJsonAsync<JsonElement>($"/api/handshake/cybercard?url={a.BaseUrl}{suffix}");
                Assert.Equal("Alice", card.GetProperty("principalName").GetString());
            }
            var remote = await http.GetFromJsonAsync<JsonElement>($"/api/handshake/cybercard?url={b.BaseUrl}");
            Assert.Equal("Bob", remote.GetProperty("principalName").GetString());
            // FreePort stops its listener before returning, so nothing accepts on that port and
            // the lookup gives 404.
            var unknown = await http.GetAsync($"/api/handshake/cybercard?url=http://127.0.0.1:{AgentHost.FreePort()}");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            // This listener accepts connections but never replies, and the lookup is still
            // expected to give 404; disposing its socket afterwards closes the port.
            var (silent, silentUrl) = AgentHost.Silent();
            using (silent.Server)
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/handshake/cybercard?url={silentUrl}")).StatusCode);
        }
    }

    [Fact]
    public async Task Invite_then_accept_confirms_both_sides_and_reinvite_follows_the_status()
    {
        var (a, b) = await PeersAsync();
        using (a) using (b)
        {
            // The listeners are opened before the invite so no ProxyStatusChanged event is missed;
            // the first argument of each event is the peer's URL.
            var (browser, events) = await a.ListenAsync("ProxyStatusChanged");
            var (bBrowser, bEvents) = await b.ListenAsync("ProxyStatusChanged");
            await using var _ = browser;
            await using var __ = bBrowser;
            // A fresh invite answers 202 Accepted with A's proxy id. B stores that id as
            // RemoteRelationId on a single Requested incoming relation.
            var sent = await InviteAsync(a, b.BaseUrl);
            Assert.Equal(HttpStatusCode.Accepted, sent.StatusCode);
            var aProxyId = (await Json(sent)).GetProperty("proxyId").GetGuid();
            Assert.Equal(ProxyStatus.Sent, ProxyFor(a, b.BaseUrl)!.Status);

            var bProxy = ProxyFor(b, a.BaseUrl)!;
            var request = Assert.Single(bProxy.IncomingRelations);
            Assert.Equal((RelationStatus.Requested, aProxyId.ToString()), (request.Status, request.RemoteRelationId));
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(bEvents.Contains(a.BaseUrl)), 5));

            // Re-inviting while the invite is still pending answers 202 again with the same proxy
            // id rather than creating a second proxy.
            var resent = await InviteAsync(a, b.BaseUrl);
            Assert.Equal(HttpStatusCode.Accepted, resent.StatusCode);
            Assert.Equal(aProxyId, (await Json(resent)).GetProperty("proxyId").GetGuid());

            // An unknown decision gives 400. Answering through another local agent gives 404; that
            // agent is a freshly created Bot whose id does not own this proxy.
            Assert.Equal(HttpStatusCode.BadRequest, (await RespondAsync(b, bProxy.Id, "maybe")).StatusCode);
            var other = await Json(await b.Client().PostAsJsonAsync("/api/agents", new { name = "Bot", agentUrl = "http://127.0.0.1:1/bot", type = "client", publicKey = "TEST_KEY" }));
            Assert.Equal(HttpStatusCode.NotFound, (await RespondAsync(b, bProxy.Id, "accept", $"?agentId={other.GetProperty("id").GetString()}")).StatusCode);

            // The capitalised "Accept" is taken, so the decision ignores case. B confirms at once
            // with an active "common" outgoing relation. A learns of this only by callback, so its
            // side is polled.
            Assert.Equal(HttpStatusCode.OK, (await RespondAsync(b, bProxy.Id, "Accept")).StatusCode);
            bProxy = ProxyFor(b, a.BaseUrl)!;
            Assert.Equal(ProxyStatus.Confirmed, bProxy.Status);
            Assert.Contains(bProxy.OutgoingRelations, r => r.Type == "common" && r.Status == RelationStatus.Active);
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(ProxyFor(a, b.BaseUrl)!.Status == ProxyStatus.Confirmed)));
            Assert.All(ProxyFor(a, b.BaseUrl)!.OutgoingRelations, r => Assert.Equal(RelationStatus.Active, r.Status));
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(events.Contains(b.BaseUrl)), 5));

            // Once both sides are confirmed, inviting again answers 200 OK instead of 202.
            var again = await InviteAsync(a, b.BaseUrl);
            Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        }
    }

    [Fact]
    public async Task Reject_then_reinvite_sends_a_new_invite_and_a_confirmed_peer_answers_a_lost_callback()
    {
        var (a, b) = await PeersAsync();
        using (a) using (b)
        {
            var first = (await Json(await InviteAsync(a, b.BaseUrl))).GetProperty("proxyId").GetGuid();
            // Rejecting drops B's pending incoming relation, and by callback A's proxy moves to
            // Rejected.
            Assert.Equal(HttpStatusCode.OK, (await RespondAsync(b, ProxyFor(b, a.BaseUrl)!.Id, "reject")).StatusCode);
            Assert.Empty(ProxyFor(b, a.BaseUrl)!.IncomingRelations);
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(ProxyFor(a, b.BaseUrl)!.Status == ProxyStatus.Rejected)));

            // After a rejection, a new invite makes a new proxy id on A and puts B's proxy back to
            // Sent.
            var second = await InviteAsync(a, b.BaseUrl);
            Assert.Equal(HttpStatusCode.Accepted, second.StatusCode);
            Assert.NotEqual(first, (await Json(second)).GetProperty("proxyId").GetGuid());
            Assert.Equal(ProxyStatus.Sent, ProxyFor(b, a.BaseUrl)!.Status);

            // B accepts, but A's copy stays Sent (a lost callback): the re-sent invite is answered "accept".
            Assert.Equal(HttpStatusCode.OK, (await RespondAsync(b, ProxyFor(b, a.BaseUrl)!.Id, "accept")).StatusCode);
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(ProxyFor(a, b.BaseUrl)!.Status == ProxyStatus.Confirmed)));
            // This edit forces A's only proxy back to Sent. Right after the invite returns, and
            // with no polling, A's proxy is Confirmed again, so B's answer is applied within the
            // invite call.
            a.Db(db => { db.Proxies.Single().Status = ProxyStatus.Sent; return db.SaveChanges(); });
            Assert.Equal(HttpStatusCode.Accepted, (await InviteAsync(a, b.BaseUrl)).StatusCode);
            Assert.Equal(ProxyStatus.Confirmed, ProxyFor(a, b.BaseUrl)!.Status);
        }
    }

    [Fact]
    public async Task Invite_to_an_offline_peer_is_queued_and_delivered_when_it_comes_up()
    {
        using var a = AgentHost.Start();
        await a.CreateAgentAsync("Alice");
        var port = AgentHost.FreePort();
        var bUrl = $"http://127.0.0.1:{port}";

        // Nothing listens on the chosen port, so the invite is queued: the proxy is marked
        // delayed, given a next retry time and kept in Sent.
        var queued = await Json(await InviteAsync(a, bUrl));
        Assert.True(queued.GetProperty("queued").GetBoolean());
        var proxy = ProxyFor(a, bUrl)!;
        Assert.True(proxy.WasDelayed && proxy.NextRetryAt != null && proxy.Status == ProxyStatus.Sent);

        // B starts on the very port A has been trying. The policy below gives a 30 s delay at
        // retry count 0, which falls within the 60 s wait, and a successful delivery clears
        // NextRetryAt on A.
        using var b = AgentHost.Start(port);
        await b.CreateAgentAsync("Bob");
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(ProxyFor(b, a.BaseUrl) != null), 60));
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(ProxyFor(a, bUrl)!.NextRetryAt == null)));
    }

    [Fact]
    public async Task Invite_whose_retries_run_out_fails()
    {
        using var a = AgentHost.Start();
        await a.CreateAgentAsync("Alice");
        var bUrl = $"http://127.0.0.1:{AgentHost.FreePort()}";
        await InviteAsync(a, bUrl);
        // At RetryCount 6 the policy gives no next time, and a NextRetryAt in the past makes the
        // proxy due, so the next delivery pass is expected to mark it Failed.
        a.Db(db =>
        {
            var p = db.Proxies.Single();
            (p.RetryCount, p.NextRetryAt) = (6, DateTime.UtcNow.AddMinutes(-1));
            return db.SaveChanges();
        });
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(ProxyFor(a, bUrl)!.Status == ProxyStatus.Failed), 30));
    }

    /// <summary>
    /// The expected delays are 30 s at count 0, 60 s at count 1 and 21600 s at count 5; at count 6
    /// there is none. The result is compared exactly with now plus the delay, so the policy must
    /// add the delay to the time passed in rather than read the clock itself.
    /// </summary>
    [Theory]
    [InlineData(0, 30.0)]
    [InlineData(1, 60.0)]
    [InlineData(5, 21600.0)]
    public void Retry_policy_grows_and_runs_out(int retryCount, double seconds)
    {
        var now = DateTime.UtcNow;
        var policy = new DeliveryRetryPolicy();
        Assert.Equal(now.AddSeconds(seconds), policy.ComputeNextRetryAt(retryCount, now));
        Assert.Null(policy.ComputeNextRetryAt(6, now));
    }

    [Fact]
    public async Task Contragent_is_created_once_then_updated_and_relations_apply_to_the_sender_proxy()
    {
        var (a, b) = await PeersAsync();
        using (a) using (b)
        {
            var body = new { fromAgentUrl = a.BaseUrl, targetUrl = b.BaseUrl };
            // Posting the same body twice creates the proxy once and then updates it in place,
            // with the same id and created false. The contragent is Confirmed with one active
            // outgoing relation, and B takes no part.
            var created = await Json(await a.Client().PostAsJsonAsync("/api/handshake/contragent", body));
            var updated = await Json(await a.Client().PostAsJsonAsync("/api/handshake/contragent", body));
            Assert.True(created.GetProperty("created").GetBoolean());
            Assert.False(updated.GetProperty("created").GetBoolean());
            Assert.Equal(created.GetProperty("proxyId").GetGuid(), updated.GetProperty("proxyId").GetGuid());
            var proxy = ProxyFor(a, b.BaseUrl)!;
            Assert.Equal(ProxyStatus.Confirmed, proxy.Status);
            Assert.Equal(RelationStatus.Active, Assert.Single(proxy.OutgoingRelations).Status);

            // B asks A to confirm a relation; A answers B on its outgoing relation.
            var relationId = Guid.NewGuid();
            // The request is posted to A with B's URL as the sender, so A files it on its proxy
            // for B. The type "Friend" is stored lowercased, with status Requested and the
            // sender's relation id.
            var request = await a.Client().PostAsJsonAsync("/api/agent/handshake/relation/request",
                new { fromAgentUrl = b.BaseUrl, relationType = "Friend", relationId, isPublic = true });
            Assert.Equal(HttpStatusCode.OK, request.StatusCode);
            var incoming = Assert.Single(ProxyFor(a, b.BaseUrl)!.IncomingRelations);
            Assert.Equal(("friend", RelationStatus.Requested, relationId.ToString()), (incoming.Type, incoming.Status, incoming.RemoteRelationId));

            // Rejecting the "common" relation removes A's outgoing relation of that type, leaving
            // none.
            var response = await a.Client().PostAsJsonAsync("/api/agent/handshake/relation/response",
                new { fromAgentUrl = b.BaseUrl, relationType = "common", relationId, decision = "reject" });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Empty(ProxyFor(a, b.BaseUrl)!.OutgoingRelations);

            // A sender URL with no proxy on A gives 404.
            var stranger = await a.Client().PostAsJsonAsync("/api/agent/handshake/relation/request",
                new { fromAgentUrl = "http://127.0.0.1:1", relationType = "friend", relationId });
            Assert.Equal(HttpStatusCode.NotFound, stranger.StatusCode);
        }
    }

    [Fact]
    public async Task Change_uri_reaches_the_counterparty_proxy()
    {
        var (a, b) = await PeersAsync();
        using (a) using (b)
        {
            await InviteAsync(a, b.BaseUrl);
            await RespondAsync(b, ProxyFor(b, a.BaseUrl)!.Id, "accept");
            var aId = a.Db(db => db.Agents.Single().Id);
            // Nothing listens at the new URL; B learns it from A's notice, not by reaching it.
            var newUrl = $"http://127.0.0.1:{AgentHost.FreePort()}";
            var (browser, events) = await b.ListenAsync("ProxyStatusChanged");
            await using var _ = browser;

            var changed = await a.Client().PostAsJsonAsync($"/api/agents/{aId}/change-uri", new { newAgentUrl = newUrl });
            Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
            // B's proxy is now found by the new URL and its cached cybercard carries that URL,
            // while the old URL matches no proxy. A's moved cybercard hash still verifies against
            // its stored signature and A's public key.
            var proxy = ProxyFor(b, newUrl)!;
            Assert.Equal(newUrl, proxy.CybercardCache.AgentUrl);
            Assert.Null(ProxyFor(b, a.BaseUrl));
            var moved = a.Db(db => db.Agents.Single());
            Assert.True(new CryptoService().Verify(CryptoService.CybercardHash(moved.Cybercard), moved.Cybercard.Signature!, moved.PublicKey));
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(events.Contains(newUrl)), 5));
        }
    }

    [Fact]
    public async Task Invoke_dispatches_handshake_types_like_the_dedicated_endpoints()
    {
        var (a, b) = await PeersAsync();
        using (a) using (b)
        {
            // Sent through the generic invoke endpoint as a raw JSON string, the invite gives the
            // same incoming relation as the dedicated endpoint, keyed by the proxyId inside the
            // payload.
            var invite = new { fromAgentUrl = a.BaseUrl, toAgentUrl = b.BaseUrl, proxyId = Guid.NewGuid() };
            var ok = await b.Client().PostAsJsonAsync("/api/agent/invoke",
                new { type = A2A + "handshake/1.0/invite", fromUrl = a.BaseUrl, payloadRaw = JsonSerializer.Serialize(invite) });
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Equal(invite.proxyId.ToString(), Assert.Single(ProxyFor(b, a.BaseUrl)!.IncomingRelations).RemoteRelationId);

            // A missing type, an unknown type and an invite payload that is not valid JSON each
            // give 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await b.Client().PostAsJsonAsync("/api/agent/invoke", new { payloadRaw = "{}" })).StatusCode);
            foreach (var (type, payload) in new[] { (A2A + "nope/1.0/x", "{}"), (A2A + "handshake/1.0/invite", "{broken") })
                Assert.Equal(HttpStatusCode.BadRequest, (await b.Client().PostAsJsonAsync("/api/agent/invoke", new { type, payloadRaw = payload })).StatusCode);
        }

        // On a host that has no agent yet, a well-formed invoke gives 404.
        using var empty = AgentHost.Start();
        var missing = await empty.Client().PostAsJsonAsync("/api/agent/invoke", new { type = A2A + "handshake/1.0/invite", payloadRaw = "{}" });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task A2A_endpoints_take_requests_without_credentials_and_refuse_an_invalid_bearer_token()
    {
        using var b = AgentHost.Start();
        await b.CreateAgentAsync("Bob");
        var dto = new { oldAgentUrl = "http://127.0.0.1:1", newAgentUrl = "http://127.0.0.1:2" };
        // Without any token the request reaches the handler, which answers 404 for an unknown old
        // URL. A malformed bearer token is refused with 401, both on the dedicated endpoint and
        // through invoke.
        Assert.Equal(HttpStatusCode.NotFound, (await b.Client().PostAsJsonAsync("/api/agent/handshake/uri-changed", dto)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await b.Client("not.a.jwt").PostAsJsonAsync("/api/agent/handshake/uri-changed", dto)).StatusCode);
        var invoke = new { type = A2A + "handshake/1.0/uri-changed", fromUrl = dto.oldAgentUrl, payloadRaw = JsonSerializer.Serialize(dto) };
        Assert.Equal(HttpStatusCode.Unauthorized, (await b.Client("not.a.jwt").PostAsJsonAsync("/api/agent/invoke", invoke)).StatusCode);
    }
}
