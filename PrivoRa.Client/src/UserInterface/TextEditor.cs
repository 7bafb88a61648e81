/*
 * Keeps a string, a caret and a selection anchor, and applies edit and caret-movement requests to
 * them. The selection spans from the anchor to the caret in either order. Edits replace or remove
 * the selection first, then collapse it by setting the anchor to the caret. Single steps follow
 * text-element boundaries, so a letter with its combining marks moves and deletes as one unit.
 */
using System;
using System.Globalization;

namespace PrivoRa.Client.UserInterface;

//Shared, non-retained editing core for request-driven UI text fields.
internal sealed class TextEditor
{
	public string Text { get; private set; } = string.Empty;
	public int Caret { get; private set; }
	/// <summary>
	/// Fixed end of the selection; equal to Caret when nothing is selected.
	/// </summary>
	private int _anchor;

	public int SelectionStart => Math.Min(_anchor, Caret);
	public int SelectionLength => Math.Abs(_anchor - Caret);
	public string SelectedText => Text.Substring(SelectionStart, SelectionLength);

	public void SetText(string value)
	{
		Text = value;
		Caret = value.Length;
		_anchor = Caret;
	}

	public void Insert(string value)
	{
		int start = SelectionStart;
		Text = Text[..start] + value + Text[(start + SelectionLength)..];
		Caret = start + value.Length;
		_anchor = Caret;
	}

	public void DeleteBackward()
	{
		if (SelectionLength > 0)
		{
			DeleteSelection();
			return;
		}

		int start = PreviousBoundary(Caret);
		Text = Text[..start] + Text[Caret..];
		Caret = start;
		_anchor = start;
	}

	public void DeleteForward()
	{
		if (SelectionLength > 0)
		{
			DeleteSelection();
			return;
		}

		int end = NextBoundary(Caret);
		Text = Text[..Caret] + Text[end..];
		_anchor = Caret;
	}

	public void MovePrevious(bool extendSelection)
		=> MoveCaret(PreviousBoundary(Caret), extendSelection);

	public void MoveNext(bool extendSelection)
		=> MoveCaret(NextBoundary(Caret), extendSelection);

	public void MoveToStart(bool extendSelection) => MoveCaret(0, extendSelection);
	public void MoveToEnd(bool extendSelection) => MoveCaret(Text.Length, extendSelection);

	public void MoveCaret(int position, bool extendSelection)
	{
		Caret = position;
		if (!extendSelection)
			_anchor = position;
	}

	public void SelectAll()
	{
		_anchor = 0;
		Caret = Text.Length;
	}

	public void ClearSelection() => _anchor = Caret;

	private void DeleteSelection()
	{
		int start = SelectionStart;
		Text = Text[..start] + Text[(start + SelectionLength)..];
		Caret = start;
		_anchor = start;
	}

	/// <summary>
	/// Returns the start of the last text element before position, or 0 if there is none. Example:
	/// for "e" plus a combining accent then "x", the boundaries are 0 and 2, so from 2 the result
	/// is 0 and both accent characters are stepped over together.
	/// </summary>
	private int PreviousBoundary(int position)
	{
		int[] boundaries = StringInfo.ParseCombiningCharacters(Text);
		for (int i = boundaries.Length - 1; i >= 0; i--)
		{
			if (boundaries[i] < position)
				return boundaries[i];
		}
		return 0;
	}

	private int NextBoundary(int position)
	{
		int[] boundaries = StringInfo.ParseCombiningCharacters(Text);
		foreach (int boundary in boundaries)
		{
			if (boundary > position)
				return boundary;
		}
		return Text.Length;
	}
}
