// Stand-in for the outside servers that PelmeTro only calls: the DID hub (HUB_BASE_URL: registration,
// DDOs, relocation archives, invoke relay) and the cybercard registry ("holder": proof-of-work challenge,
// publish). Not part of the product; state is in memory and lost on exit. Serves only the routes src/ calls.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelmeTro.Stubs.Hub;

public class HubProgram
{
    /// <summary>Leading zero bits the registry asks for: about 256 hashes to solve.</summary>
    private const int Difficulty = 8;

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<HubState>();
        var app = builder.Build();

        app.MapPost("/api/hub/register", (JsonElement body, HubState state) =>
        {
            var did = Text(body, "did");
            if (string.IsNullOrWhiteSpace(did) || string.IsNullOrWhiteSpace(Text(body, "externalUrl")))
                return Results.BadRequest(new { error = "did and externalUrl are required" });
            state.Agents[did] = body.Clone();
            return Results.Ok(new { registered = true, did });
        });

        app.MapDelete("/api/hub/agent/{did}", (string did, HubState state) =>
        {
            var registered = state.Agents.TryRemove(did, out _);
            var archived = state.Archives.TryRemove(did, out _);
            return registered || archived ? Results.Ok(new { removed = did }) : Results.NotFound();
        });

        app.MapGet("/api/hub/ddo/{did}", (string did, HubState state) =>
            state.Agents.TryGetValue(did, out var entry) && Property(entry, "ddo") is { ValueKind: JsonValueKind.Object } ddo
                ? Results.Json(ddo)
                : Results.NotFound());

        app.MapPost("/api/hub/import-relocated", async (HttpRequest request, HubState state) =>
        {
            using var ms = new MemoryStream();
            await request.Body.CopyToAsync(ms);
            var archive = ms.ToArray();
            var did = ReadArchiveDid(archive);
            if (did is null)
                return Results.BadRequest(new { error = "not an agent archive (zip with agent.json holding a did)" });
            state.Archives[did] = archive;
            return Results.Ok(new { imported = true, did });
        });

        app.MapGet("/api/hub/agent/{did}/export", (string did, HubState state) =>
            state.Archives.TryGetValue(did, out var archive)
                ? Results.File(archive, "application/zip", "agent.cyberagent")
                : Results.NotFound());

        app.MapPost("/api/agents/{did}/invoke", (string did, InvokeCall call, HubState state) =>
        {
            if (!state.Agents.ContainsKey(did) && !state.Archives.ContainsKey(did))
                return Results.NotFound(new { error = $"agent '{did}' is not hosted here" });
            if (string.IsNullOrWhiteSpace(call.Type))
                return Results.BadRequest(new { error = "type is required" });
            var inbox = state.Inbox.GetOrAdd(did, _ => new());
            inbox.Enqueue(call);
            return Results.Ok(new { accepted = true, queued = inbox.Count });
        });

        app.MapGet("/api/registry/challenge", (HubState state) =>
        {
            var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var token = Guid.NewGuid().ToString("N");
            state.Challenges[token] = (challenge, Difficulty);
            return Results.Ok(new { challenge, difficulty = Difficulty, token, disabled = false });
        });

        app.MapPost("/api/registry/publish", (PublishRequest request, HubState state) =>
        {
            // A token is good for one attempt, right or wrong.
            if (string.IsNullOrEmpty(request.ChallengeToken)
                || !state.Challenges.TryRemove(request.ChallengeToken, out var issued))
                return Results.BadRequest(new { error = "unknown or used challenge token" });
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(issued.Challenge + request.ProofOfWork));
            if (LeadingZeroBits(hash) < issued.Difficulty)
                return Results.BadRequest(new { error = "proof of work does not meet the difficulty" });
            var key = Text(request.Cybercard, "did") is { Length: > 0 } did ? did : Text(request.Cybercard, "agentUrl");
            if (string.IsNullOrWhiteSpace(key))
                return Results.BadRequest(new { error = "cybercard needs a did or an agentUrl" });
            state.Cards[key] = request.Cybercard.Clone();
            return Results.Ok(new { published = true, key });
        });

        app.Run();
    }

    /// <summary>The did in the archive's agent.json, or null when the bytes are not such a zip.</summary>
    private static string? ReadArchiveDid(byte[] archive)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
            var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("agent.json", StringComparison.OrdinalIgnoreCase));
            if (entry is null) return null;
            using var stream = entry.Open();
            using var doc = JsonDocument.Parse(stream);
            var did = Text(doc.RootElement, "did");
            return string.IsNullOrWhiteSpace(did) ? null : did;
        }
        catch (Exception e) when (e is InvalidDataException or JsonException)
        {
            return null;
        }
    }

    private static int LeadingZeroBits(byte[] hash)
    {
        var bits = 0;
        foreach (var b in hash)
        {
            if (b != 0) return bits + System.Numerics.BitOperations.LeadingZeroCount((uint)b) - 24;
            bits += 8;
        }
        return bits;
    }

    /// <summary>A property of a JSON object, matched case-insensitively.</summary>
    private static JsonElement? Property(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object
            ? obj.EnumerateObject().Where(p => p.NameEquals(name) || p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(p => (JsonElement?)p.Value).FirstOrDefault()
            : null;

    private static string? Text(JsonElement obj, string name) =>
        Property(obj, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
}
