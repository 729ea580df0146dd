/*
 * Data shapes exchanged with the server's backup, profile and media-copy endpoints, with one
 * custom JSON converter for the backup credential response. The converter reads a `credentials`
 * value that is either a bare array or an object holding `messages` and `media` arrays, and it
 * maps both into the same DTO. Every other class is a plain property bag that the serializer fills
 * and reads without custom logic.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SignalCpf.Net.Http;

/// <summary>
/// Flexible JSON converter that accepts <c>credentials</c> either as an object holding
/// <c>messages</c> and <c>media</c> arrays or as a bare array (legacy format).
/// </summary>
internal sealed class BackupAuthCredentialsDtoConverter : JsonConverter<BackupAuthCredentialsDto>
{
    /// <summary>
    /// The whole value is buffered into a JsonDocument so the converter can look up properties
    /// under more than one spelling. Any part that is missing comes back as a null list, not an
    /// empty one.
    /// </summary>
    public override BackupAuthCredentialsDto? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null must return here: TryGetProperty throws InvalidOperationException on an
        // element that is not an object, so a Null root would fail below.
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        // Disposing the document returns its pooled memory, which is safe because every branch
        // deserializes into new lists before returning.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // Response root is {"credentials": <value>}; without it the result is empty.
        if (!root.TryGetProperty("credentials", out var credsEl) &&
            !root.TryGetProperty("Credentials", out credsEl))
        {
            return new BackupAuthCredentialsDto();
        }

        switch (credsEl.ValueKind)
        {
            // In the array form everything goes into Credentials, and MediaCredentials stays null.
            case JsonValueKind.Array:
                // Legacy: credentials as bare array
                return new BackupAuthCredentialsDto
                {
                    Credentials = JsonSerializer.Deserialize<List<BackupAuthCredentialDto>>(credsEl, options)
                };

            case JsonValueKind.Object:
                // Primary format: {"credentials": {"messages": [...], "media": [...]}}
                var dto = new BackupAuthCredentialsDto();
                // ReadArray tries the names in order. For {"messages": null, "MESSAGES": [x]} the
                // first name is skipped because its value is not an array, so the list holds x.
                dto.Credentials = ReadArray(credsEl, options, "messages", "MESSAGES");
                dto.MediaCredentials = ReadArray(credsEl, options, "media", "MEDIA");
                return dto;

            default:
                // Unknown format: {"credentials": scalar}
                return new BackupAuthCredentialsDto();
        }
    }

    /// <summary>
    /// Write always emits the object form. A null value becomes {"credentials":{}}, and data read
    /// from the legacy array form is written back under "messages", so a round trip keeps the
    /// content but changes the shape.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer, BackupAuthCredentialsDto value, JsonSerializerOptions options)
    {
        // Write in the {"credentials": {"messages": [...], "media": [...]}} format
        // that Read accepts.
        writer.WriteStartObject();
        writer.WritePropertyName("credentials");
        writer.WriteStartObject();
        if (value?.Credentials != null)
        {
            writer.WritePropertyName("messages");
            JsonSerializer.Serialize(writer, value.Credentials, options);
        }
        if (value?.MediaCredentials != null)
        {
            writer.WritePropertyName("media");
            JsonSerializer.Serialize(writer, value.MediaCredentials, options);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns null when no name is present or when every present name holds something other than
    /// an array.
    /// </summary>
    private static List<BackupAuthCredentialDto>? ReadArray(JsonElement parent, JsonSerializerOptions options, params string[] names)
    {
        foreach (var name in names)
        {
            if (parent.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<BackupAuthCredentialDto>>(prop, options);
        }
        return null;
    }
}

/// <summary>
/// The attribute binds the converter to the type itself, so it applies wherever the type is
/// serialized, even with options that do not register it.
/// </summary>
[JsonConverter(typeof(BackupAuthCredentialsDtoConverter))]
public sealed class BackupAuthCredentialsDto
{
    public List<BackupAuthCredentialDto>? Credentials { get; set; }
    public List<BackupAuthCredentialDto>? MediaCredentials { get; set; }
}

public sealed class BackupAuthCredentialDto
{
    public string? Credential { get; set; }
    public long RedemptionTime { get; set; }
}

public sealed class BackupArchiveInfoDto
{
    public int Cdn { get; set; }
    public string? BackupDir { get; set; }
    public string? MediaDir { get; set; }
}

public sealed class BackupCdnReadAuthDto
{
    public Dictionary<string, string>? Headers { get; set; }
}

public sealed class SignalProfileResponse
{
    public string? IdentityKey { get; set; }
    public string? Name { get; set; }
    public string? About { get; set; }
    public string? AboutEmoji { get; set; }
    public string? Avatar { get; set; }
    public string? PaymentAddress { get; set; }
    public string? PhoneNumberSharing { get; set; }
    public string? UnidentifiedAccess { get; set; }
    public string? Credential { get; set; }
}

public sealed class SetProfileRequest
{
    public string? Version { get; set; }
    public string? Name { get; set; }
    public string? About { get; set; }
    public string? AboutEmoji { get; set; }
    public string? PaymentAddress { get; set; }
    public string? PhoneNumberSharing { get; set; }
    public bool Avatar { get; set; }
    public bool SameAvatar { get; set; }
    public string? Commitment { get; set; }
}

public sealed class ProfileAvatarUploadAttributes
{
    public string? Acl { get; set; }
    public string? Algorithm { get; set; }
    public string? Credential { get; set; }
    public string? Date { get; set; }
    public string? Key { get; set; }
    public string? Policy { get; set; }
    public string? Signature { get; set; }
}

public sealed class SetBackupIdRequestDto
{
    public string? MessagesBackupAuthCredentialRequest { get; set; }
    public string? MediaBackupAuthCredentialRequest { get; set; }
}

public sealed class SetBackupPublicKeyRequestDto
{
    public string? BackupIdPublicKey { get; set; }
}

public sealed class CopyBackupMediaRequestDto
{
    public RemoteBackupAttachmentDto? SourceAttachment { get; set; }
    public int ObjectLength { get; set; }
    public string? MediaId { get; set; }
    public string? HmacKey { get; set; }
    public string? EncryptionKey { get; set; }
}

public sealed class RemoteBackupAttachmentDto
{
    public int Cdn { get; set; }
    public string? Key { get; set; }
}

public sealed class CopyBackupMediaResponseDto
{
    public int Cdn { get; set; }
}
