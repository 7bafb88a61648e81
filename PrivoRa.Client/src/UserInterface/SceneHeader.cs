/*
 * Lays out and paints a fixed-height header band across the top of a viewport, with an optional
 * button group at the logical start and another at the logical end. The constructor wraps each
 * non-empty group in a horizontal stack spaced 6 apart and keeps every button in one array for
 * drawing. Arrange must run before Draw, because it sets the bounds that Draw paints, and it
 * mirrors the groups for right-to-left flow.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

internal sealed class SceneHeader<TAction> where TAction : struct, Enum
{
    private const float Height = 54;
    private const float HorizontalMargin = 18;
    private const float ButtonTop = 10;
    private readonly UiStackLayout? _startLayout;
    private readonly UiStackLayout? _endLayout;
    private RectangleF _bounds;

    public SceneHeader(
        UiButton<TAction>[] startButtons,
        UiButton<TAction>[] endButtons)
    {
        _startLayout = CreateLayout(startButtons);
        _endLayout = CreateLayout(endButtons);
        // Start buttons come before end buttons, so Draw paints them in that order.
        Buttons = [.. startButtons, .. endButtons];
    }

    public UiButton<TAction>[] Buttons { get; }
    public RectangleF Bounds => _bounds;

    public void Arrange(RectangleF viewport, UiFlowDirection flowDirection)
    {
        // The band spans the full viewport width but always has the fixed 54 height, whatever the
        // viewport's height.
        _bounds = new RectangleF(viewport.Left, viewport.Top, viewport.Width, Height);
        ArrangeGroup(_startLayout, logicalStart: true, viewport, flowDirection);
        ArrangeGroup(_endLayout, logicalStart: false, viewport, flowDirection);
    }

    public void Draw(
        UiRasterizer renderer, UiTextStyle textStyle,
        InterfacePalette palette)
    {
        if (palette.Decorated)
        {
            UiWindowChrome.DrawBand(renderer, _bounds, palette);
        }
        else
        {
            renderer.Fill(_bounds, palette.Panel);
        }
        // A one-unit line along the bottom edge, drawn in both palette modes, separates the header
        // from the content below.
        renderer.Fill(
            new RectangleF(_bounds.Left, _bounds.Bottom - 1,
                _bounds.Width, 1),
            palette.FieldBorder);
        foreach (UiButton<TAction> button in Buttons)
        {
            button.Draw(renderer, textStyle, palette);
        }
        if (palette.Decorated)
        {
            // The title only appears in decorated mode, centred in a 220-wide box that reaches 110
            // to each side of the band's middle.
            float centerX = _bounds.Left + (_bounds.Width / 2);
            renderer.Text(
                "PRIVORA",
                new RectangleF(
                    centerX - 110,
                    _bounds.Top,
                    220,
                    _bounds.Height),
                textStyle,
                palette.Text);
        }
    }

    private static UiStackLayout? CreateLayout(UiButton<TAction>[] buttons)
    {
        // An empty array yields null, which makes ArrangeGroup skip that group.
        return buttons.Length == 0
            ? null
            : new UiStackLayout(
                UiStackOrientation.Horizontal,
                6,
                buttons);
    }

    private static void ArrangeGroup(
        UiStackLayout? layout,
        bool logicalStart,
        RectangleF viewport,
        UiFlowDirection flowDirection)
    {
        if (layout is null)
        {
            return;
        }

        // True for the start group in left-to-right flow and for the end group in right-to-left
        // flow; the end group in left-to-right flow gives false and goes right.
        bool startEdge =
            logicalStart ==
            (flowDirection == UiFlowDirection.LeftToRight);
        // On the right edge the group's own width is subtracted: with Right 800 and width 100, x =
        // 800 - 18 - 100 = 682.
        float x = startEdge
            ? viewport.Left + HorizontalMargin
            : viewport.Right - HorizontalMargin -
                layout.DesiredSize.Width;
        layout.Arrange(
            new RectangleF(
                x,
                viewport.Top + ButtonTop,
                layout.DesiredSize.Width,
                layout.DesiredSize.Height),
            flowDirection);
    }
}
