using System.Buffers.Text;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.API.Tests;

public class AccountAndFilesTests
{
    private static readonly CryptoService Crypto = new();

    private static MultipartFormDataContent Multipart(byte[] bytes, string fileName, string contentType)
    {
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        return new MultipartFormDataContent { { part, "file", fileName } };
    }

    private static async Task<string> RegisterAsync(AgentHost host, string name)
    {
        var response = await host.Client().PostAsJsonAsync("/api/auth/register", new { name, password = "secret" });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    [Fact]
    public async Task Created_agent_token_opens_me_in_production_and_a_tampered_one_is_refused()
    {
        using var host = AgentHost.Start(environment: "Production");
        var created = await host.CreateAgentAsync("Ann");
        var token = created.GetProperty("token").GetString()!;

        var me = await host.Client(token).GetFromJsonAsync<JsonElement>("/api/agents/me");
        Assert.Equal(created.GetProperty("agentId").GetGuid(), me.GetProperty("id").GetGuid());

        var parts = token.Split('.');
        var payload = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])).Replace("\"Ann\"", "\"Eve\"");
        var tampered = $"{parts[0]}.{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload))}.{parts[2]}";
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client(tampered).GetAsync("/api/agents/me")).StatusCode);

        // Answering an invite and publishing to a holder act for the agent: only with its token.
        var answer = new { proxyId = Guid.NewGuid(), decision = "accept" };
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().PostAsJsonAsync("/api/handshake/response", answer)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client(token).PostAsJsonAsync("/api/handshake/response", answer)).StatusCode);
        var publish = new { fromAgentUrl = host.BaseUrl, holderUrl = $"http://127.0.0.1:{AgentHost.FreePort()}" };
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().PostAsJsonAsync("/api/handshake/publish-to-holder", publish)).StatusCode);
    }

    [Fact]
    public async Task Updated_cybercard_is_resigned_and_verifies_with_the_agent_key()
    {
        using var host = AgentHost.Start();
        var created = await host.CreateAgentAsync("Ann");
        var id = created.GetProperty("agentId").GetGuid();
        var client = host.Client(created.GetProperty("token").GetString());
        var before = host.Db(db => db.Agents.Single(a => a.Id == id).Cybercard.Signature);

        var put = await client.PutAsJsonAsync($"/api/agents/{id}/cybercard", new UpdateCybercardRequest
        {
            HumanLayer = new HumanLayerDto { ShortName = "Анна & co", Competencies = new() { "c#", "ёж" }, AvatarIsLandscape = true }
        });
        put.EnsureSuccessStatusCode();

        // The card as stored (read back from its JSON column) and as served both verify.
        var agent = host.Db(db => db.Agents.Single(a => a.Id == id));
        var (stored, publicKey) = (agent.Cybercard, agent.PublicKey);
        Assert.NotEqual(before, stored.Signature);
        Assert.Equal("Анна & co", stored.Properties["shortName"].ToString());
        Assert.True(Crypto.Verify(CryptoService.CybercardHash(stored), stored.Signature!, publicKey));
        var served = JsonSerializer.Deserialize<Cybercard>(await client.GetStringAsync($"/api/agents/{id}/cybercard"), ContractJson.Options)!;
        Assert.True(Crypto.Verify(CryptoService.CybercardHash(served), served.Signature!, publicKey));

        Assert.Equal("Анна & co", new PelmeTro.API.Mappers.AgentMapper().ToHumanLayerDto(served.Properties).ShortName);

        served.PrincipalName = "Eve";
        Assert.False(Crypto.Verify(CryptoService.CybercardHash(served), served.Signature!, publicKey));
    }

    [Fact]
    public async Task Challenge_signed_by_the_server_for_the_agent_itself_is_verified_into_a_working_token()
    {
        using var host = AgentHost.Start(environment: "Production");
        var created = await host.CreateAgentAsync("Ann");
        var client = host.Client();

        var challenge = (await (await client.PostAsJsonAsync("/api/auth/challenge", new { agentUrl = host.BaseUrl }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("challenge").GetString()!;
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/sign", new { agentUrl = host.BaseUrl, challenge })).StatusCode);
        var signature = (await (await host.Client(created.GetProperty("token").GetString()).PostAsJsonAsync("/api/auth/sign", new { agentUrl = host.BaseUrl, challenge }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("signature").GetString()!;

        var wrong = await client.PostAsJsonAsync("/api/auth/verify", new { challenge, signature = Convert.ToBase64String(new byte[64]) });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var verified = await client.PostAsJsonAsync("/api/auth/verify", new { challenge, signature });
        verified.EnsureSuccessStatusCode();
        var token = (await verified.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        Assert.Equal(HttpStatusCode.OK, (await host.Client(token).GetAsync("/api/agents/me")).StatusCode);

        // A challenge is good for one verification only.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/verify", new { challenge, signature })).StatusCode);
    }

    [Fact]
    public async Task Exported_agent_is_imported_on_another_instance_with_keys_card_contacts_and_messages()
    {
        using var a = AgentHost.Start();
        using var b = AgentHost.Start();
        var created = await a.CreateAgentAsync("Ann");
        var id = created.GetProperty("agentId").GetGuid();
        var token = created.GetProperty("token").GetString();
        var proxyId = Guid.NewGuid();
        var messageId = Guid.NewGuid();
        a.Db(db =>
        {
            var proxy = new ProxyAgent
            {
                Id = proxyId, AgentId = id, AgentUrl = b.BaseUrl, Status = ProxyStatus.Confirmed, CreatedAt = DateTime.UtcNow,
                CybercardCache = new Cybercard { AgentUrl = b.BaseUrl, PrincipalName = "Bob" }
            };
            proxy.AddRelation(new RelationTypeItem { Type = "friend", Status = RelationStatus.Active, StartDate = DateTime.UtcNow });
            db.Proxies.Add(proxy);
            db.Messages.Add(new MailboxMessage
            {
                Id = messageId, AgentId = id, ProxyId = proxyId, PartnerAgentUrl = b.BaseUrl, Content = "привет",
                Direction = MessageDirection.Outgoing, DeliveryStatus = DeliveryStatus.Sent, SentAt = DateTime.UtcNow
            });
            return db.SaveChanges();
        });

        var export = await a.Client(token).GetAsync($"/api/agents/{id}/export");
        export.EnsureSuccessStatusCode();
        var zip = await export.Content.ReadAsByteArrayAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await a.Client(token).GetAsync($"/api/agents/{Guid.NewGuid()}/export")).StatusCode);

        var imported = await b.Client().PostAsync("/api/agents/import", Multipart(zip, "agent.cyberagent", "application/zip"));
        imported.EnsureSuccessStatusCode();
        Assert.Equal(id, (await imported.Content.ReadFromJsonAsync<ImportAgentResultDto>(ContractJson.Options))!.AgentId);

        var source = a.Db(db => db.Agents.Single(x => x.Id == id));
        var copy = b.Db(db => db.Agents.Single(x => x.Id == id));
        Assert.Equal((source.Did, source.PublicKey, source.PrivateKeyEncrypted, source.PasswordHash, source.Cybercard.Signature),
            (copy.Did, copy.PublicKey, copy.PrivateKeyEncrypted, copy.PasswordHash, copy.Cybercard.Signature));
        Assert.True(Crypto.Verify(CryptoService.CybercardHash(copy.Cybercard), copy.Cybercard.Signature!, copy.PublicKey));
        var proxyCopy = b.Db(db => db.Proxies.Single(p => p.Id == proxyId));
        Assert.Equal(("Bob", "friend"), (proxyCopy.CybercardCache.PrincipalName, proxyCopy.OutgoingRelations.Single().Type));
        Assert.Equal("привет", b.Db(db => db.Messages.Single(m => m.Id == messageId && m.AgentId == id).Content));
        // The agent's own key signs there: its token (issued by A) is accepted by B.
        Assert.Equal(HttpStatusCode.OK, (await b.Client(token).GetAsync("/api/agents/me")).StatusCode);

        var again = await b.Client().PostAsync("/api/agents/import", Multipart(zip, "agent.cyberagent", "application/zip"));
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    public static TheoryData<string, byte[]?> BrokenArchives()
    {
        static byte[] Zip(string entry, string text)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
            return ms.ToArray();
        }
        return new()
        {
            { "no file", null },
            { "not a zip", Encoding.UTF8.GetBytes("hello") },
            { "no agent.json", Zip("proxies.json", "[]") },
            { "unreadable agent.json", Zip("agent.json", "{not json") },
            { "agent without did", Zip("agent.json", $$"""{"id":"{{Guid.NewGuid()}}","name":"x"}""") },
        };
    }

    [Theory]
    [MemberData(nameof(BrokenArchives))]
    public async Task Import_refuses_a_missing_or_broken_archive(string _, byte[]? archive)
    {
        using var host = AgentHost.Start();
        var content = archive is null ? new MultipartFormDataContent { { new StringContent("x"), "other" } }
            : Multipart(archive, "agent.cyberagent", "application/zip");
        var response = await host.Client().PostAsync("/api/agents/import", content);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(0, host.Db(db => db.Agents.Count()));
    }

    [Theory]
    [InlineData("files", "text/plain", false)]
    [InlineData("images", "image/png", true)]
    public async Task Stored_file_is_served_openly_while_info_and_delete_are_owner_only(string area, string contentType, bool isImage)
    {
        using var host = AgentHost.Start();
        var owner = host.Client((await host.CreateAgentAsync("Ann")).GetProperty("token").GetString());
        var other = host.Client(await RegisterAsync(host, "Bob"));
        var bytes = Encoding.UTF8.GetBytes("payload of " + area);

        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().PostAsync($"/api/{area}/upload", Multipart(bytes, "a.bin", contentType))).StatusCode);
        var upload = await owner.PostAsync($"/api/{area}/upload", Multipart(bytes, "a.bin", contentType));
        upload.EnsureSuccessStatusCode();
        var result = await upload.Content.ReadFromJsonAsync<JsonElement>();
        var id = result.GetProperty("fileId").GetGuid();
        Assert.Equal(isImage, result.GetProperty("isImage").GetBoolean());
        Assert.Equal(isImage ? "Image" : "File", result.GetProperty("fileType").GetString());

        var download = await host.Client().GetAsync($"/api/{area}/{id}");
        Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
        Assert.Equal(contentType, download.Content.Headers.ContentType!.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"/api/{area}/{Guid.NewGuid()}")).StatusCode);
        // A file is not served as an image, nor an image as a file.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"/api/{(isImage ? "files" : "images")}/{id}")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync($"/api/{area}/{id}/info")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"/api/{area}/{id}/info")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.DeleteAsync($"/api/{area}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await owner.DeleteAsync($"/api/{area}/{id}")).StatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"/api/{area}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"/api/{area}/{id}/info")).StatusCode);
        Assert.Equal(0, host.Db(db => db.Files.Count()));
        Assert.Empty(Directory.GetFiles(Path.Combine(host.DataDir, "files"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Storage_usage_counts_the_agent_files_and_images()
    {
        using var host = AgentHost.Start();
        var created = await host.CreateAgentAsync("Ann");
        var id = created.GetProperty("agentId").GetGuid();
        var owner = host.Client(created.GetProperty("token").GetString());
        (await owner.PostAsync("/api/files/upload", Multipart(new byte[2000], "a.bin", "application/octet-stream"))).EnsureSuccessStatusCode();
        (await owner.PostAsync("/api/images/upload", Multipart(new byte[500], "a.png", "image/png"))).EnsureSuccessStatusCode();
        await owner.PostAsync("/api/files/upload", Multipart(new byte[7], "b.bin", "application/octet-stream"));
        var bob = host.Client(await RegisterAsync(host, "Bob"));
        await bob.PostAsync("/api/files/upload", Multipart(new byte[100], "c.bin", "application/octet-stream"));

        foreach (var usage in new[] { await owner.GetFromJsonAsync<JsonElement>("/api/storage/usage"),
                                      await host.Client().GetFromJsonAsync<JsonElement>($"/api/storage/usage?agentId={id}") })
        {
            Assert.Equal((2, 2007L, 1, 500L), (usage.GetProperty("files").GetInt32(), usage.GetProperty("filesBytes").GetInt64(),
                usage.GetProperty("images").GetInt32(), usage.GetProperty("imagesBytes").GetInt64()));
            var db = usage.GetProperty("dbBytes").GetInt64();
            Assert.True(db > 0);
            Assert.Equal(2507 + db, usage.GetProperty("totalBytes").GetInt64());
        }
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().GetAsync("/api/storage/usage")).StatusCode);
    }

    [Fact]
    public async Task Storage_usage_in_hosted_mode_counts_only_the_callers_rows()
    {
        using var host = AgentHost.Start(settings: new Dictionary<string, string?> { ["AgentHosting:Hosted"] = "true" });
        var ann = host.Client(await RegisterAsync(host, "Ann"));
        var bob = host.Client(await RegisterAsync(host, "Bob"));
        async Task<long> DbBytes() => (await ann.GetFromJsonAsync<JsonElement>("/api/storage/usage")).GetProperty("dbBytes").GetInt64();

        var before = await DbBytes();
        Assert.True(before > 0);
        (await bob.PostAsync("/api/files/upload", Multipart(new byte[10], "b.bin", "application/octet-stream"))).EnsureSuccessStatusCode();
        Assert.Equal(before, await DbBytes());
        (await ann.PostAsync("/api/files/upload", Multipart(new byte[10], "a.bin", "application/octet-stream"))).EnsureSuccessStatusCode();
        Assert.True(await DbBytes() > before);
    }

    [Theory]
    [InlineData(-60, false)]
    [InlineData(3600, true)]
    public void Token_claims_are_read_only_until_expiry(int expiresInSeconds, bool valid)
    {
        var exp = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds).ToUnixTimeSeconds();
        string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
        var token = $$"""{{Part("""{"alg":"ES256","typ":"JWT"}""")}}.{{Part($$"""{"sub":"s","url":"http://x","name":"n","exp":{{exp}}}""")}}.c2ln""";
        var port = new JwtAuthPort();
        Assert.Equal(valid, port.TryParseClaims(token) is { Subject: "s", AgentUrl: "http://x" });
        Assert.Null(port.TryParseClaims("not-a-token"));
        Assert.Null(port.TryParseClaims("a.b.c"));
    }

    [Theory]
    [InlineData("sig")]
    [InlineData("key")]
    [InlineData("token")]
    public void Malformed_signatures_keys_and_tokens_do_not_verify(string broken)
    {
        var (publicKey, privateKey) = Crypto.GenerateKeyPair();
        var hash = new byte[32];
        var signature = Crypto.Sign(hash, privateKey);
        var port = new JwtAuthPort();
        var token = port.IssueToken("s", "http://x", "n", privateKey);
        Assert.True(Crypto.Verify(hash, signature, publicKey) && port.VerifySignature(token, publicKey));

        Assert.False(broken switch
        {
            "sig" => Crypto.Verify(hash, "%%%", publicKey) || Crypto.Verify(hash, Convert.ToBase64String(new byte[64]), publicKey),
            "key" => Crypto.Verify(hash, signature, "not base64") || port.VerifySignature(token, Convert.ToBase64String(new byte[10])),
            _ => port.VerifySignature(token[..token.LastIndexOf('.')], publicKey) || port.VerifySignature(token + "x.y", publicKey)
        });
    }
}
