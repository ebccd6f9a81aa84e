/*
 * Port that turns an agent archive's bytes into an import result.
 */
using PelmeTro.Shared.DTOs;

namespace PelmeTro.Domain.Abstractions;

public interface IImportService
{
    Task<ImportAgentResultDto> ImportAgentAsync(byte[] archive, CancellationToken cancellationToken = default);
}
