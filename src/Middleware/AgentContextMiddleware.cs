/*
 * Resolves the agent context for each request, stores it in the accessor while the rest of the
 * pipeline runs, and clears it afterwards. ResolveAsync tries its sources in a fixed order. First
 * comes a Bearer token checked by AuthMiddleware, then the hosting TenantResolver, then, outside
 * production, an agentId query parameter.
 */
using PelmeTro.AgentHosting;
using PelmeTro.API.Services;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;

namespace PelmeTro.API.Middleware;

/// <summary>
/// Разрешает контекст текущей операции и кладёт его в <see cref="IAgentContextAccessor"/>.
/// Источники: заголовок Authorization с JWT → соответствующий агент из репозитория; затем
/// <c>TenantResolver</c> из настроек хостинга, если он задан; вне production — параметр запроса <c>agentId</c>.
/// Для агента с известным контекстом запоминает язык из заголовка Accept-Language.
/// </summary>
public sealed class AgentContextMiddleware
{
    private readonly RequestDelegate _next;
    private readonly AgentHostingOptions _options;

    public AgentContextMiddleware(RequestDelegate next, AgentHostingOptions options)
    {
        _next = next;
        _options = options;
    }

    public async Task InvokeAsync(HttpContext context, IAgentContextAccessor accessor, AgentLanguageStore languageStore)
    {
        try
        {
            accessor.Current = await ResolveAsync(context, _options);
            var current = accessor.Current;
            if (current is not null && current.AgentId != Guid.Empty)
            {
                // The language is stored only for a resolved agent with a non-empty id. It is the
                // raw first header value, with no parsing of quality weights.
                var language = context.Request.Headers.AcceptLanguage.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(language))
                    languageStore.Set(current.AgentId, language);
            }
            await _next(context);
        }
        finally
        {
            // This runs even when the rest of the pipeline throws, so the accessor never keeps
            // this request's context after InvokeAsync returns.
            accessor.Current = null;
        }
    }

    internal static async Task<IAgentContext?> ResolveAsync(HttpContext context, AgentHostingOptions options)
    {
        var authHeader = context.Request.Headers.Authorization.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = authHeader.Substring("Bearer ".Length).Trim();
            var agent = await AuthMiddleware.ValidateJwtAndGetAgent(token, context.RequestServices);
            // A Bearer header that fails validation yields null at once, and the tenant resolver
            // and the query fallback are not tried.
            if (agent is null) return null;
            return ToContext(agent);
        }

        if (options.TenantResolver is not null)
        {
            var resolved = await options.TenantResolver(context, context.RequestServices);
            // A null from the resolver falls through to the query-parameter path.
            if (resolved is not null) return resolved;
        }

        var env = context.RequestServices.GetService<IHostEnvironment>();
        // This path needs a registered host environment that is not production and a parseable,
        // non-empty GUID. For example, ?agentId=abc returns null without a repository call.
        if (env is not null && !env.IsProduction()
            && context.Request.Query.TryGetValue("agentId", out var queryId)
            && Guid.TryParse(queryId.ToString(), out var agentId)
            && agentId != Guid.Empty)
        {
            var repository = context.RequestServices.GetRequiredService<IAgentRepository>();
            var agent = await repository.GetByIdAsync(agentId);
            return agent is null ? null : ToContext(agent);
        }

        return null;
    }

    /// <summary>
    /// Every agent found in the repository, whether by token or by query id, is marked
    /// authenticated.
    /// </summary>
    private static AgentContext ToContext(Agent agent) =>
        new(agent.Id, agent.AgentUrl, agent.Name, agent.Did, IsAuthenticated: true);
}
