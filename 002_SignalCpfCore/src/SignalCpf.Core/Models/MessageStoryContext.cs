namespace SignalCpf.Core.Models;

/// <summary>
/// Reference to the source Story when a message is a response to a Story.
/// </summary>
public sealed record MessageStoryContext(
    string AuthorServiceId,
    long SentAtMs);
