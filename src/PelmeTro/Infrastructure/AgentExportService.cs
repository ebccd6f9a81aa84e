/*
 * Packs one agent into an in-memory zip of three JSON entries, which AgentImportService reads back
 * with the same entry names and serializer options. The agent, its proxies and its messages come
 * from one repository call. The agent entry is written without its navigation collections, so each
 * list is stored once, in its own entry.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Export;

namespace PelmeTro.Infrastructure;

/// <summary>Zips an agent (agent.json) with its proxies (proxies.json) and messages (messages.json).</summary>
public sealed class AgentExportService : IExportService
{
    internal const string AgentEntry = "agent.json", ProxiesEntry = "proxies.json", MessagesEntry = "messages.json";

    /// <summary>Archive JSON: contract options, without the agent's navigation collections.</summary>
    internal static readonly JsonSerializerOptions Json = new(ContractJson.Options)
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    // The modifier changes only Agent's contract and drops the properties whose
                    // JSON names are proxies and messages, so renaming either would bring it back
                    // into agent.json.
                    if (info.Type != typeof(Agent)) return;
                    foreach (var p in info.Properties.Where(p => p.Name is "proxies" or "messages").ToList())
                        info.Properties.Remove(p);
                }
            }
        }
    };

    private readonly IAgentRepository _agents;

    public AgentExportService(IAgentRepository agents) => _agents = agents;

    public async Task<byte[]> ExportAgentAsync(Guid agentId, CancellationToken cancellationToken = default)
    {
        var agent = await _agents.GetExportDataAsync(agentId, cancellationToken)
            ?? throw new AgentExportException($"Agent '{agentId}' not found");

        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed, and the archive
        // must be disposed before ToArray so the zip's closing directory is written.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            Write(zip, AgentEntry, agent);
            // Null collections become empty lists, so every archive has all three entries.
            Write(zip, ProxiesEntry, agent.Proxies?.ToList() ?? new List<ProxyAgent>());
            Write(zip, MessagesEntry, agent.Messages?.ToList() ?? new List<MailboxMessage>());
        }
        return ms.ToArray();
    }

    private static void Write<T>(ZipArchive zip, string name, T value)
    {
        using var stream = zip.CreateEntry(name).Open();
        JsonSerializer.Serialize(stream, value, Json);
    }
}
