using CPF;

namespace SignalCpf.Controls;

/// <summary>
/// Data contract for an overlay: a full-window backdrop, an optional visibility binding on the
/// content, and a centred card carrying body content, with an optional title band.
/// The spec is pure data; the model-coupled parts are carried as plain binding strings.
/// </summary>
/// <param name="Id">The overlay's stable identity.</param>
/// <param name="VisibleProperty">
/// Name of the boolean property gating the overlay's content. Null leaves the content visible and
/// lets the caller manage show/hide.
/// </param>
/// <param name="ZIndex">Desired layer for the overlay root.</param>
/// <param name="Backdrop">The dim backdrop spec; <c>null</c> renders no backdrop (a bare card).</param>
/// <param name="Card">The centred card spec: sizing, margins, skin and frame.</param>
/// <param name="Title">An optional title band.</param>
/// <param name="Content">The open-ended content slot: any <see cref="CPF.UIElement"/>.</param>
public sealed record OverlaySpec(
    OverlayId Id,
    string? VisibleProperty,
    int ZIndex,
    BackdropSpec? Backdrop = null,
    CardSpec? Card = null,
    TitleSpec? Title = null,
    UIElement? Content = null);

/// <summary>
/// The full-window backdrop of an <see cref="OverlaySpec"/>: a dim rect of the given
/// <see cref="Color"/> covering the entire window.
/// </summary>
/// <param name="Color">CPF color string of the dim (e.g. "rgba(0,0,0,0.5)").</param>
/// <param name="ClickCloses">Close the overlay on a backdrop tap.</param>
public sealed record BackdropSpec(string Color, bool ClickCloses = true);

/// <summary>
/// Sizing, skin and frame for an <see cref="OverlaySpec"/>'s centred card.
/// </summary>
/// <param name="Width">Fixed card width; null for an intrinsic width.</param>
/// <param name="WidthBinding">Name of a property bound as the card's width.</param>
/// <param name="Height">Card height override; null for the default.</param>
/// <param name="MarginTop">Top margin of the card.</param>
/// <param name="MarginRight">Right margin of the card.</param>
/// <param name="MarginBottom">Bottom margin of the card.</param>
/// <param name="MarginLeft">Left margin of the card.</param>
/// <param name="CornerRadius">Corner radius of the card's border (e.g. "20px"); null for none.</param>
/// <param name="Background">Card background color. Default "#FFFFFF".</param>
/// <param name="BackgroundTheme">Optional theme key naming the card background.</param>
/// <param name="BorderFill">Optional fill of the card's border.</param>
/// <param name="BorderFillTheme">Optional theme key naming the card's border fill.</param>
/// <param name="BorderStroke">Border thickness. Default "1".</param>
/// <param name="Padding">Card padding. Default "16".</param>
/// <param name="Kind">Which frame paints the card (default <see cref="CardFrame.Border"/>).</param>
/// <param name="ClipToBounds">Clip the card to its bounds, default off.</param>
public sealed record CardSpec(
    FloatField? Width = null,
    string? WidthBinding = null,
    FloatField? Height = null,
    FloatField? MarginTop = null,
    FloatField? MarginRight = null,
    FloatField? MarginBottom = null,
    FloatField? MarginLeft = null,
    string? CornerRadius = null,
    string Background = "#FFFFFF",
    string? BackgroundTheme = null,
    string? BorderFill = null,
    string? BorderFillTheme = null,
    string BorderStroke = "1",
    string? Padding = "16",
    CardFrame Kind = CardFrame.Border,
    bool ClipToBounds = false);
