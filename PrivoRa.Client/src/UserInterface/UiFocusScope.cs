using System;

namespace PrivoRa.Client.UserInterface;

//Immediate-mode forms rebuild the same focusable child at the same index every request.
internal sealed class UiFocusScope
{
	public int Index { get; private set; } = -1;
	private UiFocusableNode? Node { get; set; }

	//Returns true when the focus owner changed.
	public bool Set(int index, UiFocusableNode? node)
	{
		// The same node at the same index is a no-op, so rebuilding each request does not refire
		// focus changes.
		if (Index == index && ReferenceEquals(Node, node))
			return false;

		Node?.SetFocused(false);
		Index = index;
		Node = node;
		Node?.SetFocused(true);
		return true;
	}

	//Wrap from the final interactive control to the first one, and back again for Shift+Tab.
	public int GetNextIndex(int count, bool reverse)
	{
		if (Index >= 0)
			return (Index + (reverse ? -1 : 1) + count) % count;

		return reverse ? count - 1 : 0;
	}
}
