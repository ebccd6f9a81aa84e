/*
 * Registers the infrastructure implementations behind the domain interfaces. Repositories and
 * archive services are scoped, since they use a database context directly or through a repository.
 * Crypto and JWT handling are singletons, as they hold no instance state.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelmeTro.Communication.Core;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Infrastructure;

/// <summary>Storage, crypto and archive registrations, called by <c>AddAgentCore</c>.</summary>
public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IAgentRepository, AgentRepository>();
        services.AddScoped<IProxyRepository, ProxyRepository>();
        services.AddScoped<IMessageRepository, MessageRepository>();
        services.AddScoped<IRoomRepository, RoomRepository>();
        services.AddSingleton<ICryptoService, CryptoService>();
        services.AddSingleton<IAuthPort, JwtAuthPort>();
        services.AddScoped<IExportService, AgentExportService>();
        services.AddScoped<IImportService, AgentImportService>();
        return services;
    }

    /// <summary>
    /// File storage is registered separately, so a host that does not call this gets no file
    /// services.
    /// </summary>
    public static IServiceCollection AddFileStorage(this IServiceCollection services)
    {
        services.AddScoped<IFileRepository, FileRepository>();
        services.AddScoped<IFileService, LocalFileService>();
        services.AddScoped<IImageService, LocalImageService>();
        return services;
    }
}
