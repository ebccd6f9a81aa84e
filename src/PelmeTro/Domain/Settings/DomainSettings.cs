// Agent settings live in Agent.Settings; this namespace holds no types yet.
namespace PelmeTro.Domain.Settings;
