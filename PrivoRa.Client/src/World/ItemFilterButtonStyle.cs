/*
 * Chooses button colors for the drop-filter and quick-sell settings. Each non-default setting uses
 * a fixed palette built once from five colors by CreateStatePalette. The default setting
 * (AcceptAll or Never) returns the palette the caller passes in. Any other enum value throws
 * ArgumentOutOfRangeException, so a new rule or mode must be added to the matching switch.
 */
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal static class ItemFilterButtonStyle
{
    /// <summary>
    /// The five colors fill eight constructor positions, with button, pressed and text each
    /// repeated, so several palette roles share one color.
    /// </summary>
    private static InterfacePalette CreateStatePalette(
        Vortice.Mathematics.Color4 button,
        Vortice.Mathematics.Color4 pressed,
        Vortice.Mathematics.Color4 buttonBorder,
        Vortice.Mathematics.Color4 hoverBorder,
        Vortice.Mathematics.Color4 text)
        => new(button, hoverBorder, pressed, pressed, button, buttonBorder, text, text);

    /// <summary>
    /// Each palette lists its colors in the order fill, pressed, border, hover border and text,
    /// growing lighter down the list. Only the fill is slightly transparent, at 0.98 alpha.
    /// </summary>
    private static readonly InterfacePalette RejectRulePalette = CreateStatePalette(
        new Vortice.Mathematics.Color4(0.240f, 0.045f, 0.040f, 0.98f),
        new Vortice.Mathematics.Color4(0.460f, 0.090f, 0.070f, 1),
        new Vortice.Mathematics.Color4(0.880f, 0.250f, 0.200f, 1),
        new Vortice.Mathematics.Color4(0.980f, 0.480f, 0.420f, 1),
        new Vortice.Mathematics.Color4(0.990f, 0.780f, 0.750f, 1));
    private static readonly InterfacePalette SpecialOnlyRulePalette = CreateStatePalette(
        new Vortice.Mathematics.Color4(0.170f, 0.070f, 0.250f, 0.98f),
        new Vortice.Mathematics.Color4(0.300f, 0.130f, 0.430f, 1),
        new Vortice.Mathematics.Color4(0.630f, 0.360f, 0.820f, 1),
        new Vortice.Mathematics.Color4(0.780f, 0.550f, 0.950f, 1),
        new Vortice.Mathematics.Color4(0.910f, 0.810f, 0.980f, 1));
    private static readonly InterfacePalette NormalOnlySellPalette = CreateStatePalette(
        new Vortice.Mathematics.Color4(0.220f, 0.140f, 0.035f, 0.98f),
        new Vortice.Mathematics.Color4(0.390f, 0.250f, 0.055f, 1),
        new Vortice.Mathematics.Color4(0.780f, 0.570f, 0.180f, 1),
        new Vortice.Mathematics.Color4(0.940f, 0.720f, 0.280f, 1),
        new Vortice.Mathematics.Color4(0.980f, 0.890f, 0.660f, 1));
    private static readonly InterfacePalette AlwaysSellPalette = CreateStatePalette(
        new Vortice.Mathematics.Color4(0.040f, 0.200f, 0.100f, 0.98f),
        new Vortice.Mathematics.Color4(0.070f, 0.350f, 0.170f, 1),
        new Vortice.Mathematics.Color4(0.220f, 0.720f, 0.420f, 1),
        new Vortice.Mathematics.Color4(0.380f, 0.900f, 0.570f, 1),
        new Vortice.Mathematics.Color4(0.780f, 0.970f, 0.860f, 1));

    /// <summary>
    /// The default rule returns the caller's palette unchanged, so AcceptAll buttons look like the
    /// surrounding interface while the other rules stand out.
    /// </summary>
    public static InterfacePalette GetDropRulePalette(DropFilterRule rule, InterfacePalette defaultPalette)
        => rule switch
        {
            DropFilterRule.AcceptAll => defaultPalette,
            DropFilterRule.SpecialOnly => SpecialOnlyRulePalette,
            DropFilterRule.Reject => RejectRulePalette,
            _ => throw new ArgumentOutOfRangeException(nameof(rule))
        };

    /// <summary>
    /// This follows the same pattern as GetDropRulePalette: Never keeps the caller's palette, and
    /// the two selling modes get their own fixed colors.
    /// </summary>
    public static InterfacePalette GetQuickSellPalette(QuickSellMode mode, InterfacePalette defaultPalette)
        => mode switch
        {
            QuickSellMode.Never => defaultPalette,
            QuickSellMode.NormalOnly => NormalOnlySellPalette,
            QuickSellMode.Always => AlwaysSellPalette,
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
}
