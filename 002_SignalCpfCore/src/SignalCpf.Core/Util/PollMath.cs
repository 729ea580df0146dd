/*
 * Validates and builds poll records for both directions, then maintains per-voter votes and
 * derives display numbers from them. Outbound creation throws on bad input, while inbound parsing
 * truncates over-long text and returns null when too little remains; both start with no votes and
 * not terminated. ApplyVote keeps one vote record per voter and replaces it only when a strictly
 * higher vote count arrives. It returns a `with` copy rather than changing the poll it was given.
 * NextVoteCount and NextIndexes derive the local user's next vote number and option set from the
 * stored vote, and Tally, VoterCount and Bar read counts for rendering.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>投票计数与选项算术（统一/自定义投票分别用于发送/接收侧校验）。</summary>
public static class PollMath
{
    /// <summary>本机发送侧：问题最多 100 字。</summary>
    public const int MaxQuestionSend = 100;

    /// <summary>接收侧：问题最多 200 字（截断）。</summary>
    public const int MaxQuestionReceive = 200;

    /// <summary>选项下限。</summary>
    public const int MinOptions = 2;

    /// <summary>选项上限。</summary>
    public const int MaxOptions = 10;

    /// <summary>单个选项最多 100 字。</summary>
    public const int MaxOptionChars = 100;

    /// <summary>把多行文本切成非空选项列表，供 UI 直接喂给 <see cref="CreateForSend"/>。</summary>
    /// <param name="text">换行分隔的原始输入。</param>
    public static IReadOnlyList<string> SplitOptions(string text)
    {
        // Null, empty or whitespace-only input yields an empty list without splitting.
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();
        // Splitting on both CR and LF with RemoveEmptyEntries copes with "\r\n" endings, and the
        // trim-then-filter that follows drops lines of spaces, so "a\r\n  \r\nb" gives ["a","b"].
        return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                   .Select(s => s.Trim())
                   .Where(s => s.Length > 0)
                   .ToList();
    }

    /// <summary>
    /// 校验并构造本机发送的自定义投票；不合法则抛 <see cref="ArgumentException"/>，
    /// UI 应在调用前拦截让用户修正。
    /// </summary>
    /// <param name="question">问题文本，空白抛异常。</param>
    /// <param name="allowMultiple">是否允许多选。</param>
    /// <param name="options">原始选项文本，去除空白/空选项后数量必须在 <see cref="MinOptions"/> 到 <see cref="MaxOptions"/>。</param>
    public static PollInfo CreateForSend(string question, bool allowMultiple, IEnumerable<string> options)
    {
        // Trimming first means surrounding whitespace neither makes a question non-empty nor
        // counts toward the 100-character limit.
        var q = (question ?? "").Trim();
        if (q.Length == 0) throw new ArgumentException("请填写投票问题");
        if (q.Length > MaxQuestionSend) throw new ArgumentException($"问题最多 {MaxQuestionSend} 字");
        // Null and blank options are dropped before counting, so five entries of which three are
        // blank count as two and pass the minimum.
        var opts = options.Select(o => (o ?? "").Trim()).Where(o => o.Length > 0).ToList();
        if (opts.Count < MinOptions || opts.Count > MaxOptions)
            throw new ArgumentException($"投票需要 {MinOptions} 到 {MaxOptions} 个选项");
        // Over-long options are rejected here, whereas FromInbound truncates them.
        if (opts.Any(o => o.Length > MaxOptionChars)) throw new ArgumentException($"每个选项最多 {MaxOptionChars} 字");
        return new PollInfo(q, allowMultiple, opts, Array.Empty<PollVoteInfo>(), false);
    }

    /// <summary>接收侧：把入站载荷合成 <see cref="PollInfo"/>，截断规则 200/100；非法返回 null。</summary>
    /// <param name="question">入站原始问题。</param>
    /// <param name="allowMultiple">是否允许多选。</param>
    /// <param name="options">入站原始选项。</param>
    public static PollInfo? FromInbound(string question, bool allowMultiple, IEnumerable<string> options)
    {
        var q = (question ?? "").Trim();
        // The question is trimmed before truncation, so a non-empty question cannot become empty
        // by being cut to 200 characters.
        if (q.Length > MaxQuestionReceive) q = q[..MaxQuestionReceive];
        if (q.Length == 0) return null;
        var opts = new List<string>();
        // A null options sequence is treated as empty, which then fails the minimum and returns
        // null.
        foreach (var o in options ?? Array.Empty<string>())
        {
            var t = (o ?? "").Trim();
            if (t.Length == 0) continue;
            if (t.Length > MaxOptionChars) t = t[..MaxOptionChars];
            opts.Add(t);
            // Stops after the tenth accepted option, so 12 non-blank options keep the first 10
            // instead of rejecting the poll.
            if (opts.Count >= MaxOptions) break;
        }
        if (opts.Count < MinOptions) return null;
        return new PollInfo(q, allowMultiple, opts, Array.Empty<PollVoteInfo>(), false);
    }

    /// <summary>会话列表/预览中替代文本的统一占位，形如 <c>[投票] 问题</c>；问题缺失时退化为纯 <c>[投票]</c>。</summary>
    public static string FormatPreview(string question)
    {
        var q = (question ?? "").Trim();
        return string.IsNullOrEmpty(q) ? "[投票]" : $"[投票] {q}";
    }

    /// <summary>
    /// 幂等应用一次投票：<paramref name="voteCount"/> 不大于库内已记录值即丢弃（重放/回退）；
    /// 没投过的人投票视为新增。<paramref name="optionIndexes"/> 会先做下标过滤与去重，
    /// 单选投票只保留首项，保证后续选到其他选项时会顶掉上一个。
    /// </summary>
    public static PollInfo ApplyVote(PollInfo poll, string voterAci, IReadOnlyList<int> optionIndexes, int voteCount)
    {
        if (poll.IsTerminated) return poll;
        var aci = (voterAci ?? "").Trim();
        if (aci.Length == 0) return poll;
        var votes = poll.Votes.ToList();
        var existing = votes.FindIndex(v => string.Equals(v.AuthorServiceId, aci, StringComparison.OrdinalIgnoreCase));
        // The vote count acts as a per-voter sequence number: with a stored count of 3, an
        // incoming 3 or 2 is dropped as a replay or stale update, while 4 replaces it.
        if (existing >= 0 && votes[existing].VoteCount >= voteCount) return poll;
        // Out-of-range indexes are dropped and duplicates removed, keeping first-seen order; with
        // 3 options, [2,5,2,-1,0] becomes [2,0].
        var cleaned = optionIndexes.Where(i => i >= 0 && i < poll.Options.Count).Distinct().ToArray();
        // For a single-choice poll the first remaining index wins, so [2,0] becomes [2].
        if (!poll.AllowMultiple && cleaned.Length > 1) cleaned = new[] { cleaned[0] };
        var vote = new PollVoteInfo(aci, cleaned, voteCount);
        // An empty index set is still stored, so the voter's higher count stays recorded and older
        // votes are rejected, while VoterCount does not count that voter.
        if (existing >= 0) votes[existing] = vote; else votes.Add(vote);
        return poll with { Votes = votes };
    }

    /// <summary>标记投票为已终止（一旦终止则 <see cref="ApplyVote"/> 拒绝一切新票）。</summary>
    public static PollInfo Terminate(PollInfo poll) => poll with { IsTerminated = true };

    /// <summary>某选项的票数（按 ACI 去重，所以；多选会让同一用户出现在多个选项的计数中）。</summary>
    /// <param name="poll">投票对象。</param>
    /// <param name="optionIndex">选项下标。</param>
    public static int Tally(PollInfo poll, int optionIndex) =>
        poll.Votes.Count(v => v.OptionIndexes.Contains(optionIndex));

    /// <summary>已投票人数（任一选项即可计；多选的同一人只算一次）。</summary>
    public static int VoterCount(PollInfo poll) => poll.Votes.Count(v => v.OptionIndexes.Length > 0);

    /// <summary>选项占比（相对最高票数，UI 用于画条形图）；没有任何票时返回 0。</summary>
    /// <param name="poll">投票对象。</param>
    /// <param name="optionIndex">选项下标。</param>
    public static float Bar(PollInfo poll, int optionIndex)
    {
        var max = 0;
        // Bars scale against the highest tally, not the voter total: tallies [4,2,0] give 1.0, 0.5
        // and 0.
        for (var i = 0; i < poll.Options.Count; i++) max = Math.Max(max, Tally(poll, i));
        if (max <= 0) return 0f;
        // Both tallies are non-negative and the selected one cannot exceed the maximum for an
        // in-range index; an out-of-range index tallies 0.
        return Math.Clamp((float)Tally(poll, optionIndex) / max, 0f, 1f);
    }

    /// <summary>构造"本机再投一票"时下一播发号：库内已有 <paramref name="selfAci"/> 的票取 +1，否则取 1。</summary>
    /// <param name="poll">投票对象。</param>
    /// <param name="selfAci">本机 ACI。</param>
    public static int NextVoteCount(PollInfo poll, string selfAci)
    {
        // A voter with no stored vote counts from 0, so the first vote is numbered 1, and a stored
        // 3 gives 4, which ApplyVote accepts as strictly higher.
        var existing = poll.Votes.FirstOrDefault(v =>
            string.Equals(v.AuthorServiceId, selfAci, StringComparison.OrdinalIgnoreCase))?.VoteCount ?? 0;
        return existing + 1;
    }

    /// <summary>构造"本机再投一票"时的选项下标集合：多选在现有集合上 toggle，单选直接替换为该选项；点击的选项已在现有集合中且为单选时返回空（即撤票）。</summary>
    /// <param name="poll">投票对象。</param>
    /// <param name="selfAci">本机 ACI。</param>
    /// <param name="clicked">本次点击的选项下标。</param>
    public static int[] NextIndexes(PollInfo poll, string selfAci, int clicked)
    {
        // An out-of-range click returns the same empty set as a retraction.
        if (clicked < 0 || clicked >= poll.Options.Count) return Array.Empty<int>();
        var existing = poll.Votes.FirstOrDefault(v =>
            string.Equals(v.AuthorServiceId, selfAci, StringComparison.OrdinalIgnoreCase))?.OptionIndexes
            ?? Array.Empty<int>();
        if (poll.AllowMultiple)
        {
            // Multiple choice toggles the clicked index and sorts: existing [0,2] with a click on
            // 2 gives [0], and a click on 1 gives [0,1,2].
            var list = existing.ToList();
            if (list.Contains(clicked)) list.Remove(clicked); else list.Add(clicked);
            list.Sort();
            return list.ToArray();
        }
        // Single choice: clicking the only chosen option gives an empty set, and any other click
        // replaces it, so [1] with a click on 3 gives [3].
        if (existing.Length == 1 && existing[0] == clicked) return Array.Empty<int>();
        return new[] { clicked };
    }
}
