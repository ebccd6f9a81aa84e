/*
 * Establishes which agent a SignalR connection belongs to and keeps that identity for the
 * connection's lifetime. Derived hubs call ResolveAgentAsync, typically from OnConnectedAsync,
 * before anything else. It validates a JWT from the query string, or outside production falls back
 * to the agent registered at the local base URL. On success it stores an agent context in
 * Context.Items and records the agent's Accept-Language. CurrentAgent and LoadAgentAsync then read
 * that stored context in later hub calls on the same connection.
 */
using Microsoft.AspNetCore.SignalR;
using PelmeTro.API.Middleware;
using PelmeTro.API.Services;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Domain.Settings;

namespace PelmeTro.API.Hubs;

/// <summary>
/// Baza dla hubów SignalR wymagających tożsamości agenta.
/// Ustalona tożsamość trafia jako IAgentContext do Context.Items
/// — dostęp przez CurrentAgent.
/// </summary>
public abstract class AuthenticatedHub : Hub
{
    /// <summary>
    /// Repositories are resolved from a fresh scope created inside each method and disposed when it
    /// ends, so no scoped service outlives one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Context.Items belongs to the connection, so a value stored under this key stays visible to
    /// every later invocation on that connection.
    /// </summary>
    private const string AgentContextKey = "AgentContext";

    protected AuthenticatedHub(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Looked up per access from the HTTP context's services; it throws rather than returning null
    /// when the hub has no HTTP context.
    /// </summary>
    protected IWebHostEnvironment Env => Context.GetHttpContext()?.RequestServices.GetService<IWebHostEnvironment>()
                                         ?? throw new InvalidOperationException("No HttpContext in hub");

    protected async Task<Agent?> ResolveAgentAsync()
    {
        var http = Context.GetHttpContext();
        if (http == null)
        {
            return null;
        }

        // JWT agenta przekazywany w query (?access_token=...).
        var token = http.Request.Query["access_token"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(token))
        {
            // Only the query key names are logged, never their values.
            Log("ResolveAgentAsync",
                $"no access_token in query (keys: {string.Join(",", http.Request.Query.Keys)})");
        }
        // A present token decides the result on its own: an invalid token returns null and never
        // reaches the development fallback below.
        if (!string.IsNullOrWhiteSpace(token))
        {
            var jwtAgent = await AuthMiddleware.ValidateJwtAndGetAgent(token, http.RequestServices);
            if (jwtAgent == null)
            {
                Log("ResolveAgentAsync", "JWT validation failed for connection");
            }
            else
            {
                StoreAgent(jwtAgent);
                StoreLanguage(http, jwtAgent);
            }

            return jwtAgent;
        }

        // W produkcji połączenie bez tokena → odrzucane (anonimowy dostęp zabroniony).
        if (Env.IsProduction())
        {
            Log("ResolveAgentAsync", "production: no token — rejecting connection");
            return null;
        }

        // Poza produkcją: brak tokena → fallback na lokalnego agenta.
        using var scope = _scopeFactory.CreateScope();
        var agentRepository = scope.ServiceProvider.GetRequiredService<IAgentRepository>();
        // The base URL is registered in DI as a bare string service and used as the local agent's
        // lookup key.
        var baseUrl         = scope.ServiceProvider.GetRequiredService<string>();
        var agent           = await agentRepository.GetByUrlAsync(baseUrl);
        if (agent == null)
        {
            Log("ResolveAgentAsync", $"no local agent at BaseUrl '{baseUrl}' (dev fallback)");
        }
        else
        {
            StoreAgent(agent);
            StoreLanguage(http, agent);
        }

        return agent;
    }

    /// <summary>
    /// Writes nothing when there is no HTTP context or no logger is registered.
    /// </summary>
    private void Log(string method, string message)
    {
        Context.GetHttpContext()?.RequestServices.GetService<ILogger<AuthenticatedHub>>()
            ?.LogWarning("AuthenticatedHub.{Method}: {Message}", method, message);
    }

    /// <summary>
    /// Null until StoreAgent has run on this connection, and also when the stored item is not an
    /// IAgentContext.
    /// </summary>
    protected IAgentContext? CurrentAgent =>
        Context.Items.TryGetValue(AgentContextKey, out var v) ? v as IAgentContext : null;

    /// <summary>
    /// Reloads the full Agent entity by the stored id; it returns null when no context is stored or
    /// the id is Guid.Empty.
    /// </summary>
    protected async Task<Agent?> LoadAgentAsync()
    {
        var ctx = CurrentAgent;
        if (ctx == null || ctx.AgentId == Guid.Empty) return null;
        using var scope = _scopeFactory.CreateScope();
        var agentRepository = scope.ServiceProvider.GetRequiredService<IAgentRepository>();
        return await agentRepository.GetByIdAsync(ctx.AgentId);
    }

    /// <summary>
    /// Overwrites any earlier context, and marks the connection authenticated for both the JWT path
    /// and the development fallback.
    /// </summary>
    private void StoreAgent(Agent agent)
    {
        Context.Items[AgentContextKey] = new AgentContext(
            agent.Id, agent.AgentUrl, agent.Name, agent.Did, IsAuthenticated: true);
    }

    /// <summary>
    /// Zapamiętuje preferowany język wyłącznie dla połączeń o ustalonej tożsamości
    /// (JWT agenta albo fallback developerski) — nigdy dla signału od anonima.
    /// </summary>
    private static void StoreLanguage(HttpContext http, Agent agent)
    {
        // The first header value is stored unparsed, so "pl-PL,pl;q=0.9" is kept as is; a blank
        // header leaves any earlier entry unchanged.
        var header = http.Request.Headers.AcceptLanguage.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(header)) return;
        http.RequestServices.GetService<AgentLanguageStore>()?.Set(agent.Id, header);
    }
}
