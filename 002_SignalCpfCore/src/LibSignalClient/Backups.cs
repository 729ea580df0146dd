/*
 * Immutable records describing a backup import's result: a message count plus lists of transit
 * attachments, media attachments and conversation IDs, each attachment tied to a message ID.
 */
using System.Collections.Generic;
using Belvevio;

namespace SignalCpf.LibSignal;

public sealed record BackupTransitAttachment(string MessageId, AttachmentPointer Pointer);

/// <summary>
/// Record equality compares Key by array reference, so copies holding identical key bytes in
/// separate arrays are unequal.
/// </summary>
public sealed record BackupMediaAttachment(
    string MessageId,
    string MediaName,
    int MediaTierCdnNumber,
    byte[] Key,
    uint Size,
    string ContentType,
    string FileName,
    uint Flags);

public sealed record BackupImportResult(
    int Messages,
    IReadOnlyList<BackupTransitAttachment> TransitAttachments,
    IReadOnlyList<BackupMediaAttachment> MediaAttachments,
    IReadOnlyList<string> ConversationIds);
