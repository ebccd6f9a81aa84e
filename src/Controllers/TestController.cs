/*
 * Wipes and adjusts database state for tests. Each action first checks IsTestApiEnabled and
 * returns 404 when it is off. The seed agent is the one whose AgentUrl equals the configured
 * BaseUrl. Reset deletes all proxies, all messages and every other agent while keeping the seed
 * agent, and set-principal-offline edits that agent's PrincipalLastSeen.
 */
using PelmeTro.Domain.Entities;
using PelmeTro.Infrastructure.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace PelmeTro.API.Controllers;

/// <summary>Test-only endpoints. Enabled in Development or when PELMETRO_ENABLE_TEST_API=true.</summary>
[ApiController]
[Route("api/test")]
public class TestController : ControllerBase
{
    private readonly PelmeTroDbContext _db;
    private readonly string _seedAgentUrl;
    private readonly IWebHostEnvironment _env;

    public TestController(PelmeTroDbContext db, IConfiguration config, IWebHostEnvironment env)
    {
        _db = db;
        _seedAgentUrl = config["BaseUrl"] ?? "";
        _env = env;
    }

    [HttpPost("reset")]
    public async Task<IActionResult> Reset(CancellationToken ct)
    {
        if (!IsTestApiEnabled())
            return NotFound();
        // Whole tables are loaded into memory before RemoveRange, and a single SaveChangesAsync
        // commits all three deletions together. The counts in the response come from the loaded
        // lists.
        var proxies = await _db.Proxies.ToListAsync(ct);
        _db.Proxies.RemoveRange(proxies);
        var messages = await _db.Messages.ToListAsync(ct);
        _db.Messages.RemoveRange(messages);
        var nonSeedAgents = await _db.Agents.Where(a => a.AgentUrl != _seedAgentUrl).ToListAsync(ct);
        _db.Agents.RemoveRange(nonSeedAgents);
        await _db.SaveChangesAsync(ct);
        return Ok(new { message = "Test data cleared", proxies = proxies.Count, messages = messages.Count, agents = nonSeedAgents.Count, kept = _seedAgentUrl });
    }

    private bool IsTestApiEnabled()
    {
        if (_env.IsDevelopment())
            return true;
        var v = Environment.GetEnvironmentVariable("PELMETRO_ENABLE_TEST_API");
        // Outside Development the test API is on only when the variable is "true" in any letter
        // case or exactly "1"; an unset or other value turns it off.
        return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || v == "1";
    }

    [HttpPost("set-principal-offline")]
    public async Task<IActionResult> SetPrincipalOffline([FromQuery] string? mode, CancellationToken ct)
    {
        if (!IsTestApiEnabled())
            return NotFound();
        var seed = await _db.Agents.FirstOrDefaultAsync(a => a.AgentUrl == _seedAgentUrl, ct);
        if (seed == null)
            return NotFound("Seed agent not found");
        // A mode of "null", in any letter case, clears the timestamp. Any other mode, or none,
        // sets it to 20 minutes before the current UTC time, and the response reports that case as
        // "stale" when mode was omitted.
        if (string.Equals(mode, "null", StringComparison.OrdinalIgnoreCase))
            seed.PrincipalLastSeen = null;
        else
            seed.PrincipalLastSeen = DateTime.UtcNow.AddMinutes(-20);
        await _db.SaveChangesAsync(ct);
        // The timestamp is written in round-trip "o" format, or as null when it was cleared.
        return Ok(new { agentUrl = seed.AgentUrl, principalLastSeen = seed.PrincipalLastSeen?.ToString("o"), mode = mode ?? "stale" });
    }
}
