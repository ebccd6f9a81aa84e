/*
 * Registers the agent server's services and then builds its HTTP pipeline. AddAgentCore resolves
 * settings from an options object, configuration and environment variables, registers them, and
 * writes the resolved database path back into that options object. MapAgentApi must run on the
 * built application afterwards: it reads the same AgentHostingOptions singleton to decide whether
 * hubs are mapped and how database usage is measured. The pipeline sets the request culture from
 * Accept-Language and runs the agent-context and auth middleware. It then maps controllers, a
 * storage-usage endpoint, the SignalR hubs and a health endpoint.
 */
using PelmeTro.API.Abstractions;
using PelmeTro.API.Extensions;
using PelmeTro.API.Hubs;
using PelmeTro.API.Middleware;
using PelmeTro.API.Services;
using PelmeTro.Communication.Core;
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Infrastructure;
using PelmeTro.Infrastructure.Data;
using PelmeTro.Shared;
using PelmeTro.Shared.Enums;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using System.Linq;
using System.IO;
using System.Reflection;

namespace PelmeTro.AgentHosting;

public static class AgentHostingExtensions
{
    public static IServiceCollection AddAgentCore(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<AgentHostingOptions>? configure = null)
    {
        var options = new AgentHostingOptions();
        // The callback runs before the instance is registered, so its changes are visible to
        // MapAgentApi.
        configure?.Invoke(options);
        services.AddSingleton(options);

        // Scoped, so each scope builds its localizer from the UI culture current when it is first
        // resolved there; the request localization middleware sets that culture per request.
        services.AddScoped<IStringLocalizer<ServerStrings>>(_ =>
            ServerStringsLocalizer.CreateLocalizer(System.Globalization.CultureInfo.CurrentUICulture.Name));
        services.AddSingleton<AgentLanguageStore>();

        services.AddControllers().AddApplicationPart(typeof(AgentHostingExtensions).Assembly)
            .AddJsonOptions(o => ContractJson.Apply(o.JsonSerializerOptions));
        services.AddEndpointsApiExplorer();

        // Registers a bare string singleton; any constructor parameter of type string resolved
        // from the container receives this value.
        services.AddSingleton(options.AgentUrl ?? configuration["BaseUrl"] ?? "http://localhost:7227");

        services.AddSingleton<TypeRegistryService>();
        services.AddApiMappers();
        services.AddApiServices();
        services.AddAgentModeAdapters(configuration);
        services.AddApiCommunication();
        services.AddApiRooms();

        // Доставка инвайтов на пользовательского агента. Хост-агент уведомляет сервис
        // через AgentAvailabilityNotifier, когда появляется доступный адрес; в тестах
        // хоста сервис не запускается, и AgentAvailabilityNotifier остаётся простаивать.
        services.AddSingleton<AgentAvailabilityNotifier>();
        // The interface resolves to the same singleton as the concrete type, so signals sent
        // through either reach the queues the delivery services subscribe to.
        services.AddSingleton<IAgentAvailabilityNotifier>(sp => sp.GetRequiredService<AgentAvailabilityNotifier>());
        services.AddScoped<IPeerPresenceProvider, RepositoryPeerPresenceProvider>();
        // A missing setting gives 30 seconds, and values below 5 are raised to 5, so 2 or 0 both
        // become 5.
        var intervalSeconds = configuration.GetValue<int?>("StatusMonitoring:IntervalSeconds") ?? 30;
        services.AddSingleton(new StatusMonitoringOptions { IntervalSeconds = Math.Max(5, intervalSeconds) });
        // Registered even when background services are disabled, so it can still be resolved; it
        // only runs as a hosted service through the same instance below.
        services.AddSingleton<AgentStatusMonitor>();
        if (!options.DisableBackgroundServices)
        {
            services.AddHostedService(sp => sp.GetRequiredService<AgentStatusMonitor>());
            // Each delivery service waits on a queue of its own, so a signal reaches it while it is busy.
            services.AddHostedService(sp => ActivatorUtilities.CreateInstance<DeliveryService>(sp,
                sp.GetRequiredService<AgentAvailabilityNotifier>().Subscribe()));
            // A singleton reused as the hosted service, so others can resolve the running
            // instance; when background services are disabled it is not registered at all. This
            // service and DeliveryService each get their own Subscribe() queue.
            services.AddSingleton(sp => ActivatorUtilities.CreateInstance<InviteDeliveryService>(sp,
                sp.GetRequiredService<AgentAvailabilityNotifier>().Subscribe()));
            services.AddHostedService(sp => sp.GetRequiredService<InviteDeliveryService>());
        }

        services.AddSignalR(signalr =>
            {
                // The bare string singleton (the base URL) must not be injected into hub method arguments.
                signalr.DisableImplicitFromServicesParameters = true;
                signalr.KeepAliveInterval = TimeSpan.FromSeconds(
                    configuration.GetValue<int?>("SignalR:KeepAliveIntervalSeconds") ?? 15);
                // Without a setting the server drops a client after 60 seconds of silence, four
                // times the 15-second keep-alive default above.
                signalr.ClientTimeoutInterval = TimeSpan.FromSeconds(
                    configuration.GetValue<int?>("SignalR:ClientTimeoutSeconds") ?? 60);
            })
            .AddJsonProtocol(o => ContractJson.Apply(o.PayloadSerializerOptions));

        services.AddSingleton<PresenceConnectionTracker>();
        services.AddSingleton<INotificationHubPublisher, NotificationHubPublisher>();

        // Precedence is option, then the PELMETRO_FILES_ROOT environment variable, then "data"
        // under the content root or the current directory.
        var filesRoot = options.FilesRoot
                        ?? Environment.GetEnvironmentVariable("PELMETRO_FILES_ROOT")
                        ?? Path.Combine(options.ContentRootPath ?? ".", "data");
        services.AddSingleton(new FileStorageOptions { RootPath = filesRoot });
        services.AddFileStorage();

        // Same precedence as the files root; the result is stored back in the options so the usage
        // endpoint measures the file the context uses.
        var dbPath = options.DatabasePath
                     ?? Environment.GetEnvironmentVariable("PELMETRO_DB_PATH")
                     ?? Path.Combine(options.ContentRootPath ?? ".", "data", "agent.db");
        options.DatabasePath = dbPath;

        services.AddDbContext<PelmeTroDbContext>(
            (sp, db) =>
            {
                // The directory is created when a context's options are built, not at
                // registration; a bare file name yields an empty directory name, which is skipped.
                var dir = Path.GetDirectoryName(dbPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // With pooling off, each connection is really closed when its context is disposed,
                // so no pooled connection keeps the file open between requests.
                db.UseSqlite($"Data Source={dbPath};Pooling=False", sqlite =>
                {
                    sqlite.CommandTimeout(30);
                });
            },
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        // Scoped and handed the same options as the scoped context; callers dispose what it
        // creates, as the usage endpoint does.
        services.AddScoped<IDbContextFactory<PelmeTroDbContext>>(sp =>
            new SimpleDbContextFactory(sp.GetRequiredService<DbContextOptions<PelmeTroDbContext>>()));

        services.AddInfrastructure(configuration);
        return services;
    }

    public static WebApplication MapAgentApi(this WebApplication app)
    {
        var options = app.Services.GetRequiredService<AgentHostingOptions>();

        // Only ru and en are accepted, and a missing or unmatched header falls back to ru. "en-US"
        // resolves to en through parent-culture fallback.
        var supportedCultures = new[] { new System.Globalization.CultureInfo("ru"), new System.Globalization.CultureInfo("en") };
        app.UseRequestLocalization(new RequestLocalizationOptions
        {
            DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture("ru"),
            SupportedCultures = supportedCultures,
            SupportedUICultures = supportedCultures,
            RequestCultureProviders =
            [
                new Microsoft.AspNetCore.Localization.AcceptLanguageHeaderRequestCultureProvider()
            ]
        });

        // The agent context middleware runs before AuthMiddleware, authorization and every
        // endpoint mapped below.
        app.UseMiddleware<AgentContextMiddleware>();
        app.UseMiddleware<AuthMiddleware>();
        app.UseAuthorization();
        app.MapControllers();

        app.MapGet("/api/storage/usage",
            async (IAgentContextAccessor ctx, IFileRepository files, IDbContextFactory<PelmeTroDbContext> dbFactory) =>
        {
            var agentId = ctx.Current?.AgentId;
            // No context, or one without an agent id, returns 401 before any storage is read.
            if (agentId is null)
                return Results.Unauthorized();

            var items = await files.GetByOwnerAsync(agentId.Value);
            // For example, one 200-byte image and two 100-byte documents give images 1 with 200
            // bytes and files 2 with 200 bytes.
            var imageCount = items.Count(f => f.FileType == FileType.Image);
            var imageBytes = items.Where(f => f.FileType == FileType.Image).Sum(f => f.Size);
            var fileCount = items.Count - imageCount;
            var fileBytes = items.Where(f => f.FileType != FileType.Image).Sum(f => f.Size);

            long? dbBytes = null;
            // In hosted mode only this agent's data is sized through DbUsageCalculator; otherwise
            // the whole database file is measured. When neither applies, dbBytes stays null in the
            // response.
            if (options.Hosted)
            {
                await using var db = await dbFactory.CreateDbContextAsync();
                dbBytes = await DbUsageCalculator.SumAgentBytesAsync(db, agentId.Value);
            }
            else if (!string.IsNullOrEmpty(options.DatabasePath) && File.Exists(options.DatabasePath))
            {
                dbBytes = new FileInfo(options.DatabasePath).Length;
            }

            // A null dbBytes counts as 0, so 200 + 200 + null gives 400.
            var total = fileBytes + imageBytes + (dbBytes ?? 0);

            return Results.Ok(new
            {
                files = fileCount,
                filesBytes = fileBytes,
                images = imageCount,
                imagesBytes = imageBytes,
                dbBytes,
                totalBytes = total
            });
        });

        // SignalR services stay registered even when the hub routes are skipped.
        if (!options.SkipSignalRHubs)
        {
            app.MapHub<PresenceHub>("/hubs/presence");
            app.MapHub<NotificationHub>("/hubs/notifications");
        }

        app.MapGet("/health", () =>
        {
            // GetEntryAssembly can return null, so this library's assembly stands in. The version
            // then falls back from the informational version to the assembly version, then to
            // "0.0.0".
            var entry = Assembly.GetEntryAssembly()
                        ?? typeof(AgentHostingExtensions).Assembly;
            var version = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? entry.GetName().Version?.ToString()
                          ?? "0.0.0";
            return Results.Ok(new { status = "ok", version });
        });

        return app;
    }
}

/// <summary>
/// Filled through AddAgentCore's callback and registered as a singleton; null path and URL
/// properties fall back to configuration, environment variables or defaults there.
/// </summary>
public sealed class AgentHostingOptions
{
    public string? AgentUrl { get; set; }
    public string? DatabasePath { get; set; }
    public string? FilesRoot { get; set; }
    public string? ContentRootPath { get; set; }
    public bool DisableBackgroundServices { get; set; }
    public bool SkipSignalRHubs { get; set; }
    public bool Hosted { get; set; }

    public Func<HttpContext, IServiceProvider, Task<IAgentContext?>>? TenantResolver { get; set; }
}
