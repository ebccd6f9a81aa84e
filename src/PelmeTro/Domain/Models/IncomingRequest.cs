namespace PelmeTro.Domain.Models;

/// <summary>An A2A request handed to the local agent's dispatcher.</summary>
public sealed record IncomingRequest(string Type, string FromUrl, string PayloadRaw);
