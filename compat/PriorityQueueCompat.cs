// Compatibility for net48, which lacks PriorityQueue<TElement, TPriority>: a binary min-heap with
// the members the client calls (Enqueue, TryDequeue).
namespace System.Collections.Generic;

internal sealed class PriorityQueue<TElement, TPriority>
{
    /// <summary>
    /// The children of entry i sit at 2i+1 and 2i+2 and its parent at (i-1)/2, so entry 0 always
    /// has a lowest priority.
    /// </summary>
    private readonly List<(TElement Element, TPriority Priority)> _heap = [];
    private readonly IComparer<TPriority> _comparer = Comparer<TPriority>.Default;

    public void Enqueue(TElement element, TPriority priority)
    {
        _heap.Add((element, priority));
        var child = _heap.Count - 1;

        while (child > 0)
        {
            var parent = (child - 1) / 2;
            // Sifting up stops at an equal priority, so entries with the same priority come out in
            // no guaranteed order.
            if (_comparer.Compare(_heap[child].Priority, _heap[parent].Priority) >= 0)
                break;

            (_heap[child], _heap[parent]) = (_heap[parent], _heap[child]);
            child = parent;
        }
    }

    public bool TryDequeue(out TElement element, out TPriority priority)
    {
        if (_heap.Count == 0)
        {
            element = default!;
            priority = default!;
            return false;
        }

        (element, priority) = _heap[0];
        var last = _heap.Count - 1;
        // The last entry moves to the root so that the list stays gapless; with a single entry it
        // overwrites itself and the list empties.
        _heap[0] = _heap[last];
        _heap.RemoveAt(last);

        var parent = 0;
        while (true)
        {
            var smallest = parent;
            // Sifting down swaps with the smaller child until neither child is smaller; children
            // past Count are skipped.
            foreach (var child in new[] { parent * 2 + 1, parent * 2 + 2 })
            {
                if (child < _heap.Count && _comparer.Compare(_heap[child].Priority, _heap[smallest].Priority) < 0)
                    smallest = child;
            }

            if (smallest == parent)
                return true;

            (_heap[parent], _heap[smallest]) = (_heap[smallest], _heap[parent]);
            parent = smallest;
        }
    }
}
