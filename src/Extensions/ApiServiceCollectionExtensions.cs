using PelmeTro.API.Abstractions;
using PelmeTro.API.Mappers;
using PelmeTro.API.Services;
using PelmeTro.Communication.Core;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Services;

namespace PelmeTro.API.Extensions;

/// <summary>Registrations of the API layer, called by <c>AddAgentCore</c>.</summary>
public static class ApiServiceCollectionExtensions
{
    public static IServiceCollection AddApiMappers(this IServiceCollection services)
    {
        services.AddSingleton<IAgentMapper, AgentMapper>();
        services.AddSingleton<IProxyMapper, ProxyMapper>();
        services.AddSingleton<IMessageMapper, MessageMapper>();
        return services;
    }

    public static IServiceCollection AddApiServices(this IServiceCollection services)
    {
        services.AddHttpClient();
        services.AddScoped<IAgentContextAccessor, AgentContextAccessor>();
        services.AddScoped<HandshakeService>();
        services.AddScoped<IHandshakeService>(sp => sp.GetRequiredService<HandshakeService>());
        services.AddScoped<IHandshakeResponseSender>(sp => sp.GetRequiredService<HandshakeService>());
        services.AddScoped<RelocationService>();
        services.AddScoped<CounterpartyNotifier>();
        services.AddSingleton<INotificationPort, SignalRNotificationPort>();
        services.AddScoped<PrincipalStatusService>();
        return services;
    }

    public static IServiceCollection AddAgentModeAdapters(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IHubClient, HttpHubClient>();
        services.AddSingleton<IAgentModeProvider>(new AgentModeProvider(configuration["AgentMode"]));
        services.AddScoped<IAgentOrchestrator, AgentOrchestrator>();
        return services;
    }

    public static IServiceCollection AddApiCommunication(this IServiceCollection services)
    {
        services.AddScoped<HandshakeEngine>();
        services.AddScoped<ICommunicator, MailboxCommunicator>();
        services.AddScoped<IRequestDispatcherFactory, LocalAgentDispatcherFactory>();
        services.AddSingleton<IA2AMessageSender, HttpA2AMessageSender>();
        services.AddScoped<DeliveryWorker>();
        services.AddSingleton<DeliveryRetryPolicy>();
        return services;
    }

    public static IServiceCollection AddApiRooms(this IServiceCollection services)
    {
        services.AddScoped<IRoomService, RoomService>();
        services.AddSingleton<IRoomA2ASender, HttpRoomA2ASender>();
        return services;
    }
}
