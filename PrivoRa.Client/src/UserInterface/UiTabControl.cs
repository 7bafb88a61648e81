/*
 * Draws a row of equal-width tabs for enum values and tracks the selected tab and the hovered tab.
 * Drawing and hit testing share GetTabWidth. Both map between a tab's array index and its visual
 * slot, and they mirror the order when the flow direction recorded by ArrangeChildren is not
 * left-to-right. The selection starts at the first tab.
 */
using PrivoRa.Client.Graphics;
using System;
using System.Collections.Generic;
using System.Drawing;
using Vortice.Mathematics;

namespace PrivoRa.Client.UserInterface;

internal sealed class UiTabControl<TTab> : UiFocusableNode
    where TTab : struct, Enum
{
    private const float Height = 28;

    private readonly UiTab<TTab>[] _tabs;
    private readonly float _gap;
    /// <summary>
    /// Index into _tabs, not the visual slot. Selected and SelectNext need at least one tab.
    /// </summary>
    private int _selectedIndex;
    /// <summary>
    /// -1 means the pointer is over no tab, either outside Bounds or in a gap.
    /// </summary>
    private int _hoveredIndex = -1;
    private UiFlowDirection _flowDirection;

    public UiTabControl(float width, params UiTab<TTab>[] tabs) : this(width, 0, tabs)
    {
    }

    public UiTabControl(float width, float gap, params UiTab<TTab>[] tabs)
    {
        DesiredSize = new SizeF(width, Height);
        _gap = gap;
        _tabs = tabs;
    }

    public override SizeF DesiredSize { get; }

    public TTab Selected => _tabs[_selectedIndex].Value;

    public bool Contains(PointF point)
        => Bounds.Contains(point) && GetIndex(point) >= 0;

    public void SelectNext() => _selectedIndex = (_selectedIndex + 1) % _tabs.Length;
    public void Select(TTab value)
    {
        // A value that is not among the tabs throws instead of leaving the selection unchanged.
        int index = Array.FindIndex(_tabs, candidate => EqualityComparer<TTab>.Default.Equals(candidate.Value, value));
        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(value));
        _selectedIndex = index;
    }
    public void Select(PointF point)
    {
        int index = GetIndex(point);
        // A point that lands in a gap leaves the selection as it is.
        if (index >= 0)
            _selectedIndex = index;
    }

    public bool PointerMove(PointF point)
    {
        int index = Bounds.Contains(point) ? GetIndex(point) : -1;
        // Returns true only when the hovered slot changes, which includes moving off every tab.
        bool changed = index != _hoveredIndex;
        _hoveredIndex = index;
        return changed;
    }

    public void SetText(TTab tab, string text)
    {
        // The tab must exist. The record struct is immutable, so the with-expression builds a new
        // entry that replaces the old one in the array.
        int index = Array.FindIndex(_tabs, candidate => EqualityComparer<TTab>.Default.Equals(candidate.Value, tab));
        _tabs[index] = _tabs[index] with { Text = text };
    }

    public void Draw(UiRasterizer renderer, UiTextStyle textStyle, InterfacePalette palette)
    {
        float tabWidth = GetTabWidth();
        var fill = new Color4(0.010f, 0.008f, 0.006f, 0.28f);
        var selected = new Color4(palette.Button.R, palette.Button.G, palette.Button.B, 0.62f);
        var line = new Color4(palette.Border.R, palette.Border.G,
            palette.Border.B, 0.32f);
        var accent = new Color4(palette.Border.R, palette.Border.G,
            palette.Border.B, 0.82f);
        for (int index = 0; index < _tabs.Length; index++)
        {
            // Selection and hover compare logical indices, but placement uses the mirrored slot,
            // so in right-to-left order tab 0 is drawn rightmost.
            int visualIndex = _flowDirection == UiFlowDirection.LeftToRight
                ? index : _tabs.Length - 1 - index;
            var tab = new RectangleF(Bounds.Left + (tabWidth + _gap) * visualIndex,
                Bounds.Top, tabWidth, Bounds.Height);
            bool state = index == _selectedIndex;
            if (palette.Decorated)
            {
                // Decorated tabs are narrowed by 2 on each side, which leaves visible space
                // between them even when the gap is zero.
                tab.Inflate(-2f, 0);
                UiWindowChrome.DrawButtonSurface(renderer, tab, palette,
                    true, state, index == _hoveredIndex, false);
                renderer.Text(_tabs[index].Text, tab, textStyle,
                    state ? palette.Text : palette.MutedText);
            }
            else
            {
                renderer.Fill(tab, state ? selected : fill);
                renderer.Outline(tab, line, 1);
                // In the plain style the selected tab gets a 2-pixel accent bar along its bottom
                // edge.
                if (state)
                    renderer.Fill(new RectangleF(tab.Left, tab.Bottom - 2,
                        tab.Width, 2), accent);
                renderer.Text(_tabs[index].Text, tab, textStyle,
                    state ? palette.Text : palette.MutedText);
            }
        }
    }

    private int GetIndex(PointF point)
    {
        float tabWidth = GetTabWidth();
        float itemWidth = tabWidth + _gap;
        // Example: width 300, gap 6 and three tabs give tab width 96 and a slot pitch of 102. An x
        // offset of 100 falls in slot 0, but it is past that tab's right edge at 96, so it is in
        // the gap and returns -1. The clamp keeps a point at the far right edge in the last slot.
        int visualIndex = Math.Min(
            (int)((point.X - Bounds.Left) / itemWidth), _tabs.Length - 1);
        if (point.X > Bounds.Left + visualIndex * itemWidth + tabWidth)
            return -1;
        return _flowDirection == UiFlowDirection.LeftToRight ? visualIndex :
            _tabs.Length - 1 - visualIndex;
    }

    private float GetTabWidth()
        => (Bounds.Width - _gap * (_tabs.Length - 1)) / _tabs.Length;

    protected override void ArrangeChildren(UiFlowDirection flowDirection)
        => _flowDirection = flowDirection;
}
