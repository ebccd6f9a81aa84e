/*
 * Failure reason carried in ImportAgentResultDto.ErrorCode.
 */
namespace PelmeTro.Shared.Enums;

public enum ImportErrorCode
{
    ArchiveFormatInvalid,
    AgentAlreadyExists
}
