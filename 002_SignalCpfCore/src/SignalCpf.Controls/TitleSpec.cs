using CPF;
using CPF.Drawing;

namespace SignalCpf.Controls;

/// <summary>
/// 弹窗标题/标题栏的可选配置。两套弹窗的标题样式有差异(加粗/主题配色/副标题),
/// 用可选 + 主题色开关表达,避免引入标题块继承链。
/// </summary>
public sealed record TitleSpec(
    string Text,
    float FontSize = 18,
    bool Bold = false,
    bool ThemeForeground = true,
    string? Foreground = "#1B1B1B",
    float? MarginBottom = 8,
    string? SubtitleBinding = null,
    string? SubtitleText = null,
    float? SubtitleMarginBottom = null,
    float? SubtitleFontSize = null,
    TextAlignment? SubtitleTextAlignment = null,
    string? SubtitleForeground = "#5E5E5E",
    bool SubtitleThemeForeground = true,
    string? TextBinding = null,
    TextAlignment? TextAlignment = null);
