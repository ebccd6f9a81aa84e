namespace PelmeTro.Domain.Models;

/// <summary>The two ways an agent runs: on its own URL, or behind the hub.</summary>
public static class AgentRuntimeModes
{
    public const string Autonomous = "autonomous";
    public const string Integrated = "integrated";
    public const string SettingKey = "mode";

    public static bool IsKnown(string mode) =>
        string.Equals(mode, Autonomous, StringComparison.OrdinalIgnoreCase)
        || string.Equals(mode, Integrated, StringComparison.OrdinalIgnoreCase);

    public static string FromSettings(Dictionary<string, string> settings) =>
        settings is not null && settings.TryGetValue(SettingKey, out var mode) && IsKnown(mode)
            ? mode.ToLowerInvariant()
            : Autonomous;
}
