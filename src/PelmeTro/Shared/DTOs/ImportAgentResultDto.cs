/*
 * Reports the outcome of importing an agent archive: either the new agent's id, name and URL, or
 * an error code with a message.
 */
using PelmeTro.Shared.Enums;

namespace PelmeTro.Shared.DTOs;

public class ImportAgentResultDto
{
    public bool Success { get; set; }
    public ImportErrorCode? ErrorCode { get; set; }
    public string? Error { get; set; }
    public Guid? AgentId { get; set; }
    public string? Name { get; set; }
    public string? AgentUrl { get; set; }

    /// <summary>
    /// Ok leaves ErrorCode and Error null; Fail leaves AgentId, Name and AgentUrl null.
    /// </summary>
    public static ImportAgentResultDto Ok(Guid agentId, string name, string agentUrl) =>
        new() { Success = true, AgentId = agentId, Name = name, AgentUrl = agentUrl };

    public static ImportAgentResultDto Fail(ImportErrorCode code, string message) =>
        new() { Success = false, ErrorCode = code, Error = message };
}
