namespace PelmeTro.API.Controllers;

/// <summary>
/// Запрос на регистрацию нового агента
/// </summary>
public class AgentSetupCreateRequest
{
    /// <summary>
    /// Name, Password and Type default to an empty string or null when omitted, so emptiness must
    /// be checked before they are used.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty; // SHA256 хеш
    public string? Email { get; set; }
    public string? Type { get; set; }
}

/// <summary>
/// Смена пароля (требует старый пароль)
/// </summary>
public class ChangePasswordRequest
{
    public string OldPassword { get; set; } = string.Empty; // SHA256 хеш
    public string NewPassword { get; set; } = string.Empty; // SHA256 хеш
}

/// <summary>
/// Ответ с recovery-кодом (отдаётся ровно один раз)
/// </summary>
public class RecoveryCodeResponse
{
    /// <summary>
    /// The plaintext recovery code is sent to the client here. Only its hash is kept on the agent.
    /// </summary>
    public string RecoveryCode { get; set; } = string.Empty;
}

/// <summary>
/// Статус онлайн для карточки агента
/// </summary>
public class AgentStatusResponse
{
    public Guid AgentId { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public bool IsPrincipalOnline { get; set; }
    public DateTime? PrincipalLastSeen { get; set; }
}

/// <summary>
/// Запрос на пересадку агента на другого хоста
/// </summary>
public class RelocateRequest
{
    public string Direction { get; set; } = string.Empty;
    /// <summary>
    /// TargetUrl is nullable, so a request may carry only Direction.
    /// </summary>
    public string? TargetUrl { get; set; }
}
