namespace SignalCpf.Core.Models;

/// <summary>某人对一条消息的表情回应（每人一个）。</summary>
public sealed record MessageReaction(string AuthorServiceId, string Emoji);
