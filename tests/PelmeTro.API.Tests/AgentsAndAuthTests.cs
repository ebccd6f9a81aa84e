using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelmeTro.API.Tests;

public class AgentsAndAuthTests
{
    [Fact]
    public async Task Health_answers_ok_with_a_version()
    {
        using var host = AgentHost.Start();
        var body = await host.Client().GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", body.GetProperty("status").GetString());
        Assert.False(string.IsNullOrEmpty(body.GetProperty("version").GetString()));
        var missing = await host.Client().GetAsync("/api/agents/cybercard");
        Assert.Contains(host.BaseUrl, await missing.Content.ReadAsStringAsync());
    }
}
