/*
 * Immutable poll records pairing a question and its options with per-author votes and a
 * termination flag.
 */
using System.Collections.Generic;

namespace SignalCpf.Core.Models;

public sealed record PollInfo(
    string Question,
    bool AllowMultiple,
    IReadOnlyList<string> Options,
    IReadOnlyList<PollVoteInfo> Votes,
    bool IsTerminated = false);

public sealed record PollVoteInfo(string AuthorServiceId, int[] OptionIndexes, int VoteCount);
