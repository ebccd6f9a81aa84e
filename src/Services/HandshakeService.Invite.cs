using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.API.Services;

public partial class HandshakeService
{
    private Task<bool> SendA2AInviteAsync(ProxyAgent proxy, InviteRequestDto request, CancellationToken ct) => throw new NotImplementedException();
}
