namespace PelmeTro.API.Services;

/// <summary>Присутствие хоста и общий признак перемещения учётной записи.</summary>
/// <param name="LastSeen">Последний признак жизни самого хоста.</param>
/// <param name="PrincipalLastSeen">
/// Последний признак жизни любого хоста с той же «учётной записью» — машинный или
/// пользовательский. Один контакт перемещается между этими агентами, а возможность
/// связаться с пользователем не должна зависеть от того, какой именно из них в сети.
/// </param>
public sealed class AgentPresenceDto
{
    /// <summary>
    /// Null when the host has never reported a sign of life.
    /// </summary>
    public DateTime? LastSeen { get; set; }
    /// <summary>
    /// Null when no host sharing the account has been seen; otherwise at least as recent as
    /// LastSeen is expected.
    /// </summary>
    public DateTime? PrincipalLastSeen { get; set; }
}
