using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PelmeTro.Infrastructure.Data;

namespace PelmeTro.API.Tests;

/// <summary>
/// One running instance of the program, as Program.cs builds it, on Kestrel at a free loopback port
/// with its own SQLite file and files folder.
/// </summary>
public sealed class AgentHost : WebApplicationFactory<Program>
{
    private readonly string _environment;
    private readonly Dictionary<string, string?> _settings;
    private TimeSpan? _httpTimeout;

    private AgentHost(int port, string environment, IDictionary<string, string?>? settings)
    {
        Port = port;
        BaseUrl = $"http://127.0.0.1:{port}";
        DataDir = Directory.CreateTempSubdirectory("pelmetro-test-").FullName;
        _environment = environment;
        _settings = new Dictionary<string, string?>
        {
            ["BaseUrl"] = BaseUrl,
            ["AgentHosting:DatabasePath"] = Path.Combine(DataDir, "agent.db"),
            ["AgentHosting:FilesRoot"] = Path.Combine(DataDir, "files"),
            ["StatusMonitoring:IntervalSeconds"] = "5",
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>())
            _settings[key] = value;
    }

    public int Port { get; }
    public string BaseUrl { get; }
    public string DataDir { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A loopback port that takes connections and never answers; its URL is the second item.</summary>
    public static (TcpListener Listener, string Url) Silent()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (listener, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
    }

    /// <summary>
    /// Starts an instance; <paramref name="port"/> lets a test bring up a peer at an address it already used,
    /// <paramref name="httpTimeout"/> brings the outgoing HTTP timeout (100 s) forward.
    /// </summary>
    public static AgentHost Start(int? port = null, string environment = "Development",
        IDictionary<string, string?>? settings = null, TimeSpan? httpTimeout = null)
    {
        var host = new AgentHost(port ?? FreePort(), environment, settings) { _httpTimeout = httpTimeout };
        host.UseKestrel(o => o.Listen(IPAddress.Loopback, host.Port));
        host.StartServer();
        return host;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(_environment);
        if (_httpTimeout is { } timeout)
            builder.ConfigureServices(s => s.ConfigureHttpClientDefaults(b => b.ConfigureHttpClient(c => c.Timeout = timeout)));
        foreach (var (key, value) in _settings)
            builder.UseSetting(key, value);
    }

    public HttpClient Client(string? token = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        if (token is not null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>First-run setup of this instance's own agent; returns the setup answer (agentId, did, token, recoveryCode).</summary>
    public async Task<JsonElement> CreateAgentAsync(string name = "Agent", string password = "secret")
    {
        using var client = Client();
        var response = await client.PostAsJsonAsync("/api/agents/create", new { name, password, email = "a@example.org" });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// A browser on /hubs/notifications (the development fallback connects it as the local agent);
    /// records the first argument of each <paramref name="name"/> event, which has <paramref name="arguments"/> arguments.
    /// </summary>
    public async Task<(HubConnection Connection, List<string> Received)> ListenAsync(string name, int arguments = 1)
    {
        var connection = new HubConnectionBuilder().WithUrl(BaseUrl + "/hubs/notifications").Build();
        var received = new List<string>();
        connection.On(name, Enumerable.Repeat(typeof(object), arguments).ToArray(), args =>
        {
            lock (received) received.Add($"{args[0]}");
            return Task.CompletedTask;
        });
        await connection.StartAsync();
        return (connection, received);
    }

    public T Db<T>(Func<PelmeTroDbContext, T> query)
    {
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<PelmeTroDbContext>());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}

public static class Wait
{
    /// <summary>Polls until the condition holds or the time is up; returns whether it held.</summary>
    public static async Task<bool> UntilAsync(Func<Task<bool>> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (await condition()) return true;
            await Task.Delay(250);
        }
        return await condition();
    }
}
