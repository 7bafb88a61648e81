// Compatibility for net48, which lacks Array.Clear(array) and Array.Fill.
namespace System;

internal static class ArrayCompat
{
    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);

        public static void Fill<T>(T[] array, T value, int startIndex, int count)
        {
            // Count 0 writes nothing; with Clear above, this covers the two forms of these calls
            // that the client uses.
            for (var i = startIndex; i < startIndex + count; i++)
                array[i] = value;
        }
    }
}
