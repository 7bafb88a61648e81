/*
 * Implements a drop-down selector over an array of value/text options, tracking the selected
 * index, the first visible row of the open list and the hovered row. Input handlers such as Click,
 * PointerMove, Scroll and MoveSelection change that state and return a flag the caller can use to
 * repaint or react to a new selection. Draw paints the closed face, and DrawDropDown paints the
 * open list just below it, limited to a set number of rows with a scrollbar when more options
 * exist. Disabling or unfocusing the control closes the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

//An immediate-mode drop-down that presents a bounded, scrollable viewport of its options.
internal readonly record struct UiComboOption<TValue>(TValue Value, string Text);

internal sealed class UiComboBox<TValue> : UiFocusableNode
{
	private const float DropDownGap = 4;
	private readonly float _optionHeight;
	private readonly int _maximumVisibleOptions;
	private UiComboOption<TValue>[] _options;
	private int _selectedIndex;
	/// <summary>
	/// Index of the option drawn in the first visible row; kept between 0 and the option count
	/// minus the visible rows.
	/// </summary>
	private int _scrollOffset;
	//Unhovered rows remain as flat as their expanded panel substrate, which follows the active theme.
	private int _hoveredIndex = -1;
	/// <summary>
	/// With no row limit every option is visible, because VisibleOptionCount takes the smaller of
	/// the limit and the option count.
	/// </summary>
	public UiComboBox(float width, float height, float optionHeight, params UiComboOption<TValue>[] options)
		: this(width, height, optionHeight, int.MaxValue, options) { }

	public UiComboBox(float width, float height, float optionHeight, int maximumVisibleOptions, params UiComboOption<TValue>[] options)
	{
		if (maximumVisibleOptions <= 0)
			throw new ArgumentOutOfRangeException(nameof(maximumVisibleOptions));

		DesiredSize = new SizeF(width, height);
		_optionHeight = optionHeight;
		_maximumVisibleOptions = maximumVisibleOptions;
		_options = options;
	}

	public override SizeF DesiredSize { get; }
	public TValue Selected => _options[_selectedIndex].Value;
	public bool IsExpanded { get; private set; }
	private bool _isEnabled = true;
	public bool IsEnabled
	{
		get => _isEnabled;
		set
		{
			_isEnabled = value;
			if (!value)
				Collapse();
		}
	}

	//The expanded list belongs to the owning window, not the clipped scroll body.
	public RectangleF MaximumVisualBounds => RectangleF.Union(Bounds, DropDownBounds);

	/// <summary>
	/// The hit test includes the open list, so a click on a row reaches Click even though the list
	/// lies outside Bounds.
	/// </summary>
	public bool Contains(PointF point) => IsEnabled && ((Bounds.Contains(point)) || (IsExpanded && DropDownBounds.Contains(point)));

	public void ToggleExpanded()
	{
		if (!IsEnabled)
			return;

		IsExpanded = !IsExpanded;
		_hoveredIndex = -1;
		if (IsExpanded)
			EnsureSelectedVisible();
	}

	public void Collapse()
	{
		IsExpanded = false;
		_hoveredIndex = -1;
	}

	public bool Click(PointF point)
	{
		if (!IsEnabled)
			return false;

		if (Bounds.Contains(point))
		{
			ToggleExpanded();
			return false;
		}

		// A point off the face is read as a row of the open list; GetOptionIndex clamps it to a
		// visible row and the list closes. Returns true only when the selection changed.
		int previous = _selectedIndex;
		_selectedIndex = GetOptionIndex(point);
		Collapse();
		return _selectedIndex != previous;
	}

	public bool MoveSelection(int offset)
	{
		if (!IsEnabled)
			return false;

		int previous = _selectedIndex;
		// Wraps around both ends: with 5 options, index 0 and offset -1 give (0 - 1 + 5) % 5 = 4.
		// The scroll position is not changed here.
		_selectedIndex = (_selectedIndex + offset + _options.Length) % _options.Length;
		return _selectedIndex != previous;
	}

	public bool Scroll(PointF point, int delta)
	{
		if (!IsExpanded || delta == 0 || !DropDownBounds.Contains(point))
			return false;

		int maximumOffset = Math.Max(0, _options.Length - VisibleOptionCount);
		// Each step moves one row, whatever the size of delta; a positive delta moves toward the
		// top. Example: 10 options with 4 visible allow offsets 0 to 6. The wheel counts as
		// consumed even at either end.
		int next = Math.Clamp(_scrollOffset - Math.Sign(delta), 0, maximumOffset);
		if (next != _scrollOffset)
		{
			_scrollOffset = next;
			_hoveredIndex = GetOptionIndex(point);
		}
		return true;
	}

	public bool PointerMove(PointF point)
	{
		int next = IsExpanded && DropDownBounds.Contains(point) ? GetOptionIndex(point) : -1;
		bool changed = next != _hoveredIndex;
		_hoveredIndex = next;
		return changed;
	}

	//The option list can change at runtime; the current value stays selected when it is still offered.
	public void SetOptions(params UiComboOption<TValue>[] options)
	{
		TValue selected = Selected;
		_options = options;
		int index = Array.FindIndex(_options, option => EqualityComparer<TValue>.Default.Equals(option.Value, selected));
		// A value that is no longer offered falls back to the first option, and the list scrolls
		// back to the top.
		_selectedIndex = index < 0 ? 0 : index;
		_scrollOffset = 0;
		Collapse();
	}

	//Selects the option with the given value and scrolls it into view.
	public void SetSelected(TValue value)
	{
		int index = Array.FindIndex(_options, option => EqualityComparer<TValue>.Default.Equals(option.Value, value));
		if (index < 0)
			throw new ArgumentOutOfRangeException(nameof(value));

		_selectedIndex = index;
		EnsureSelectedVisible();
	}

	public void Draw(UiRasterizer renderer, UiTextStyle textStyle, InterfacePalette palette, Action<TValue, RectangleF>? drawContent = null)
	{
		UiWindowChrome.DrawButtonSurface(renderer, Bounds, palette, IsEnabled, false, IsFocused || IsExpanded, false);
		if (drawContent is null)
			renderer.Text(_options[_selectedIndex].Text + "  ▾", Bounds, textStyle, IsEnabled ? palette.Text : palette.MutedText);
		else
		{
			//A caller-supplied selection preview leaves room for the drop-down arrow.
			RectangleF contentBounds = Bounds;
			contentBounds.Width -= 24;
			drawContent(Selected, contentBounds);
			renderer.Text("▾", new RectangleF(Bounds.Right - 24, Bounds.Top, 24, Bounds.Height), textStyle, IsEnabled ? palette.Text : palette.MutedText);
		}
	}

	//Draw after normal form elements and text, so a neighbouring control cannot cover the open list.
	public void DrawDropDown(UiRasterizer renderer, UiTextStyle textStyle, InterfacePalette palette, Action<TValue, RectangleF>? drawContent = null)
	{
		if (!IsExpanded)
			return;

		RectangleF list = DropDownBounds;
		UiWindowChrome.DrawCompactSurface(renderer, list, palette);

		bool hasScrollBar = _options.Length > VisibleOptionCount;

		for (int visibleIndex = 0; visibleIndex < VisibleOptionCount; visibleIndex++)
		{
			int optionIndex = _scrollOffset + visibleIndex;
			RectangleF row = OptionBounds(visibleIndex);
			if (optionIndex == _selectedIndex || optionIndex == _hoveredIndex)
				UiWindowChrome.DrawButtonSurface(renderer, row, palette, true, optionIndex == _selectedIndex, optionIndex == _hoveredIndex, false);
			if (drawContent is null)
				renderer.Text(_options[optionIndex].Text, row, textStyle, palette.Text);
			else
				drawContent(_options[optionIndex].Value, row);
		}

		//The Classic long-list scrollbar uses a slim track with a rounded accent thumb.
		if (hasScrollBar)
		{
			RectangleF track = new(list.Right - 8, list.Top + 4, 4, list.Height - 8);
			// Thumb height is the visible share of the track, at least 20, and its top moves
			// across the rest of the track in proportion to the offset. Example: a track of 72
			// with 4 of 10 options visible gives 28.8, and offset 3 of 6 puts the thumb 21.6 down.
			float thumbHeight = Math.Max(20, track.Height * VisibleOptionCount / _options.Length);
			float travel = track.Height - thumbHeight;
			int scrollRange = _options.Length - VisibleOptionCount;
			RectangleF thumb = new(track.Left, track.Top + travel * _scrollOffset / scrollRange, track.Width, thumbHeight);
			renderer.FillRounded(track, track.Width / 2, palette.FieldBorder);
			renderer.FillRounded(thumb, thumb.Width / 2, palette.ButtonBorder);
		}
	}

	//The panel rectangle is owned by renderer-neutral state, while rendering supplies text and iconography.
	public IEnumerable<(TValue Value, RectangleF Bounds)> VisibleOptions()
	{
		if (!IsExpanded)
			yield break;

		for (int index = 0; index < VisibleOptionCount; index++)
			yield return (_options[_scrollOffset + index].Value, OptionBounds(index));
	}

	/// <summary>
	/// Rows are inset 2 on each side; with a scrollbar they end 12 short of the list's right edge,
	/// clearing the track placed 8 from it.
	/// </summary>
	private RectangleF OptionBounds(int visibleIndex) => new(
		DropDownBounds.Left + 2,
		DropDownBounds.Top + 2 + visibleIndex * _optionHeight,
		DropDownBounds.Width - (_options.Length > VisibleOptionCount ? 12 : 4),
		_optionHeight);

	//Losing keyboard focus must not leave a modal-looking drop-down open above later controls.
	public override void SetFocused(bool focused)
	{
		base.SetFocused(focused);
		if (!focused)
			Collapse();
	}

	/// <summary>
	/// Height holds every visible row plus 4, which is the 2-pixel padding above and below the
	/// rows.
	/// </summary>
	private RectangleF DropDownBounds => new(Bounds.Left, Bounds.Bottom + DropDownGap, Bounds.Width,
		VisibleOptionCount * _optionHeight + DropDownGap);

	private int VisibleOptionCount => Math.Min(_maximumVisibleOptions, _options.Length);

	/// <summary>
	/// Example: list top 100, row height 20, offset 3 and point Y 145 give 3 + (int)(43 / 20) = 5;
	/// points above or below the rows clamp to the first or last visible option.
	/// </summary>
	private int GetOptionIndex(PointF point) => Math.Clamp(_scrollOffset +
		(int)((point.Y - DropDownBounds.Top - 2) / _optionHeight), _scrollOffset, _scrollOffset + VisibleOptionCount - 1);

	/// <summary>
	/// Scrolls the least amount needed to show the selection. Example: 10 options, 4 visible,
	/// offset 0 and selection 7 give offset 7 - 4 + 1 = 4.
	/// </summary>
	private void EnsureSelectedVisible()
	{
		int maximumOffset = Math.Max(0, _options.Length - VisibleOptionCount);
		if (_selectedIndex < _scrollOffset)
			_scrollOffset = _selectedIndex;
		else if (_selectedIndex >= _scrollOffset + VisibleOptionCount)
			_scrollOffset = _selectedIndex - VisibleOptionCount + 1;
		_scrollOffset = Math.Clamp(_scrollOffset, 0, maximumOffset);
	}
}
