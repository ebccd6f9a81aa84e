namespace PelmeTro.Contracts;

/// <summary>How an agent is placed when it registers on the hub.</summary>
public enum AgentMode
{
    HubPlacement
}
