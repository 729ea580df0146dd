namespace SignalCpf.Storage;

/// <summary>CDSI 增量查询的状态：上次的令牌与当时查过的号码。</summary>
public sealed record CdsiLookupState(byte[] Token, IReadOnlyList<string> PreviousE164s);
