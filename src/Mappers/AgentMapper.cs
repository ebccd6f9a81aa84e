/*
 * Converts Agent, Cybercard and Endpoint entities into response DTOs and applies update DTOs back
 * onto entities. The cybercard's human-layer profile lives in its Properties dictionary under
 * fixed string keys. ToHumanLayerDto reads those keys and ApplyHumanLayer writes them. A stored
 * value may be a CLR object written by ApplyHumanLayer or a JsonElement left by deserialization,
 * so each reader accepts both shapes. Every public entry point except the two human-layer methods
 * throws ArgumentNullException on a null argument.
 */
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Shared.DTOs;


namespace PelmeTro.API.Mappers;

public class AgentMapper : IAgentMapper
{
    /// <summary>
    /// The counts use only navigations that are already loaded. A null Proxies or Messages
    /// collection gives 0. UnreadMessagesCount counts incoming unread messages only, so 3 incoming
    /// unread plus 2 outgoing unread gives 3.
    /// </summary>
    public AgentResponseDto ToResponseDto(Agent agent)
    {
        if (agent == null)
        {
            throw new ArgumentNullException(nameof(agent));
        }

        return new AgentResponseDto
        {
            Id = agent.Id,
            Name = agent.Name,
            AgentUrl = agent.AgentUrl,
            Did = agent.Did,
            Mode = AgentRuntimeModes.FromSettings(agent.Settings),
            WebsiteUrl = agent.WebsiteUrl,
            Type = new PrincipalType(agent.Type.Value),
            PublicKey = agent.PublicKey,
            CreatedAt = agent.CreatedAt,
            UpdatedAt = agent.UpdatedAt,
            ProxiesCount = agent.Proxies?.Count ?? 0,
            UnreadMessagesCount = agent.Messages?.Count(m => !m.IsRead && m.Direction == MessageDirection.Incoming) ?? 0,
            LastSeen = agent.LastSeen,
            IsOnline = agent.IsOnline,
            PrincipalLastSeen = agent.PrincipalLastSeen,
            IsPrincipalOnline = agent.IsPrincipalOnline
        };
    }

    public CybercardDto ToCybercardDto(Cybercard cybercard)
    {
        if (cybercard == null)
        {
            throw new ArgumentNullException(nameof(cybercard));
        }

        // Properties is copied into a new dictionary, so adding or removing keys on the DTO leaves
        // the cybercard's dictionary untouched; the values themselves are shared.
        return new CybercardDto
        {
            AgentUrl = cybercard.AgentUrl,
            Did = cybercard.Did,
            PrincipalName = cybercard.PrincipalName,
            PrincipalType = cybercard.PrincipalType,
            PublicKey = cybercard.PublicKey,
            Endpoints = cybercard.Endpoints?.Select(ToEndpointDto).ToList() ?? new List<EndpointDto>(),
            IssuedAt = cybercard.IssuedAt,
            Version = cybercard.Version,
            HumanLayer = ToHumanLayerDto(cybercard.Properties),
            Properties = new Dictionary<string, object>(cybercard.Properties),
            Signature = cybercard.Signature
        };
    }

    public EndpointDto ToEndpointDto(Endpoint endpoint)
    {
        if (endpoint == null)
        {
            throw new ArgumentNullException(nameof(endpoint));
        }

        return new EndpointDto
        {
            Name = endpoint.Name,
            Uri = endpoint.Uri,
            Method = endpoint.Method,
            Metadata = endpoint.Metadata
        };
    }

    /// <summary>
    /// All four fields are overwritten unconditionally, null included, unlike ApplyHumanLayer which
    /// skips blanks; UpdatedAt is set to the current UTC time.
    /// </summary>
    public void UpdateAgentFromDto(Agent agent, UpdateAgentRequestDto dto)
    {
        if (agent == null)
        {
            throw new ArgumentNullException(nameof(agent));
        }

        if (dto == null)
        {
            throw new ArgumentNullException(nameof(dto));
        }

        agent.Name = dto.Name;
        agent.Type = dto.Type;
        agent.PublicKey = dto.PublicKey;
        agent.WebsiteUrl = dto.WebsiteUrl;
        agent.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A null dictionary yields an empty DTO, and a missing key yields null, or false for the
    /// landscape flag.
    /// </summary>
    public HumanLayerDto ToHumanLayerDto(Dictionary<string, object> properties)
    {
        if (properties == null)
            return new HumanLayerDto();
        return new HumanLayerDto
        {
            ShortName        = GetStringProp(properties, "shortName"),
            Description      = GetStringProp(properties, "description"),
            Competencies     = GetStringListProp(properties, "competencies"),
            Services         = GetStringListProp(properties, "services"),
            AvatarFull       = GetStringProp(properties, "avatarFull"),
            AvatarThumb      = GetStringProp(properties, "avatarThumb"),
            AvatarIsLandscape = GetBoolProp(properties, "avatarIsLandscape"),
        };
    }

    /// <summary>
    /// Only non-blank strings, non-empty lists and a set flag are written, so a field cannot be
    /// cleared this way and absent fields keep their stored value. The nullable flag lets an
    /// explicit false be stored.
    /// </summary>
    public void ApplyHumanLayer(Cybercard cybercard, HumanLayerDto dto)
    {
        if (cybercard == null || dto == null)
            return;
        if (!string.IsNullOrWhiteSpace(dto.ShortName))
            cybercard.SetProperty("shortName", dto.ShortName);
        if (!string.IsNullOrWhiteSpace(dto.Description))
            cybercard.SetProperty("description", dto.Description);
        if (dto.Competencies != null && dto.Competencies.Count > 0)
            cybercard.SetProperty("competencies", dto.Competencies);
        if (dto.Services != null && dto.Services.Count > 0)
            cybercard.SetProperty("services", dto.Services);
        if (!string.IsNullOrWhiteSpace(dto.AvatarFull))
            cybercard.SetProperty("avatarFull", dto.AvatarFull);
        if (!string.IsNullOrWhiteSpace(dto.AvatarThumb))
            cybercard.SetProperty("avatarThumb", dto.AvatarThumb);
        if (dto.AvatarIsLandscape.HasValue)
            cybercard.SetProperty("avatarIsLandscape", dto.AvatarIsLandscape.Value);
    }

    /// <summary>
    /// Accepts a CLR string or a JSON string element; numbers, objects and missing keys give null.
    /// </summary>
    private static string? GetStringProp(Dictionary<string, object> props, string key)
    {
        if (props.TryGetValue(key, out var v) && v is string s)
            return s;
        if (v is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.String } e)
            return e.GetString();
        return null;
    }

    /// <summary>
    /// Only a CLR true or a JSON true counts, so a string "true" reads as false.
    /// </summary>
    private static bool GetBoolProp(Dictionary<string, object> props, string key)
    {
        if (props == null || !props.TryGetValue(key, out var v))
            return false;
        if (v is bool b) return b;
        if (v is System.Text.Json.JsonElement e)
            return e.ValueKind == System.Text.Json.JsonValueKind.True;
        return false;
    }

    private static List<string>? GetStringListProp(Dictionary<string, object> props, string key)
    {
        if (!props.TryGetValue(key, out var v))
            return null;
        // A List<string> written by ApplyHumanLayer matches here through interface covariance.
        // Blank entries are dropped, so ["C#", "", " "] becomes ["C#"].
        if (v is IEnumerable<object> boxed)
            return boxed.Select(o => o?.ToString() ?? "").Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (v is System.Text.Json.JsonElement el && el.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            return el.EnumerateArray()
                     .Select(e => e.GetString() ?? "")
                     .Where(s => !string.IsNullOrWhiteSpace(s))
                     .ToList();
        }
        // Neither a collection nor a JSON array, for example a single string, gives null.
        return null;
    }
}
