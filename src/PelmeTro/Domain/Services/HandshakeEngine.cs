using PelmeTro.Shared.DTOs;

namespace PelmeTro.Domain.Services;

public class HandshakeEngine
{
    public Task<InviteDecisionOutcome> ApplyInviteDecisionAsync(InviteResponseDto response, CancellationToken ct) => throw new NotImplementedException();
}
