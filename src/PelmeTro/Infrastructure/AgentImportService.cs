/*
 * Rebuilds an agent from an export archive and stores it with its proxies and messages under their
 * original ids. Archive and JSON failures while reading become an ArchiveFormatInvalid result
 * instead of an exception. The agent is then checked, rejected if its DID is already stored,
 * linked to its children and saved in one AddAsync call.
 */
using System.IO.Compression;
using System.Text.Json;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;
using static PelmeTro.Infrastructure.AgentExportService;

namespace PelmeTro.Infrastructure;

/// <summary>Restores an agent with its proxies and messages (ids kept) from an <see cref="AgentExportService"/> archive.</summary>
public sealed class AgentImportService : IImportService
{
    private readonly IAgentRepository _agents;

    public AgentImportService(IAgentRepository agents) => _agents = agents;

    public async Task<ImportAgentResultDto> ImportAgentAsync(byte[] archive, CancellationToken cancellationToken = default)
    {
        Agent? agent;
        List<ProxyAgent> proxies;
        List<MailboxMessage> messages;
        // Only the listed exception types are turned into a result; any other exception reaches
        // the caller.
        try
        {
            using var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
            agent = Read<Agent>(zip, AgentEntry);
            // A missing proxies or messages entry gives an empty list, while a missing agent entry
            // is caught by the check below.
            proxies = Read<List<ProxyAgent>>(zip, ProxiesEntry) ?? new();
            messages = Read<List<MailboxMessage>>(zip, MessagesEntry) ?? new();
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException or NotSupportedException or ArgumentException)
        {
            return ImportAgentResultDto.Fail(ImportErrorCode.ArchiveFormatInvalid, "Unreadable archive: " + ex.Message);
        }

        // An empty id or blank DID counts as no agent, as does an agent.json holding the literal
        // null.
        if (agent is null || agent.Id == Guid.Empty || string.IsNullOrWhiteSpace(agent.Did))
            return ImportAgentResultDto.Fail(ImportErrorCode.ArchiveFormatInvalid, "The archive holds no agent");

        // Duplicates are detected by DID alone, before anything is written.
        if (await _agents.ExistsByDidAsync(agent.Did, cancellationToken))
            return ImportAgentResultDto.Fail(ImportErrorCode.AgentAlreadyExists, $"Agent '{agent.Did}' already exists");

        // Every child is pointed at the imported agent's id, replacing whatever AgentId the
        // archive held.
        proxies.ForEach(p => p.AgentId = agent.Id);
        messages.ForEach(m => m.AgentId = agent.Id);
        agent.Proxies = proxies;
        agent.Messages = messages;
        await _agents.AddAsync(agent, cancellationToken);
        return ImportAgentResultDto.Ok(agent.Id, agent.Name, agent.AgentUrl);
    }

    /// <summary>
    /// Returns null when the entry is absent; an entry holding bad JSON throws JsonException, which
    /// the caller catches.
    /// </summary>
    private static T? Read<T>(ZipArchive zip, string name) where T : class
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<T>(stream, Json);
    }
}
