/*
 * Runs the rooms API end to end across separate running instances, each hosting one agent, and
 * drives one instance's HTTP endpoints while watching the others. StartAsync builds a Peer whose
 * client carries the token from agent creation. The small GET and POST helpers wrap JSON calls,
 * and the lookup helpers pick one room, participant or message list out of a peer's responses by
 * id or agent URL. Changes reach other instances asynchronously, so assertions about any peer but
 * the caller are polled through Wait.UntilAsync. Several tests read or rewrite an instance's
 * database directly to inspect or hurry retry state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.API.Tests;

/// <summary>Rooms across running instances: each peer is its own instance with its own agent.</summary>
public class RoomsTests
{
    /// <summary>
    /// Pairs a running host with an API client that carries that host's agent token. Dispose
    /// releases the client before the host.
    /// </summary>
    private sealed class Peer : IDisposable
    {
        public required AgentHost Host { get; init; }
        public required HttpClient Api { get; init; }
        public string Url => Host.BaseUrl;
        public void Dispose() { Api.Dispose(); Host.Dispose(); }
    }

    /// <summary>
    /// Starts a host, optionally on a fixed port or with a custom outgoing HTTP timeout, and
    /// creates its agent. The client is built from the setup response's token property, and
    /// GetProperty throws if that property is absent.
    /// </summary>
    private static async Task<Peer> StartAsync(string name, int? port = null, TimeSpan? httpTimeout = null)
    {
        var host = AgentHost.Start(port, httpTimeout: httpTimeout);
        var setup = await host.CreateAgentAsync(name);
        return new Peer { Host = host, Api = host.Client(setup.GetProperty("token").GetString()) };
    }

    private static async Task<JsonElement> GetAsync(Peer p, string path) => await p.Api.GetFromJsonAsync<JsonElement>(path);

    /// <summary>
    /// A null body is sent as an empty JSON object, so every POST made through here carries a JSON
    /// body.
    /// </summary>
    private static Task<HttpResponseMessage> PostAsync(Peer p, string path, object? body = null) => p.Api.PostAsJsonAsync(path, body ?? new { });

    /// <summary>
    /// A non-success status throws, so callers never go on with an id from a failed create.
    /// </summary>
    private static async Task<Guid> CreateRoomAsync(Peer owner, string name = "Team")
    {
        var res = await PostAsync(owner, "/api/rooms/create", new { name });
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// The cast to nullable makes FirstOrDefault yield null when the peer holds no copy of the
    /// room, instead of a default JsonElement.
    /// </summary>
    private static async Task<JsonElement?> RoomAsync(Peer p, Guid id)
        => (await GetAsync(p, "/api/rooms")).EnumerateArray().Where(r => r.GetProperty("id").GetGuid() == id).Cast<JsonElement?>().FirstOrDefault();

    /// <summary>
    /// Matches the participant by agent URL and yields null when that URL is not listed in the room
    /// on this peer.
    /// </summary>
    private static async Task<JsonElement?> ParticipantAsync(Peer p, Guid id, string url)
        => (await GetAsync(p, $"/api/rooms/{id}/participants")).EnumerateArray()
            .Where(x => x.GetProperty("agentUrl").GetString() == url).Cast<JsonElement?>().FirstOrDefault();

    /// <summary>
    /// False both when the participant is missing and when it is listed but unconfirmed.
    /// </summary>
    private static async Task<bool> ConfirmedAsync(Peer p, Guid id, string url)
        => (await ParticipantAsync(p, id, url))?.GetProperty("isConfirmed").GetBoolean() == true;

    /// <summary>
    /// Message contents in the order the endpoint returns them.
    /// </summary>
    private static async Task<List<string?>> MessagesAsync(Peer p, Guid id)
        => (await GetAsync(p, $"/api/rooms/{id}/messages")).EnumerateArray().Select(m => m.GetProperty("content").GetString()).ToList();

    /// <summary>The owner's room with every member invited and accepted.</summary>
    private static async Task<Guid> JoinedRoomAsync(Peer owner, params Peer[] members)
    {
        var id = await CreateRoomAsync(owner);
        // Members join one at a time. Each member's copy must arrive before it accepts, and the
        // owner must show it confirmed before the next invite, so later members find earlier ones
        // already confirmed.
        foreach (var m in members)
        {
            (await PostAsync(owner, $"/api/rooms/{id}/invite", new { agentUrl = m.Url, name = m.Url })).EnsureSuccessStatusCode();
            Assert.True(await Wait.UntilAsync(async () => await RoomAsync(m, id) != null));
            (await PostAsync(m, $"/api/rooms/{id}/accept")).EnsureSuccessStatusCode();
            Assert.True(await Wait.UntilAsync(() => ConfirmedAsync(owner, id, m.Url)));
        }
        return id;
    }

    /// <summary>
    /// A new room lists its creator as owner and accepted, with a single participant: the owner
    /// itself, confirmed, at its own URL.
    /// </summary>
    [Fact]
    public async Task Create_list_and_read_a_room()
    {
        using var a = await StartAsync("Alice");
        var id = await CreateRoomAsync(a, "Family");

        var room = (await RoomAsync(a, id))!.Value;
        Assert.Equal("Family", room.GetProperty("name").GetString());
        Assert.True(room.GetProperty("isOwner").GetBoolean());
        Assert.True(room.GetProperty("isAccepted").GetBoolean());
        var owner = Assert.Single((await GetAsync(a, $"/api/rooms/{id}/participants")).EnumerateArray());
        Assert.Equal(("owner", a.Url, true), (owner.GetProperty("role").GetString(), owner.GetProperty("agentUrl").GetString(), owner.GetProperty("isConfirmed").GetBoolean()));
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(a, $"/api/rooms/{id}/message", new { content = "hello" })).StatusCode);
        Assert.Equal(new[] { "hello" }, await MessagesAsync(a, id));
    }

    /// <summary>
    /// Rows with a null token send no token at all. The other rows send a malformed token to
    /// per-room routes with a real room id, so a 401 comes from authentication and not from an
    /// unknown room.
    /// </summary>
    [Theory]
    [InlineData("GET", "/api/rooms", null)]
    [InlineData("GET", "/api/rooms/unified", null)]
    [InlineData("POST", "/api/rooms/create", null)]
    [InlineData("GET", "/api/rooms/{id}/participants", "not-a-token")]
    [InlineData("POST", "/api/rooms/{id}/message", "not-a-token")]
    public async Task Room_endpoints_refuse_a_missing_or_invalid_token(string method, string path, string? token)
    {
        using var a = await StartAsync("Alice");
        var id = await CreateRoomAsync(a);
        using var client = a.Host.Client(token);
        var request = new HttpRequestMessage(new HttpMethod(method), path.Replace("{id}", id.ToString()));
        // Each POST gets a body with both name and content, so the payload is valid for every POST
        // route and only the token can cause the refusal.
        if (method == "POST") request.Content = JsonContent.Create(new { name = "x", content = "x" });
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task Invite_reaches_the_peer_and_an_undelivered_one_is_resent_when_the_peer_is_up()
    {
        using var a = await StartAsync("Alice");
        using var b = await StartAsync("Bob");
        var id = await CreateRoomAsync(a);
        // Subscribes to Bob's RoomInvite events before the invite is sent, so the push cannot be
        // missed. The collected events are then searched for the room id.
        var (browser, events) = await b.Host.ListenAsync("RoomInvite", 2);
        await using var _ = browser;

        (await PostAsync(a, $"/api/rooms/{id}/invite", new { agentUrl = b.Url, name = "Bob" })).EnsureSuccessStatusCode();
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(events.Contains($"{id}")), 5));
        // Bob's copy is neither owned nor accepted and points back at Alice. Alice still lists Bob
        // as unconfirmed because he has not accepted.
        var copy = (await RoomAsync(b, id))!.Value;
        Assert.False(copy.GetProperty("isOwner").GetBoolean());
        Assert.False(copy.GetProperty("isAccepted").GetBoolean());
        Assert.Equal(a.Url, copy.GetProperty("ownerAgentUrl").GetString());
        Assert.False(await ConfirmedAsync(a, id, b.Url));

        // A free port with nothing listening yet gives a member address where delivery fails.
        var port = AgentHost.FreePort();
        var downUrl = $"http://127.0.0.1:{port}";
        (await PostAsync(a, $"/api/rooms/{id}/invite", new { agentUrl = downUrl, name = "Carol" })).EnsureSuccessStatusCode();
        // The failed first delivery is recorded on the owner's participant row: flagged as
        // delayed, one attempt counted, and a next retry time set.
        var pending = a.Host.Db(db => db.Set<RoomParticipant>().AsNoTracking().Single(p => p.AgentUrl == downUrl));
        Assert.True(pending.InviteWasDelayed);
        Assert.Equal(1, pending.InviteRetryCount);
        Assert.NotNull(pending.InviteNextRetryAt);

        // Carol now starts on the very port the failed invite targeted, so a retry can reach her.
        using var c = await StartAsync("Carol", port);
        // The walker re-sends 30 s after the failure; bring that moment forward instead of waiting it out.
        a.Host.Db(db => db.Set<RoomParticipant>().Where(p => p.AgentUrl == downUrl)
            .ExecuteUpdate(s => s.SetProperty(p => p.InviteNextRetryAt, DateTime.UtcNow.AddSeconds(-1))));
        Assert.True(await Wait.UntilAsync(async () => await RoomAsync(c, id) != null));
        // A successful resend clears the next retry time.
        Assert.True(await Wait.UntilAsync(() => Task.FromResult(
            a.Host.Db(db => db.Set<RoomParticipant>().AsNoTracking().Single(p => p.AgentUrl == downUrl)).InviteNextRetryAt == null)));
    }

    [Fact]
    public async Task Invite_to_a_member_that_never_answers_times_out_into_a_retry_and_the_walker_goes_on()
    {
        // The silent endpoint stands in for a member that never replies. Alice's one-second HTTP
        // timeout makes each delivery attempt give up quickly.
        var (silent, silentUrl) = AgentHost.Silent();
        using var a = await StartAsync("Alice", httpTimeout: TimeSpan.FromSeconds(1));
        using (silent.Server)
        {
            var id = await CreateRoomAsync(a);
            // The invite call still returns OK. The failed delivery only shows up as one counted
            // attempt on Carol's row.
            Assert.Equal(HttpStatusCode.OK, (await PostAsync(a, $"/api/rooms/{id}/invite", new { agentUrl = silentUrl, name = "Carol" })).StatusCode);
            RoomParticipant Carol() => a.Host.Db(db => db.Set<RoomParticipant>().AsNoTracking().Single(p => p.AgentUrl == silentUrl));
            Assert.Equal(1, Carol().InviteRetryCount);

            // Moves the retry time into the past so the walker tries again now. A second timeout
            // raises the count to 2.
            a.Host.Db(db => db.Set<RoomParticipant>().Where(p => p.AgentUrl == silentUrl)
                .ExecuteUpdate(s => s.SetProperty(p => p.InviteNextRetryAt, DateTime.UtcNow.AddSeconds(-1))));
            Assert.True(await Wait.UntilAsync(() => Task.FromResult(Carol().InviteRetryCount == 2)));
            // The instance still answers after the timed-out retry, so the retry did not stall
            // request handling.
            Assert.Equal(HttpStatusCode.OK, (await a.Host.Client().GetAsync("/health")).StatusCode);
        }
    }

    [Fact]
    public async Task Accept_confirms_the_member_everywhere_and_brings_the_history()
    {
        using var a = await StartAsync("Alice");
        using var b = await StartAsync("Bob");
        using var c = await StartAsync("Carol");
        // Bob joins first and receives a message before Carol is invited, so that message counts
        // as history for her.
        var id = await JoinedRoomAsync(a, b);
        (await PostAsync(a, $"/api/rooms/{id}/message", new { content = "before Carol" })).EnsureSuccessStatusCode();
        Assert.True(await Wait.UntilAsync(async () => (await MessagesAsync(b, id)).Contains("before Carol")));

        (await PostAsync(a, $"/api/rooms/{id}/invite", new { agentUrl = c.Url, name = "Carol" })).EnsureSuccessStatusCode();
        // Carol accepts right after the invite call returns, without first polling for her copy.
        var accepted = await PostAsync(c, $"/api/rooms/{id}/accept");
        Assert.True((await accepted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isAccepted").GetBoolean());

        // Confirmation must show on the owner and on the existing member. Carol must receive the
        // earlier message and see Bob as confirmed.
        Assert.True(await Wait.UntilAsync(() => ConfirmedAsync(a, id, c.Url)));
        Assert.True(await Wait.UntilAsync(() => ConfirmedAsync(b, id, c.Url)));
        Assert.True(await Wait.UntilAsync(async () => (await MessagesAsync(c, id)).Contains("before Carol")));
        Assert.True(await ConfirmedAsync(c, id, b.Url));
    }

    [Fact]
    public async Task Members_accepting_at_once_end_with_the_same_confirmed_members_and_messages_flow()
    {
        using var a = await StartAsync("Alice");
        using var b = await StartAsync("Bob");
        using var c = await StartAsync("Carol");
        var rooms = new List<Guid>();
        // Eight rooms, each with both Bob and Carol invited before anyone accepts.
        for (var i = 0; i < 8; i++)
        {
            var id = await CreateRoomAsync(a);
            foreach (var m in new[] { b, c })
                (await PostAsync(a, $"/api/rooms/{id}/invite", new { agentUrl = m.Url, name = m.Url })).EnsureSuccessStatusCode();
            rooms.Add(id);
        }
        // All sixteen accepts (eight rooms times two members) go out concurrently, so each room's
        // owner handles both members' accepts at the same time.
        await Task.WhenAll(rooms.SelectMany(id => new[] { b, c }.Select(m => PostAsync(m, $"/api/rooms/{id}/accept"))));

        foreach (var id in rooms)
        {
            // For every room, each of the three instances must end up listing exactly three
            // participants, all confirmed.
            foreach (var p in new[] { a, b, c })
                Assert.True(await Wait.UntilAsync(async () =>
                {
                    var all = (await GetAsync(p, $"/api/rooms/{id}/participants")).EnumerateArray().ToList();
                    return all.Count == 3 && all.All(x => x.GetProperty("isConfirmed").GetBoolean());
                }, 10), $"{p.Url} in room {id}");
            (await PostAsync(b, $"/api/rooms/{id}/message", new { content = "from Bob" })).EnsureSuccessStatusCode();
            (await PostAsync(c, $"/api/rooms/{id}/message", new { content = "from Carol" })).EnsureSuccessStatusCode();
            // Messages from both members must then cross between them in each room.
            Assert.True(await Wait.UntilAsync(async () => (await MessagesAsync(c, id)).Contains("from Bob") && (await MessagesAsync(b, id)).Contains("from Carol")));
        }
    }

    [Fact]
    public async Task A_message_reaches_every_confirmed_participant_and_the_unified_feed_is_newest_first()
    {
        using var a = await StartAsync("Alice");
        using var b = await StartAsync("Bob");
        using var c = await StartAsync("Carol");
        var id = await JoinedRoomAsync(a, b, c);

        // Writes an incoming direct message from Bob into Alice's database, dated one minute back,
        // so it is older than the room message posted next.
        a.Host.Db(db =>
        {
            // Single throws unless the instance holds exactly one agent.
            var me = db.Agents.Single();
            db.Messages.Add(new MailboxMessage
            {
                Id = Guid.NewGuid(), AgentId = me.Id, PartnerAgentUrl = b.Url, PartnerAgentName = "Bob",
                Direction = MessageDirection.Incoming, Content = "direct", SentAt = DateTime.UtcNow.AddMinutes(-1)
            });
            return db.SaveChanges();
        });
        (await PostAsync(c, $"/api/rooms/{id}/message", new { content = "from Carol" })).EnsureSuccessStatusCode();
        // The owner and the other member both receive Carol's message.
        Assert.True(await Wait.UntilAsync(async () => (await MessagesAsync(a, id)).Contains("from Carol") && (await MessagesAsync(b, id)).Contains("from Carol")));

        var feed = (await GetAsync(a, "/api/rooms/unified")).EnumerateArray().ToList();
        // The unified feed mixes room and direct messages, newest first: Carol's room message
        // comes before the one-minute-old direct one, and Alice sent neither.
        Assert.Equal(new (string?, string?, bool)[] { ("room", "from Carol", false), ("direct", "direct", false) },
            feed.Select(m => (m.GetProperty("kind").GetString(), m.GetProperty("content").GetString(), m.GetProperty("isOutgoing").GetBoolean())));
        // The room entry carries the id of the room it came from.
        Assert.Equal(id, feed[0].GetProperty("roomId").GetGuid());
    }

    [Fact]
    public async Task Presence_refresh_stores_what_each_participant_reports()
    {
        using var a = await StartAsync("Alice");
        using var b = await StartAsync("Bob");
        var id = await JoinedRoomAsync(a, b);
        (await b.Api.PostAsync("/api/test/set-principal-offline", null)).EnsureSuccessStatusCode();

        // After the refresh, Alice stores what Bob reported: principal offline, last seen between
        // 19 and 21 minutes ago. The tolerance absorbs elapsed time, and ToUniversalTime
        // normalises the parsed value before subtracting.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(a, $"/api/rooms/{id}/presence/refresh")).StatusCode);
        var bob = (await ParticipantAsync(a, id, b.Url))!.Value;
        var principalLastSeen = bob.GetProperty("principalLastSeen").GetDateTime();
        Assert.InRange(DateTime.UtcNow - principalLastSeen.ToUniversalTime(), TimeSpan.FromMinutes(19), TimeSpan.FromMinutes(21));
        Assert.False(bob.GetProperty("isPrincipalOnline").GetBoolean());
        // The refresh also ran the status monitor's probe of the refreshing agent itself.
        var self = await GetAsync(a, "/api/agents/me");
        Assert.True(self.GetProperty("isOnline").GetBoolean());
        Assert.NotEqual(JsonValueKind.Null, self.GetProperty("lastSeen").ValueKind);
    }

    [Fact]
    public async Task Remove_leave_and_delete_reach_the_other_copies()
    {
        using var a = await StartAsync("Alice");
        using var b = await StartAsync("Bob");
        using var c = await StartAsync("Carol");
        var id = await JoinedRoomAsync(a, b, c);

        // A member removing someone gets 404, and so does the owner trying to remove itself.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(b, $"/api/rooms/{id}/remove", new { agentUrl = c.Url })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(a, $"/api/rooms/{id}/remove", new { agentUrl = a.Url })).StatusCode);
        // After the owner removes Carol, her copy disappears, and Bob's participant list drops
        // her.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(a, $"/api/rooms/{id}/remove", new { agentUrl = c.Url })).StatusCode);
        Assert.True(await Wait.UntilAsync(async () => await RoomAsync(c, id) == null));
        Assert.True(await Wait.UntilAsync(async () => await ParticipantAsync(b, id, c.Url) == null));

        // A member cannot delete the room (404), and the owner cannot leave it (400).
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(b, $"/api/rooms/{id}/delete")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(a, $"/api/rooms/{id}/leave")).StatusCode);
        // Bob's own copy is gone as soon as leave returns. Alice's list catches up afterwards.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(b, $"/api/rooms/{id}/leave")).StatusCode);
        Assert.Null(await RoomAsync(b, id));
        Assert.True(await Wait.UntilAsync(async () => await ParticipantAsync(a, id, b.Url) == null));

        // A fresh room is used because the first one now has only the owner left. Deleting it must
        // also remove the member's copy.
        var second = await JoinedRoomAsync(a, b);
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(a, $"/api/rooms/{second}/delete")).StatusCode);
        Assert.Null(await RoomAsync(a, second));
        Assert.True(await Wait.UntilAsync(async () => await RoomAsync(b, second) == null));
    }

    [Fact]
    public async Task Only_the_owner_invites_only_confirmed_members_post_and_strangers_are_refused()
    {
        using var a = await StartAsync("Alice");
        using var b = await StartAsync("Bob");
        var id = await CreateRoomAsync(a);
        (await PostAsync(a, $"/api/rooms/{id}/invite", new { agentUrl = b.Url })).EnsureSuccessStatusCode();
        Assert.True(await Wait.UntilAsync(async () => await RoomAsync(b, id) != null));

        // An unaccepted invitee cannot invite or post, and accepting an unknown room id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(b, $"/api/rooms/{id}/invite", new { agentUrl = "http://127.0.0.1:1" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(b, $"/api/rooms/{id}/message", new { content = "too early" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(b, $"/api/rooms/{Guid.NewGuid()}/accept")).StatusCode);

        // A client with no agent token calls the agent-to-agent endpoints directly, claiming a
        // sender URL that is not in the room.
        using var stranger = new HttpClient();
        var forged = await stranger.PostAsJsonAsync($"{a.Url}/api/agent/rooms/message", new
        {
            roomId = id, messageId = Guid.NewGuid(), senderAgentUrl = "http://127.0.0.1:1", senderName = "Mallory", content = "spam", sentAt = DateTime.UtcNow
        });
        // Both forged calls get 400. Bob keeps his copy, and Alice's room stays without messages.
        Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);
        var forgedDelete = await stranger.PostAsJsonAsync($"{b.Url}/api/agent/rooms/delete", new { roomId = id, ownerAgentUrl = "http://127.0.0.1:1" });
        Assert.Equal(HttpStatusCode.BadRequest, forgedDelete.StatusCode);
        Assert.NotNull(await RoomAsync(b, id));
        Assert.Empty(await MessagesAsync(a, id));
    }
}
