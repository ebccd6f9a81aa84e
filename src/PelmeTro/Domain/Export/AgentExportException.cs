/*
 * Raised when an agent cannot be exported, such as an unknown agent.
 */
namespace PelmeTro.Domain.Export;

public class AgentExportException : Exception
{
    public AgentExportException(string message) : base(message)
    {
    }
}
