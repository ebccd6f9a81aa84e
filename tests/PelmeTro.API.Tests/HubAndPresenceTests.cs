/*
 * Runs end-to-end tests against in-process agent hosts, some paired with an in-process hub
 * application that they reach over real loopback HTTP. HostWithHub configures each agent host with
 * the hub's base URL (or none) and whether background services run. CreateAsync makes one agent
 * and returns its id, DID and token, and Primary reads the primary endpoint URL out of a DDO
 * document. The tests cover mode switching and DDO publication, invites routed by DID, archive
 * relocation to and from the hub, publish-to-holder, the SignalR presence and notification hubs,
 * status refresh and the status monitor's availability signals. Hub-side effects are checked by
 * reading the hub's HubState directly from its service provider.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PelmeTro.API.Hubs;
using PelmeTro.API.Services;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;
using PelmeTro.Stubs.Hub;

namespace PelmeTro.API.Tests;

/// <summary>The outside hub/registry stand-in, run in-process on Kestrel at a free loopback port.</summary>
public sealed class HubStandIn : WebApplicationFactory<HubProgram>
{
    public string BaseUrl { get; }
    /// <summary>
    /// The constructor is private so creation goes through Start, which keeps BaseUrl equal to the
    /// port Kestrel actually binds.
    /// </summary>
    private HubStandIn(int port) => BaseUrl = $"http://127.0.0.1:{port}";

    public static HubStandIn Start()
    {
        // The port is chosen before the factory exists so the constructor can form BaseUrl from it
        // and Kestrel can then listen on the same number.
        var port = AgentHost.FreePort();
        var hub = new HubStandIn(port);
        // UseKestrel makes the factory serve over a real socket instead of the in-memory test
        // server, so agent hosts can call the hub by URL like any remote service.
        hub.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
        // StartServer must come after UseKestrel; it starts the host right away, so the hub is
        // already listening before any agent host is given its URL.
        hub.StartServer();
        return hub;
    }

    /// <summary>
    /// Resolved from the hub's own service provider on each read, so tests can inspect the agents,
    /// inbox, archives, cards and challenges the hub has recorded.
    /// </summary>
    public HubState State => Services.GetRequiredService<HubState>();
}

public class HubAndPresenceTests
{
    /// <summary>
    /// A null hub leaves HUB_BASE_URL null, which the hub-less and toHub-refusal cases depend on.
    /// With background false, DisableBackgroundServices is set, so the tests drive the status
    /// monitor themselves and count only the events they cause.
    /// </summary>
    private static AgentHost HostWithHub(HubStandIn? hub, bool background = true) => AgentHost.Start(settings: new Dictionary<string, string?>
    {
        ["HUB_BASE_URL"] = hub?.BaseUrl,
        ["AgentHosting:DisableBackgroundServices"] = background ? "false" : "true",
    });

    /// <summary>
    /// Returns the three creation-response fields the tests use; the token is later sent as
    /// access_token to the SignalR hubs. A missing property throws and fails the test.
    /// </summary>
    private static async Task<(Guid Id, string Did, string Token)> CreateAsync(AgentHost host)
    {
        var a = await host.CreateAgentAsync("Alice");
        return (a.GetProperty("agentId").GetGuid(), a.GetProperty("did").GetString()!, a.GetProperty("token").GetString()!);
    }

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Takes the first endpoint flagged primary. First throws InvalidOperationException if no
    /// endpoint is flagged, so a DDO without a primary endpoint fails the assertion.
    /// </summary>
    private static string Primary(JsonElement ddo) =>
        ddo.GetProperty("endpoints").EnumerateArray().First(e => e.GetProperty("primary").GetBoolean()).GetProperty("url").GetString()!;

    [Fact]
    public async Task Mode_switch_publishes_the_ddo_and_registers_or_unregisters_on_the_hub()
    {
        using var hub = HubStandIn.Start();
        using var host = HostWithHub(hub);
        var (id, did, _) = await CreateAsync(host);
        var client = host.Client();
        // A fresh agent has no DDO yet, so the first read is a 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/agents/{id}/ddo")).StatusCode);

        var integrated = await client.PostAsJsonAsync($"/api/agents/{id}/mode", new { mode = "integrated" });
        Assert.Equal(HttpStatusCode.OK, integrated.StatusCode);
        var invokeUrl = $"{hub.BaseUrl}/api/agents/{did}/invoke";
        Assert.Equal(invokeUrl, Primary(await JsonAsync(integrated)));
        Assert.Equal(invokeUrl, Primary(await client.GetFromJsonAsync<JsonElement>($"/api/agents/{id}/ddo")));
        Assert.Equal("integrated", (await client.GetFromJsonAsync<JsonElement>($"/api/agents/{id}")).GetProperty("mode").GetString());
        // Reading the DDO back from the hub confirms the switch published it there, not only in
        // the local store.
        var atHub = await host.Client().GetFromJsonAsync<JsonElement>($"{hub.BaseUrl}/api/hub/ddo/{did}");
        Assert.Equal(invokeUrl, Primary(atHub));

        // The capitalised mode name is accepted too. Autonomous mode restores the host's own URL
        // as primary and removes the DID from the hub's agent registry.
        var autonomous = await client.PostAsJsonAsync($"/api/agents/{id}/mode", new { mode = "Autonomous" });
        Assert.Equal(host.BaseUrl, Primary(await JsonAsync(autonomous)));
        Assert.False(hub.State.Agents.ContainsKey(did));

        // An unknown mode gives 400, while an unknown agent id gives 404 even with a valid mode.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/agents/{id}/mode", new { mode = "hybrid" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"/api/agents/{Guid.NewGuid()}/mode", new { mode = "integrated" })).StatusCode);
    }

    [Fact]
    public async Task Invite_by_did_goes_to_the_primary_endpoint_of_the_hub_ddo()
    {
        using var hub = HubStandIn.Start();
        using var a = HostWithHub(hub);
        using var b = HostWithHub(hub);
        var (id, did, _) = await CreateAsync(a);
        // Bob only gives host B an agent to send from; the invite names A's agent by DID alone.
        await b.CreateAgentAsync("Bob");
        (await a.Client().PostAsJsonAsync($"/api/agents/{id}/mode", new { mode = "integrated" })).EnsureSuccessStatusCode();

        // With only a DID, B resolves the target through the hub's DDO and posts to its primary
        // endpoint, the hub invoke URL; the request is answered with 202 Accepted.
        var sent = await b.Client().PostAsJsonAsync("/api/handshake/invite", new { fromAgentUrl = b.BaseUrl, toAgentDid = did });
        Assert.Equal(HttpStatusCode.Accepted, sent.StatusCode);
        var invokeUrl = $"{hub.BaseUrl}/api/agents/{did}/invoke";
        // B stores its proxy under the invoke URL rather than A's base URL and marks it Sent.
        Assert.Equal(ProxyStatus.Sent, b.Db(db => db.Proxies.Single(p => p.AgentUrl == invokeUrl)).Status);
        // The hub queued exactly one call for the DID, typed as the handshake invite and carrying
        // B's URL as the sender.
        var call = Assert.Single(hub.State.Inbox[did]);
        Assert.Equal(("https://pelmetro.org/a2a/handshake/1.0/invite", b.BaseUrl), (call.Type, call.FromUrl));

        // A DID the hub does not know yields 404.
        var unknown = await b.Client().PostAsJsonAsync("/api/handshake/invite", new { fromAgentUrl = b.BaseUrl, toAgentDid = "did:pelmetro:none" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Integrated_mode_without_a_hub_keeps_the_agents_own_url_as_primary()
    {
        using var host = HostWithHub(null);
        var (id, _, _) = await CreateAsync(host);
        var r = await host.Client().PostAsJsonAsync($"/api/agents/{id}/mode", new { mode = "integrated" });
        var ddo = await JsonAsync(r);
        // Without a hub the mode is still recorded as integrated, but the primary endpoint stays
        // the host's own base URL.
        Assert.Equal(host.BaseUrl, Primary(ddo));
        Assert.Equal("integrated", ddo.GetProperty("mode").GetString());
    }

    [Fact]
    public async Task Relocation_to_the_hub_and_back_moves_the_archive_and_the_agent()
    {
        using var hub = HubStandIn.Start();
        using var a = HostWithHub(hub);
        using var b = HostWithHub(hub);
        var (id, did, _) = await CreateAsync(a);
        // B keeps an older copy of the agent; relocating from the hub replaces it with the hub's archive.
        using (var form = new MultipartFormDataContent { { new ByteArrayContent(await a.Client().GetByteArrayAsync($"/api/agents/{id}/export")), "file", "agent.zip" } })
            (await b.Client().PostAsync("/api/agents/import", form)).EnsureSuccessStatusCode();
        (await a.Client().PutAsJsonAsync($"/api/agents/{id}", new { name = "Alice Moved", type = "person" })).EnsureSuccessStatusCode();

        // toHub uploads the archive to the hub under the DID and removes the agent from A, hence
        // the 404 that follows.
        var to = await a.Client().PostAsJsonAsync($"/api/agents/{id}/relocate", new { direction = "toHub" });
        Assert.Equal(HttpStatusCode.OK, to.StatusCode);
        Assert.True(hub.State.Archives.ContainsKey(did));
        Assert.Equal(HttpStatusCode.NotFound, (await a.Client().GetAsync($"/api/agents/{id}")).StatusCode);

        // fromHub on B takes the archive, rebinds the agent to B's base URL in autonomous mode and
        // consumes the archive, so the hub no longer holds it.
        var from = await b.Client().PostAsJsonAsync($"/api/agents/{id}/relocate", new { direction = "fromHub" });
        Assert.Equal(HttpStatusCode.OK, from.StatusCode);
        var back = await b.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{id}");
        Assert.Equal(("Alice Moved", b.BaseUrl, "autonomous"),
            (back.GetProperty("name").GetString(), back.GetProperty("agentUrl").GetString(), back.GetProperty("mode").GetString()));
        Assert.Equal(b.BaseUrl, Primary(await b.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{id}/ddo")));
        Assert.False(hub.State.Archives.ContainsKey(did));
    }

    [Fact]
    public async Task Import_relocated_adopts_the_archive_under_this_base_url()
    {
        using var a = HostWithHub(null);
        var (id, _, _) = await CreateAsync(a);
        var archive = await a.Client().GetByteArrayAsync($"/api/agents/{id}/export");
        using var b = HostWithHub(null);
        // The archive is sent as a raw body, not as multipart, and the imported agent's URL is
        // rewritten to B's base URL.
        var r = await b.Client().PostAsync("/api/agents/import-relocated", new ByteArrayContent(archive));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var agent = await b.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{id}");
        Assert.Equal(b.BaseUrl, agent.GetProperty("agentUrl").GetString());
        // An empty body is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await b.Client().PostAsync("/api/agents/import-relocated", new ByteArrayContent([]))).StatusCode);
    }

    [Theory]
    [InlineData("toHub", false)]   // no HUB_BASE_URL and no target
    [InlineData("fromHub", true)]  // the hub holds no archive for the DID
    [InlineData("sideways", true)] // not a direction
    public async Task Relocation_refusals_answer_400_and_keep_the_agent(string direction, bool withHub)
    {
        // A hub is started in every case, but only the fromHub and sideways rows pass it to the
        // agent host.
        using var hub = HubStandIn.Start();
        using var host = HostWithHub(withHub ? hub : null);
        var (id, _, _) = await CreateAsync(host);
        // The follow-up GET returning 200 shows that a refused relocation leaves the agent in
        // place.
        var r = await host.Client().PostAsJsonAsync($"/api/agents/{id}/relocate", new { direction });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Client().GetAsync($"/api/agents/{id}")).StatusCode);
    }

    [Fact]
    public async Task Publish_to_holder_solves_the_challenge_and_records_the_holder_as_a_contact()
    {
        using var hub = HubStandIn.Start();
        // The agent host has no HUB_BASE_URL; the holder URL comes only from the request body.
        using var host = HostWithHub(null);
        var (_, did, _) = await CreateAsync(host);
        var r = await host.Client().PostAsJsonAsync("/api/handshake/publish-to-holder",
            new { fromAgentUrl = host.BaseUrl, holderUrl = hub.BaseUrl });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // The holder stored the agent's card under its DID once the challenge was answered.
        Assert.True(hub.State.Cards.ContainsKey(did));
        Assert.Empty(hub.State.Challenges); // the token was used up
        // The holder is kept as a Confirmed proxy keyed by the hub's base URL.
        Assert.True(host.Db(db => db.Proxies.Any(p => p.AgentUrl == hub.BaseUrl && p.Status == ProxyStatus.Confirmed)));

        // A free port with nothing listening makes an unreachable holder, which gives 400.
        var down = await host.Client().PostAsJsonAsync("/api/handshake/publish-to-holder",
            new { fromAgentUrl = host.BaseUrl, holderUrl = $"http://127.0.0.1:{AgentHost.FreePort()}" });
        Assert.Equal(HttpStatusCode.BadRequest, down.StatusCode);
    }

    /// <summary>
    /// The JWT travels in the access_token query string, and a null token leaves the parameter out.
    /// The Accept-Language header sets the language in which the notification hub writes its
    /// default title.
    /// </summary>
    private static HubConnection Connect(AgentHost host, string hub, string? token, string language = "en") =>
        new HubConnectionBuilder()
            .WithUrl($"{host.BaseUrl}{hub}" + (token is null ? "" : $"?access_token={Uri.EscapeDataString(token)}"),
                o => o.Headers["Accept-Language"] = language)
            .Build();

    [Fact]
    public async Task Presence_marks_the_principal_online_on_first_connection_and_offline_after_the_last()
    {
        using var host = HostWithHub(null, background: false); // no monitor pushes of its own
        var (id, _, token) = await CreateAsync(host);
        await using var notifications = Connect(host, "/hubs/notifications", token);
        var changes = new List<string>();
        // The handler runs on SignalR's threads while Count reads from the test, so both lock the
        // list.
        notifications.On<string>("PeerStatusChanged", url => { lock (changes) changes.Add(url); });
        await notifications.StartAsync();

        async Task<bool> Online() => (await host.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{id}/status"))
            .GetProperty("isPrincipalOnline").GetBoolean();
        // Counts only changes for the host's own URL: 1 means it went online, and 2 means it went
        // online and then offline.
        int Count() { lock (changes) return changes.Count(u => u == host.BaseUrl); }

        await using var first = Connect(host, "/hubs/presence", token);
        await using var second = Connect(host, "/hubs/presence", token);
        await first.StartAsync();
        await second.StartAsync();
        // The server counts a connection after the client's start returns.
        var tracker = host.Services.GetRequiredService<PresenceConnectionTracker>();
        // Both connections belong to the same principal and are counted under the host's base URL.
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(tracker.Count(host.BaseUrl) == 2)));
        Assert.True(await Wait.UntilAsync(Online));
        // Only the first connection raises a change; the second must not push another one.
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(Count() == 1)));

        await first.StopAsync();
        // The pause gives the server time to handle the first disconnect before the status is
        // checked.
        await Task.Delay(500);
        Assert.True(await Online()); // one browser is still open
        await second.StopAsync();
        // Closing the last connection turns the status offline and pushes a second change.
        Assert.True(await Wait.UntilAsync(async () => !await Online()));
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(Count() == 2)));
    }

    [Fact]
    public async Task Presence_keeps_a_connected_principal_online_past_the_online_window()
    {
        using var host = HostWithHub(null);
        var (id, _, token) = await CreateAsync(host);
        await using var presence = Connect(host, "/hubs/presence", token);
        await presence.StartAsync();
        async Task<bool> Online() => (await host.Client().GetFromJsonAsync<JsonElement>($"/api/agents/{id}/status"))
            .GetProperty("isPrincipalOnline").GetBoolean();
        Assert.True(await Wait.UntilAsync(Online));

        // The browser stays open while the last recorded activity falls out of the online window.
        host.Db(db => { db.Agents.Single().PrincipalLastSeen = DateTime.UtcNow - PrincipalStatusService.OnlineWindow - TimeSpan.FromMinutes(1); return db.SaveChanges(); });
        // The wait is raised to 15 s; staying online shows that the open presence connection
        // outweighs the stale PrincipalLastSeen.
        Assert.True(await Wait.UntilAsync(Online, 15));
    }

    [Theory]
    [InlineData("en", "Notification")]
    [InlineData("ru", "Уведомление")]
    public async Task Notification_hub_sends_the_default_title_in_the_agents_language(string language, string title)
    {
        using var host = HostWithHub(null);
        var (_, _, token) = await CreateAsync(host);
        await using var connection = Connect(host, "/hubs/notifications", token, language);
        var got = new TaskCompletionSource<(string Title, string Message)>();
        // The handler receives title, message and two more arguments; TrySetResult keeps only the
        // first delivery.
        connection.On<string, string, string, string?>("Notification", (t, m, _, _) => got.TrySetResult((t, m)));
        await connection.StartAsync();
        // A null title asks the hub for its default, which follows Accept-Language; for example,
        // ru gives Уведомление.
        await connection.InvokeAsync("SendNotification", "hello", null, "🔔", null, null);
        var received = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((title, "hello"), received);

        // A notification for one connection reaches only that one.
        await using var other = Connect(host, "/hubs/notifications", token, language);
        var mine = new List<string>();
        var theirs = new TaskCompletionSource<string>();
        // This handler is added alongside the first one on connection and records every message it
        // sees, so the test can check that the targeted one did not reach it.
        connection.On<string, string, string, string?>("Notification", (_, m, _, _) => { lock (mine) mine.Add(m); });
        other.On<string, string, string, string?>("Notification", (_, m, _, _) => theirs.TrySetResult(m));
        await other.StartAsync();
        // Passing other.ConnectionId addresses that single connection.
        await connection.InvokeAsync("SendNotification", "only you", "Title", "🔔", other.ConnectionId, null);
        Assert.Equal("only you", await theirs.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        lock (mine) Assert.DoesNotContain("only you", mine);
    }

    [Fact]
    public async Task Hub_connections_with_a_bad_token_are_aborted()
    {
        using var host = HostWithHub(null);
        await CreateAsync(host);
        foreach (var path in new[] { "/hubs/notifications", "/hubs/presence" })
        {
            await using var connection = Connect(host, path, "not-a-jwt");
            // StartAsync may throw, or succeed before the server aborts the connection, so the
            // outcome is ignored and only the final Disconnected state is asserted.
            try { await connection.StartAsync(); } catch (Exception) { }
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(connection.State == HubConnectionState.Disconnected), 10));
        }
    }

    [Fact]
    public async Task Refresh_status_probes_the_agent_and_answers_404_for_an_unknown_url()
    {
        using var host = HostWithHub(null, background: false);
        await CreateAsync(host);
        // The host's own base URL is one it tracks, so the probe finds it online and sets
        // lastSeen.
        var r = await host.Client().PostAsync($"/api/agents/refresh-status?url={Uri.EscapeDataString(host.BaseUrl)}", null);
        var body = await JsonAsync(r);
        Assert.True(body.GetProperty("isOnline").GetBoolean());
        Assert.NotEqual(JsonValueKind.Null, body.GetProperty("lastSeen").ValueKind);
        // A URL the host does not track gives 404.
        Assert.Equal(HttpStatusCode.NotFound,
            (await host.Client().PostAsync("/api/agents/refresh-status?url=http%3A%2F%2F127.0.0.1%3A1", null)).StatusCode);
    }

    [Fact]
    public async Task Status_monitor_signals_a_counterparty_only_when_it_comes_back()
    {
        using var host = HostWithHub(null, background: false);
        var (id, _, _) = await CreateAsync(host);
        var peerPort = AgentHost.FreePort();
        var peerUrl = $"http://127.0.0.1:{peerPort}";
        host.Db(db =>
        {
            // A Confirmed proxy on a free port with nothing listening gives the monitor a
            // counterparty that is down.
            db.Proxies.Add(new ProxyAgent { Id = Guid.NewGuid(), AgentId = id, AgentUrl = peerUrl, Status = ProxyStatus.Confirmed, CreatedAt = DateTime.UtcNow });
            return db.SaveChanges();
        });
        var monitor = host.Services.GetRequiredService<AgentStatusMonitor>();
        var notifier = host.Services.GetRequiredService<AgentAvailabilityNotifier>().Subscribe();
        // Returns the next signalled URL, or null after 300 ms, so null means no signal was
        // raised.
        async Task<string?> Signalled()
        {
            using var cts = new CancellationTokenSource(300);
            try { return await notifier.WaitAsync(cts.Token); } catch (OperationCanceledException) { return null; }
        }

        // The refresh reports 2 here: the agent's own URL plus its single proxy.
        Assert.Equal(2, await monitor.RefreshStatusesAsync(id));
        Assert.Equal(host.BaseUrl, await Signalled()); // the agent itself, first seen up
        Assert.Null(await Signalled());                 // the peer is down

        // Starting a host on the peer's port brings it up, so the next refresh signals its URL
        // once; a further refresh stays silent because nothing changed.
        using var peer = AgentHost.Start(peerPort);
        await monitor.RefreshStatusesAsync(id);
        Assert.Equal(peerUrl, await Signalled());
        await monitor.RefreshStatusesAsync(id);
        Assert.Null(await Signalled());                 // already known up
    }
}
