namespace SignalCpf.Controls;

/// <summary>注册页国家/地区拨号选项。</summary>
public sealed record CountryDialOption(string Name, string DialCode);
