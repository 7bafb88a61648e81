/*
 * Fixed geometry and text styles for the login panel, so the panel, its stacked layout and its
 * window base all agree on sizes. The constants build up from column widths and row heights to the
 * full panel size. GetPanelBounds centers a panel in a viewport, either at the fixed login height
 * or at a height derived from a row count. ArrangeTitleBar and CreateTextStyles fill in the title
 * bar and the five styles the panel draws with.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

internal static class LoginFormTemplate
{
    public const float Padding = 28f;
    public const float TitleBarHeight = 34f;
    public const float BodySpacing = 22f;
    public const float LabelWidth = 150f;
    public const float InputWidth = 240f;
    public const float ControlHeight = 30f;
    public const float ProviderButtonSize = 40f;
    public const float StatusHeight = 22f;
    public const float ColumnSpacing = 12f;
    public const float RowSpacing = 6f;
    public const float CloseButtonSize = 24f;

    /// <summary>
    /// Label column, gap and input column side by side: 150 + 12 + 240 = 402; PanelWidth adds 28 of
    /// padding on each side for 458.
    /// </summary>
    public const float FormWidth = LabelWidth + ColumnSpacing + InputWidth;
    public const float PanelWidth = FormWidth + Padding * 2f;
    /// <summary>
    /// Matches the login panel's vertical stack: seven 30-unit rows, one 40-unit provider row, the
    /// 22-unit status row and eight 6-unit gaps, so 210 + 40 + 48 + 22 = 320 and PanelHeight is 34
    /// + 22 + 320 + 28 = 404.
    /// </summary>
    public const float ContentHeight =
        7f * ControlHeight + ProviderButtonSize + 8f * RowSpacing +
        StatusHeight;
    public const float PanelHeight = TitleBarHeight + BodySpacing + ContentHeight + Padding;

    public static RectangleF GetPanelBounds(UiViewport viewport)
    {
        // For a 1280 by 720 viewport at the origin, the 458 by 404 panel lands at (411, 158).
        return new(
            viewport.Bounds.Left + (viewport.Bounds.Width - PanelWidth) / 2f,
            viewport.Bounds.Top + (viewport.Bounds.Height - PanelHeight) / 2f,
            PanelWidth,
            PanelHeight);
    }

    public static RectangleF GetPanelBounds(UiViewport viewport, int controlRows)
    {
        float panelHeight = GetPanelHeight(controlRows);
        return new(
            viewport.Bounds.Left + (viewport.Bounds.Width - PanelWidth) / 2f,
            viewport.Bounds.Top + (viewport.Bounds.Height - panelHeight) / 2f,
            PanelWidth,
            panelHeight);
    }

    public static float GetPanelHeight(int controlRows)
    {
        // Works out to 106 + 36 per row, with a fixed 22 in place of the status row; three rows
        // give 214.
        return TitleBarHeight + BodySpacing + controlRows * ControlHeight +
            22f + controlRows * RowSpacing + Padding;
    }

    public static void ArrangeTitleBar(
        UiLayoutNode title,
        UiLayoutNode closeButton,
        RectangleF panelBounds,
        UiFlowDirection flowDirection)
    {
        title.Arrange(UiWindowChrome.GetArtworkTitleBounds(panelBounds, 52f), flowDirection);
        // In right-to-left flow the close button moves to the left corner; for a right edge of 869
        // it starts at 840.
        float closeLeft = flowDirection == UiFlowDirection.LeftToRight ?
            panelBounds.Right - 5f - CloseButtonSize :
            panelBounds.Left + 5f;
        closeButton.Arrange(
            new(
                closeLeft,
                panelBounds.Top + 5f,
                CloseButtonSize,
                CloseButtonSize),
            flowDirection);
    }

    public static (UiTextStyle Title, UiTextStyle Label, UiTextStyle Input, UiTextStyle Button, UiTextStyle Status)
        CreateTextStyles(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The labels are trailing-aligned so they sit against the input column. LoginPanel
        // disposes these styles itself.
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(
                language.Locale,
                16f,
                Vortice.DirectWrite.TextAlignment.Trailing,
                language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center),
            renderer.CreateTextStyle(
                language.Locale,
                16f,
                Vortice.DirectWrite.TextAlignment.Leading,
                language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center),
            renderer.CreateTextStyle(
                language.Locale,
                15f,
                Vortice.DirectWrite.TextAlignment.Center,
                language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center),
            renderer.CreateTextStyle(
                language.Locale,
                13f,
                Vortice.DirectWrite.TextAlignment.Center,
                language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center));
    }
}
