/*
 * Maps the domain entities to SQLite tables through Entity Framework. Agents own proxies and
 * mailbox messages, and rooms own participants and messages, all deleted with their parent by
 * cascade. Structured properties are stored as JSON text through AsJson, which converts them and
 * compares their JSON to notice edits made in place. The shared options include a converter that
 * reads untyped object values back as plain strings, numbers, lists and dictionaries. Every
 * DateTime is made UTC on the way in and marked UTC on the way out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Infrastructure.Data;

/// <summary>
/// The instance's SQLite database. Cards, settings, DDOs and relation lists are JSON text columns;
/// callers read them, change them and assign them back.
/// </summary>
public class PelmeTroDbContext : DbContext
{
    /// <summary>
    /// One options instance serves all JSON columns and their comparers, so changing it changes how
    /// stored rows read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = CreateJsonOptions();

    public PelmeTroDbContext(DbContextOptions<PelmeTroDbContext> options) : base(options)
    {
    }

    public DbSet<Agent> Agents => Set<Agent>();
    public DbSet<ProxyAgent> Proxies => Set<ProxyAgent>();
    public DbSet<MailboxMessage> Messages => Set<MailboxMessage>();
    public DbSet<Room> Rooms => Set<Room>();
    public DbSet<RoomParticipant> RoomParticipants => Set<RoomParticipant>();
    public DbSet<RoomMessage> RoomMessages => Set<RoomMessage>();
    public DbSet<FileMetadata> Files => Set<FileMetadata>();

    /// <summary>SQLite keeps no kind: times are stored and read back as UTC.</summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Agent>(agent =>
        {
            agent.HasIndex(a => a.AgentUrl);
            agent.HasIndex(a => a.Did);
            // PrincipalType is stored as its Value and rebuilt through its constructor on read.
            agent.Property(a => a.Type).HasConversion(t => t.Value, v => new PrincipalType(v));
            AsJson(agent.Property(a => a.Cybercard));
            AsJson(agent.Property(a => a.Settings));
            AsJson(agent.Property(a => a.Ddo));
            // IsPrincipalOnline is not stored.
            agent.Ignore(a => a.IsPrincipalOnline);
            // WithOne() has no navigation: proxies hold AgentId but no reference back to the
            // agent.
            agent.HasMany(a => a.Proxies).WithOne().HasForeignKey(p => p.AgentId).OnDelete(DeleteBehavior.Cascade);
            agent.HasMany(a => a.Messages).WithOne().HasForeignKey(m => m.AgentId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ProxyAgent>(proxy =>
        {
            proxy.HasIndex(p => p.AgentUrl);
            AsJson(proxy.Property(p => p.CybercardCache));
            AsJson(proxy.Property(p => p.OutgoingRelations));
            AsJson(proxy.Property(p => p.IncomingRelations));
        });

        modelBuilder.Entity<MailboxMessage>().HasIndex(m => m.AgentId);

        modelBuilder.Entity<Room>(room =>
        {
            room.HasMany(r => r.Participants).WithOne().HasForeignKey(p => p.RoomId).OnDelete(DeleteBehavior.Cascade);
            room.HasMany(r => r.Messages).WithOne().HasForeignKey(m => m.RoomId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<FileMetadata>().HasIndex(f => f.OwnerAgentId);
    }

    /// <summary>
    /// Local times are converted to UTC before storing, while Utc and Unspecified values are stored
    /// as they are; an Unspecified 12:00 is stored as 12:00 and read back as 12:00 UTC.
    /// </summary>
    private sealed class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
        v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : v,
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    /// <summary>Stores the property as JSON text; changes made in place are detected by comparing the JSON.</summary>
    private static void AsJson<T>(PropertyBuilder<T> property)
    {
        // Snapshots are copies made by a JSON round trip, so a card edited in place no longer
        // matches its snapshot and is saved; equality and hash both use the serialized string.
        property.HasConversion(
            v => JsonSerializer.Serialize(v, Json),
            s => JsonSerializer.Deserialize<T>(s, Json)!,
            new ValueComparer<T>(
                (a, b) => JsonSerializer.Serialize(a, Json) == JsonSerializer.Serialize(b, Json),
                v => JsonSerializer.Serialize(v, Json).GetHashCode(),
                v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, Json), Json)!));
    }

    /// <summary>
    /// Enums are written by name, not number.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        options.Converters.Add(new PlainObjectConverter());
        return options;
    }

    /// <summary>
    /// Reads loosely typed values (card properties) back as plain .NET values: strings, booleans,
    /// numbers, <c>List&lt;object&gt;</c> and dictionaries, the shapes the card mapper reads.
    /// </summary>
    private sealed class PlainObjectConverter : JsonConverter<object>
    {
        public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            ToPlain(JsonElement.ParseValue(ref reader));

        /// <summary>
        /// Values are written by their runtime type rather than as object.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value, value.GetType() == typeof(object) ? typeof(JsonElement) : value.GetType(), options);

        private static object? ToPlain(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
            JsonValueKind.Array => e.EnumerateArray().Select(ToPlain).ToList(),
            JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => ToPlain(p.Value)),
            _ => null
        };
    }
}
