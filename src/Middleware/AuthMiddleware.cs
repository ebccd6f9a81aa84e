using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.API.Middleware;

/// <summary>
/// Sends 401 for non-public API requests without an authenticated context. It reads
/// accessor.Current, so it must run after AgentContextMiddleware; placed earlier, every protected
/// path would get 401.
/// </summary>
public class AuthMiddleware
{
    private readonly RequestDelegate _next;

    public AuthMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    // Только безопасные публичные корни. Anonymous BFF-блоки и чат лежат под /api/auth/ и /api/agent/,
    // чтобы статический Auth-фронтенд (Pages deploy) мог сообщить о недостижимости адреса, ответить
    // на challenge и общаться с ИИ агента до получения токена. /api/contacts защищён; /api/agents — открытый
    // список, но /api/agents/me явно защищён.
    private static readonly string[] PublicPrefixes =
    {
        "/api/auth/", "/api/agent/",
        "/api/handshake/", "/api/types/", "/api/test/",
        "/api/files/", "/api/images/", "/api/rooms/",
        "/api/agents/refresh-status", "/api/hub/", "/api/registry",
        "/hubs/",
        "/swagger/", "/health",
        "/_framework/", "/css/", "/lib/", "/favicon", "/icon", "/manifest", "/service-worker", "/index.html",
    };

    public async Task InvokeAsync(HttpContext context, IAgentContextAccessor accessor)
    {
        // Доменная аутентификация (проверка подписи JWT) действует только в production.
        // Вне production пропускаем общую проверку токена.
        var env = context.RequestServices.GetService<IHostEnvironment>();
        // Outside production every request passes, public or not.
        if (env is not null && !env.IsProduction())
        {
            await _next(context);
            return;
        }

        // A null path becomes "", which is not under /api/, so it is treated as public.
        if (IsPublicPath(context.Request.Path.Value ?? "", context.Request.Method))
        {
            await _next(context);
            return;
        }

        // "!= true" rejects both a missing context and one with IsAuthenticated false.
        if (accessor.Current?.IsAuthenticated != true)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync("{\"error\":\"Authorization header required\"}");
            return;
        }

        await _next(context);
    }

    /// <summary>
    /// The order of checks is the rule. The handshake exclusions must come before the prefix loop,
    /// because "/api/handshake/" is itself a public prefix.
    /// </summary>
    internal static bool IsPublicPath(string path, string method)
    {
        // Auth правила применяются только к API-путям. Монолит одновременно раздаёт статический frontend;
        // его JS/CSS/favicon и прочие не-API запросы публичны.
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)) return true;

        // Список агентов виден всем для discovery без Authorization;
        // сообщения, прокси, экспорт и профиль «себя» по-прежнему требуют токен.
        if (method == "GET"
            && path.StartsWith("/api/agents", StringComparison.OrdinalIgnoreCase)
            && !path.Contains("/messages", StringComparison.OrdinalIgnoreCase)
            && !path.Contains("/proxies", StringComparison.OrdinalIgnoreCase)
            && !path.Contains("/export", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/api/agents/me", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // POST /api/agents/create, /import и /import-relocated — легитимный bootstrap нового агента (создание
        // или восстановление): у него пока нет токена. Остальные POST-маршруты под /api/agents/…,
        // включая /api/agents/me, требуют токен.
        if (method == "POST" &&
            (path.Equals("/api/agents/create", StringComparison.OrdinalIgnoreCase)
             || path.Equals("/api/agents/import", StringComparison.OrdinalIgnoreCase)
             || path.Equals("/api/agents/import-relocated", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Ответ на приглашение и публикация в визитницу действуют от имени агента: нужен его токен.
        if (path.Equals("/api/handshake/response", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/handshake/publish-to-holder", StringComparison.OrdinalIgnoreCase))
        {
            // Returning false here prevents the loop below from granting these two paths through
            // "/api/handshake/".
            return false;
        }

        // Prefixes match with StartsWith. Entries without a trailing slash, such as "/health",
        // cover every path that begins with that text.
        foreach (var prefix in PublicPrefixes)
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Парсит JWT, находит агента по claim url и проверяет подпись по публичному ключу
    /// этого агента. Разбор и верификация делегируются <see cref="IAuthPort"/>. Возвращает агента или null.
    /// </summary>
    internal static async Task<Agent?> ValidateJwtAndGetAgent(string token, IServiceProvider services)
    {
        var log = services.GetService<ILogger<AuthMiddleware>>();
        try
        {
            // Resolved inside the try, so a missing service is logged and yields null instead of
            // throwing.
            var authPort = services.GetRequiredService<IAuthPort>();
            var claims = authPort.TryParseClaims(token);
            if (claims is null)
            {
                log?.LogWarning("JWT: invalid structure or expired");
                return null;
            }

            var agentRepository = services.GetRequiredService<IAgentRepository>();
            var agent = await agentRepository.GetByUrlAsync(claims.AgentUrl);
            if (agent == null)
            {
                log?.LogWarning("JWT: agent not found {Url}", claims.AgentUrl);
                return null;
            }
            // sub must equal the agent Id in "N" format (32 hex digits, no hyphens), ignoring
            // case.
            if (!string.Equals(agent.Id.ToString("N"), claims.Subject, StringComparison.OrdinalIgnoreCase))
            {
                log?.LogWarning("JWT: sub mismatch");
                return null;
            }
            // The signature can only be checked after the lookup, because the public key comes
            // from the stored agent.
            if (!authPort.VerifySignature(token, agent.PublicKey))
            {
                log?.LogWarning("JWT: signature invalid for {Url}", claims.AgentUrl);
                return null;
            }

            return agent;
        }
        catch (Exception ex)
        {
            // Any failure, whether parsing, repository or verification, ends as null. The caller
            // then treats the request as having no agent.
            log?.LogWarning(ex, "JWT: validation exception");
            return null;
        }
    }
}
