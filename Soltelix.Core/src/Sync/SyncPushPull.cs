using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Soltelix.Core.Sync;

/// <summary>A batch of docs to upsert. <see cref="RequireBaseVersion"/> asks the
/// server to check the base version of each change.</summary>
public sealed class SyncPushRequest
{
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// A payload without this property keeps the empty default, so Changes is not null after
    /// deserializing.
    /// </summary>
    public IReadOnlyList<SyncDocument> Changes { get; set; } = Array.Empty<SyncDocument>();
    public bool RequireBaseVersion { get; set; }
}
/// <summary>The server's answer to a push: its token and the docs it accepted.</summary>
public sealed class SyncPushResponse
{
    public long ServerToken { get; set; }
    public IReadOnlyList<SyncDocument> Accepted { get; set; } = Array.Empty<SyncDocument>();
}

/// <summary>One page of a pull: the changed docs, the server token and whether
/// more pages follow.</summary>
public sealed class SyncPullResponse
{
    public long ServerToken { get; set; }
    public bool More { get; set; }
    public IReadOnlyList<SyncDocument> Changes { get; set; } = Array.Empty<SyncDocument>();
}

/// <summary>
/// One doc on the wire.
/// </summary>
public sealed class SyncDocument
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public long Version { get; set; }
    public bool Deleted { get; set; }
    /// <summary>Optional note describing the change.</summary>
    public string? ChangeNote { get; set; }
}

/// <summary>
/// Central Json settings for sync payloads — <see cref="SyncDocument.PayloadJson"/> is
/// <c>JsonSerializer.Serialize</c> of a typed record via
/// <see cref="Serialize{T}"/> / <see cref="Deserialize{T}"/>.
/// </summary>
public static class SyncJson
{
    /// <summary>
    /// One shared options instance for every payload. Enums travel as their names, so renaming an
    /// enum member changes what old payloads deserialize to.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter(), new MmaConfidenceLevelConverter() },
    };
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}

/// <summary>Json converter for <c>Soltelix.Core.Mma.MmaConfidenceLevel</c>. Writes
/// an object <c>{"Z": …}</c>; reads that object or a bare number and builds the
/// level through <c>Custom(z)</c>. A missing <c>Z</c> property falls back to
/// P95's z.</summary>
internal sealed class MmaConfidenceLevelConverter : JsonConverter<Soltelix.Core.Mma.MmaConfidenceLevel>
{
    public override Soltelix.Core.Mma.MmaConfidenceLevel Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        double z = Soltelix.Core.Mma.MmaConfidenceLevel.P95.Z; // fallback when no Z property is present
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject) break;
                if (reader.TokenType != JsonTokenType.PropertyName) continue;
                string? prop = reader.GetString();
                // Advances onto the property's value so that GetDouble reads the value and not the
                // name.
                reader.Read();
                // The name match ignores case, so "z" and "Z" are both read. Any other property is
                // skipped.
                if (string.Equals(prop, nameof(Soltelix.Core.Mma.MmaConfidenceLevel.Z), StringComparison.OrdinalIgnoreCase))
                    z = reader.GetDouble();
            }
        }
        else
        {
            // Bare-number form. Any other token here makes GetDouble throw.
            z = reader.GetDouble();
        }
        // Every read, object or bare number, builds the level through Custom(z).
        return Soltelix.Core.Mma.MmaConfidenceLevel.Custom(z);
    }

    public override void Write(
        Utf8JsonWriter writer, Soltelix.Core.Mma.MmaConfidenceLevel value, JsonSerializerOptions options)
    {
        // Write always emits the object form, so the bare-number form is only ever read.
        writer.WriteStartObject();
        writer.WriteNumber(nameof(Soltelix.Core.Mma.MmaConfidenceLevel.Z), value.Z);
        writer.WriteEndObject();
    }
}

/// <summary>
/// One user's persisted grid layout. The document id is derived
/// deterministically from the user and the layout key.
/// </summary>
public static class UserPrefDocument
{
    public const string Type = "GridLayout";
    /// <summary>
    /// MD5 yields exactly the 16 bytes a Guid needs, so the same user and key give the same
    /// document id on every device. The key is case-sensitive, and the user id is formatted as 32
    /// hex digits without hyphens.
    /// </summary>
    public static Guid Id(Guid userId, string key) =>
        new(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes($"gridlayout:{userId:N}:{key}")));
}
