using Microsoft.AspNetCore.SignalR;
using PelmeTro.API.Services;
using PelmeTro.Shared;

namespace PelmeTro.API.Hubs;

/// <summary>
/// SignalR hub do powiadomień czasu rzeczywistego.
/// Event "Notification" niesie (title, message, icon, navigationTarget).
/// </summary>
public sealed class NotificationHub : AuthenticatedHub
{
    private readonly ILogger<NotificationHub> _logger;

    public NotificationHub(IServiceScopeFactory scopeFactory, ILogger<NotificationHub> logger)
        : base(scopeFactory)
    {
        _logger = logger;
    }

    /// <summary>
    /// Identity must be resolved before base.OnConnectedAsync. A rejected connection returns early
    /// and never reaches the base call.
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        // Ustanowienie agenta (JWT / fallback developerski).
        var agent = await ResolveAgentAsync();

        // Bez poprawnego JWT (lub fallbacku developerskiego) połączenie jest odrzucane.
        if (agent == null)
        {
            _logger.LogWarning("NotificationHub: connection rejected (invalid auth or no local agent)");
            Context.Abort();
            return;
        }

        _logger.LogInformation("NotificationHub: agent {Url} connected (id={ConnectionId})",
            agent.AgentUrl, Context.ConnectionId);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        _logger.LogDebug("NotificationHub: connection {ConnectionId} closed", Context.ConnectionId);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Dołącz do grupy czatu (pokoju lub rozmowy 1:1). Client nasłuchuje eventów z tej grupy.
    /// </summary>
    public Task JoinGroup(string roomId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, roomId);

    /// <summary>
    /// Opuść grupę czatu.
    /// </summary>
    public Task LeaveGroup(string roomId) =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, roomId);

    /// <summary>
    /// Wysyła powiadomienie do klientów. Domyślnie broadcast;
    /// targetConnectionId = tylko do wskazanego połączenia.
    /// title: null → tytuł domyślny w języku agenta.
    /// </summary>
    public Task SendNotification(string message, string? title = null, string icon = "🔔",
        string? targetConnectionId = null, string? navigationTarget = null)
    {
        // Only a null title is replaced. An empty string is sent as given.
        title ??= ResolveTitle();
        // A blank or whitespace targetConnectionId counts as no target, so the notification goes
        // to every client.
        if (!string.IsNullOrWhiteSpace(targetConnectionId))
        {
            return Clients.Client(targetConnectionId).SendAsync(
                "Notification", title, message, icon, navigationTarget);
        }

        return Clients.All.SendAsync("Notification", title, message, icon, navigationTarget);
    }

    /// <summary>
    /// Domyślny tytuł powiadomienia — w języku zapamiętanym dla agenta,
    /// a gdy agenta nie znamy, w języku domyślnym.
    /// </summary>
    private string ResolveTitle()
    {
        // Falls back to the default language when no agent is stored or AgentLanguageStore is not
        // registered.
        var ctx = CurrentAgent;
        if (ctx != null)
        {
            var http = Context.GetHttpContext();
            var store = http?.RequestServices.GetService<AgentLanguageStore>();
            if (store != null)
            {
                return ServerStringsLocalizer.CreateLocalizer(store.Get(ctx.AgentId))["Notify.DefaultTitle"];
            }
        }

        return ServerStringsLocalizer.CreateLocalizer(null)["Notify.DefaultTitle"];
    }
}
