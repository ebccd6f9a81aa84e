/*
 * Integration tests for agent setup, registration, profile, password and recovery flows, the type
 * registry and the development-only test API. Each test starts a fresh AgentHost and disposes it.
 * Requests go over real HTTP to Kestrel. The Db helper opens a scope on the host's own services to
 * read or change rows directly, either to check what the API stored or to force a state the API
 * cannot reach, such as an older password hash or a recent principal sighting. Responses are read
 * as untyped JsonElement, so each assertion names the exact JSON property the server returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelmeTro.API.Tests;

public class AgentsAndAuthTests
{
    /// <summary>
    /// Reads a response body as untyped JSON without checking the status code; tests that care
    /// about the status assert it separately.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Health_answers_ok_with_a_version()
    {
        // Each test owns its host; disposing it stops the server and deletes its temporary data
        // folder with the SQLite file.
        using var host = AgentHost.Start();
        var body = await host.Client().GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", body.GetProperty("status").GetString());
        Assert.False(string.IsNullOrEmpty(body.GetProperty("version").GetString()));
    }

    [Fact]
    public async Task Setup_creates_the_agent_at_BaseUrl_once()
    {
        using var host = AgentHost.Start();
        var http = host.Client();
        // A whitespace-only name and a two-character password are both refused while no agent
        // exists yet, so the later valid setup is still the first one.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/agents/create", new { name = " ", password = "secret" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/agents/create", new { name = "A", password = "pw" })).StatusCode);

        var setup = await host.CreateAgentAsync("Alice");
        // The setup answer uses the instance's BaseUrl setting as the agent URL, and a token that
        // splits into three dot-separated parts matches the header.payload.signature shape of a
        // JWT.
        Assert.Equal(host.BaseUrl, setup.GetProperty("agentUrl").GetString());
        Assert.StartsWith("did:", setup.GetProperty("did").GetString());
        Assert.Equal(3, setup.GetProperty("token").GetString()!.Split('.').Length);
        Assert.False(string.IsNullOrEmpty(setup.GetProperty("recoveryCode").GetString()));

        // The public cybercard is read without a token and must be signed; the runtime section
        // only has to be present.
        var card = await http.GetFromJsonAsync<JsonElement>("/api/agents/cybercard");
        Assert.Equal("Alice", card.GetProperty("principalName").GetString());
        Assert.False(string.IsNullOrEmpty(card.GetProperty("signature").GetString()));
        Assert.True(card.TryGetProperty("runtime", out _));

        // Setup is one-time: a second create with valid input gives 409 Conflict, not 400.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/api/agents/create", new { name = "Again", password = "secret" })).StatusCode);
    }

    [Fact]
    public async Task Hosted_mode_refuses_setup_and_lists_only_the_callers_agent()
    {
        // In hosted mode first-run setup is refused even with valid input, and agents come into
        // being through /api/auth/register instead.
        using var host = AgentHost.Start(settings: new Dictionary<string, string?> { ["AgentHosting:Hosted"] = "true" });
        var http = host.Client();
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/agents/create", new { name = "A", password = "secret" })).StatusCode);

        var first = await Json(await http.PostAsJsonAsync("/api/auth/register", new { name = "First", password = "secret" }));
        await http.PostAsJsonAsync("/api/auth/register", new { name = "Second", password = "secret" });
        // Two agents exist, but First's token lists only First, and an anonymous list reports a
        // total of zero rather than an error.
        var page = await host.Client(first.GetProperty("token").GetString()).GetFromJsonAsync<JsonElement>("/api/agents");
        Assert.Equal("First", Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(0, (await http.GetFromJsonAsync<JsonElement>("/api/agents")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Admin_create_generates_keys_for_a_dummy_key_and_refuses_a_known_url()
    {
        using var host = AgentHost.Start();
        var http = host.Client();
        // The agent URL points at port 1 on loopback, and creation is expected to succeed without
        // reaching it; the same request object is sent again below to hit the duplicate-URL check.
        var request = new { name = "Bot", agentUrl = "http://127.0.0.1:1/bot", type = "client", publicKey = "TEST_KEY" };
        var created = await http.PostAsJsonAsync("/api/agents", request);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var agent = await Json(created);
        // The placeholder key is replaced by a generated one, and the new agent's cybercard comes
        // back signed.
        Assert.NotEqual("TEST_KEY", agent.GetProperty("publicKey").GetString());
        Assert.Equal("client", agent.GetProperty("type").GetString());
        var id = agent.GetProperty("id").GetString();
        var card = await http.GetFromJsonAsync<JsonElement>($"/api/agents/{id}/cybercard");
        Assert.False(string.IsNullOrEmpty(card.GetProperty("signature").GetString()));

        // Posting the same agentUrl a second time gives 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/api/agents", request)).StatusCode);
    }

    [Fact]
    public async Task Agent_reads_list_lookup_status_and_profile_updates()
    {
        using var host = AgentHost.Start();
        var setup = await host.CreateAgentAsync("Alice");
        var id = setup.GetProperty("agentId").GetString();
        var did = setup.GetProperty("did").GetString();
        var http = host.Client(setup.GetProperty("token").GetString());

        // The same id must come back through every lookup path: paged list, by URL, by DID, the
        // caller's own record and direct id; a random Guid gives 404.
        var page = await http.GetFromJsonAsync<JsonElement>("/api/agents?page=1&pageSize=10");
        Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(id, (await http.GetFromJsonAsync<JsonElement>($"/api/agents/by-url?url={host.BaseUrl}")).GetProperty("id").GetString());
        Assert.Equal(id, (await http.GetFromJsonAsync<JsonElement>($"/api/agents/by-did/{did}")).GetProperty("id").GetString());
        Assert.Equal(id, (await http.GetFromJsonAsync<JsonElement>("/api/agents/me")).GetProperty("id").GetString());
        Assert.Equal(0, (await http.GetFromJsonAsync<JsonElement>($"/api/agents/{id}")).GetProperty("unreadMessagesCount").GetInt32());
        Assert.Equal(id, (await http.GetFromJsonAsync<JsonElement>($"/api/agents/{id}/status")).GetProperty("agentId").GetString());
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/agents/presence")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/agents/{Guid.NewGuid()}")).StatusCode);

        // A freshly generated key belongs to no stored agent, so an update carrying it is refused
        // with 400, and the database check confirms that the stored key did not change.
        var foreignKey = new PelmeTro.Infrastructure.CryptoService().GenerateKeyPair().PublicKey;
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/agents/{id}", new { name = "Eve", type = "person", publicKey = foreignKey })).StatusCode);
        Assert.NotEqual(foreignKey, host.Db(db => db.Agents.Single().PublicKey));
        // Fields sent in the agent update (shortName, competencies) later show up in the
        // cybercard's human layer next to the fields sent in the cybercard PUT, so both writes
        // must land on the same card.
        var update = new { name = "Alice B", type = "person", websiteUrl = "https://alice.example", shortName = "Al", competencies = new[] { "law" } };
        var updated = await Json(await http.PutAsJsonAsync($"/api/agents/{id}", update));
        Assert.Equal("Alice B", updated.GetProperty("name").GetString());
        var layer = new { humanLayer = new { description = "Lawyer", services = new[] { "advice" }, avatarIsLandscape = true } };
        var card = await Json(await http.PutAsJsonAsync($"/api/agents/{id}/cybercard", layer));
        var human = card.GetProperty("humanLayer");
        Assert.Equal("Al", human.GetProperty("shortName").GetString());
        Assert.Equal("Lawyer", human.GetProperty("description").GetString());
        Assert.Equal("law", human.GetProperty("competencies")[0].GetString());
        Assert.Equal("advice", human.GetProperty("services")[0].GetString());
        Assert.True(human.GetProperty("avatarIsLandscape").GetBoolean());
        Assert.Equal("Alice B", card.GetProperty("principalName").GetString());
    }

    [Fact]
    public async Task Password_change_recovery_and_delete()
    {
        using var host = AgentHost.Start();
        var setup = await host.CreateAgentAsync("Alice", "secret");
        var id = setup.GetProperty("agentId").GetString();
        var did = setup.GetProperty("did").GetString();
        var http = host.Client();
        // The Base64 SHA-256 of the password is the older stored form. The new agent's hash must
        // differ from it. The row is then overwritten with that form to check that login still
        // accepts it.
        var legacy = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData("secret"u8));
        Assert.NotEqual(legacy, host.Db(db => db.Agents.Single().PasswordHash));
        host.Db(db => { db.Agents.Single().PasswordHash = legacy; return db.SaveChanges(); });
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/api/auth/login", new { did, password = "secret" })).StatusCode);

        // A wrong old password gives 401 and changes nothing; after a successful change only the
        // new password logs in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync($"/api/agents/{id}/change-password", new { oldPassword = "wrong", newPassword = "next" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync($"/api/agents/{id}/change-password", new { oldPassword = "secret", newPassword = "next" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/api/auth/login", new { did, password = "next" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/auth/login", new { did, password = "secret" })).StatusCode);

        var firstCode = setup.GetProperty("recoveryCode").GetString();
        // Issuing a new recovery code voids the one from setup. A successful recovery sets the
        // password and returns yet another code, and the code it used is refused if sent again.
        var code = (await Json(await http.PostAsync($"/api/agents/{id}/recovery-code", null))).GetProperty("recoveryCode").GetString();
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/auth/recover", new { did, recoveryCode = firstCode, newPassword = "third" })).StatusCode);
        var recovered = await http.PostAsJsonAsync("/api/auth/recover", new { did, recoveryCode = code, newPassword = "third" });
        Assert.Equal(HttpStatusCode.OK, recovered.StatusCode);
        Assert.NotEqual(code, (await Json(recovered)).GetProperty("recoveryCode").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/auth/recover", new { did, recoveryCode = code, newPassword = "fourth" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/api/auth/login", new { did, password = "third" })).StatusCode);

        // Delete answers 204, and the agent then reads as 404.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/agents/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/agents/{id}")).StatusCode);
    }

    [Fact]
    public async Task Register_gives_a_token_for_an_agent_under_the_base_url()
    {
        using var host = AgentHost.Start();
        // The requested path "Bob" comes back lowercased under BaseUrl, so registering "bob"
        // afterwards collides with it and gives 409.
        var registered = await Json(await host.Client().PostAsJsonAsync("/api/auth/register", new { name = "Bob", password = "secret", path = "Bob" }));
        Assert.Equal(host.BaseUrl + "/bob", registered.GetProperty("agentUrl").GetString());
        var me = await host.Client(registered.GetProperty("token").GetString()).GetFromJsonAsync<JsonElement>("/api/agents/me");
        Assert.Equal("Bob", me.GetProperty("name").GetString());
        var again = await host.Client().PostAsJsonAsync("/api/auth/register", new { name = "Bob", password = "secret", path = "bob" });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task Types_tree_and_new_subtypes()
    {
        using var host = AgentHost.Start();
        var http = host.Client();
        var core = await http.GetFromJsonAsync<JsonElement>("/api/types/core");
        // The core tree's top level must hold a node named Principal.
        Assert.Contains(core.GetProperty("children").EnumerateArray(), n => n.GetProperty("name").GetString() == "Principal");

        // A local subtype is appended to its dotted parent, so the hierarchy is the parent, a dot,
        // then the child level.
        var created = await Json(await http.PostAsJsonAsync("/api/types/local", new { parentType = "Principal.Agent.PersonalAgent", childLevel = "PrivateAutonomous" }));
        Assert.Equal("Principal.Agent.PersonalAgent.PrivateAutonomous", created.GetProperty("hierarchy").GetString());
        var local = await http.GetFromJsonAsync<JsonElement>("/api/types/local");
        Assert.Contains("PrivateAutonomous", local.GetRawText());

        // Each gives 400: a child level containing a dot, any addition to the core registry, and a
        // community parent with an unknown prefix.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/types/local", new { parentType = "Principal", childLevel = "a.b" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/types/core", new { parentType = "Principal", childLevel = "X" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/types/community", new { parentType = "nope:Principal", childLevel = "X" })).StatusCode);

        // Subtypes added at once are all kept, while the tree is read.
        var registry = new PelmeTro.API.Services.TypeRegistryService();
        // 4000 parallel AddSubtype calls on one registry instance, with every tenth iteration also
        // reading the tree.
        Parallel.For(0, 4000, i =>
        {
            registry.AddSubtype("local", "Principal.Agent", "T" + i);
            if (i % 10 == 0) registry.GetRegistryTree("local");
        });
        // The root's only child and that node's only child lead to Principal.Agent, which must
        // hold one child per call; a write lost in the concurrent run would lower the count below
        // 4000.
        Assert.Equal(4000, registry.GetRegistryTree("local").Children.Single().Children.Single().Children.Count);
    }

    [Fact]
    public async Task Test_api_sets_the_principal_offline_and_resets()
    {
        using var host = AgentHost.Start();
        var id = (await host.CreateAgentAsync()).GetProperty("agentId").GetString();
        var http = host.Client();
        // Marking the principal as just seen makes the status endpoint report them online, so the
        // offline switch has something to change.
        host.Db(db => { db.Agents.Single().PrincipalLastSeen = DateTime.UtcNow; return db.SaveChanges(); });
        Assert.True((await http.GetFromJsonAsync<JsonElement>($"/api/agents/{id}/status")).GetProperty("isPrincipalOnline").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/api/test/set-principal-offline", null)).StatusCode);
        Assert.False((await http.GetFromJsonAsync<JsonElement>($"/api/agents/{id}/status")).GetProperty("isPrincipalOnline").GetBoolean());
        // Reset names what it kept: the instance's own agent URL, equal to BaseUrl.
        var reset = await Json(await http.PostAsync("/api/test/reset", null));
        Assert.Equal(host.BaseUrl, reset.GetProperty("kept").GetString());
    }

    [Fact]
    public async Task Test_api_is_absent_outside_development()
    {
        // In Staging the test API answers 404, the same as an unknown route, rather than 401 or
        // 403.
        using var host = AgentHost.Start(environment: "Staging");
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().PostAsync("/api/test/reset", null)).StatusCode);
    }
}
