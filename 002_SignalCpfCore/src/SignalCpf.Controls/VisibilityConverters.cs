/*
 * Two binding converters. Only the boolean true counts as true, so null or non-bool values give
 * Collapsed, or Visible when inverted.
 */
using CPF;

namespace SignalCpf.Controls;

/// <summary>绑定用的转换：bool → Visibility。</summary>
public static class VisibilityConverters
{
    public static object? BoolToVisibility(object? value) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public static object? InverseBoolToVisibility(object? value) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;
}
