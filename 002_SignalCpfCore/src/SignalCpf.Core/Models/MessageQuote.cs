/*
 * Immutable record of a quoted message: its author, send time and text, plus optional attachment
 * details.
 */
namespace SignalCpf.Core.Models;

public sealed record MessageQuote(
    string AuthorServiceId,
    long SentAtMs,
    string Text,
    string? AttachmentContentType = null,
    string? AttachmentFileName = null,
    string? ThumbnailPath = null);
