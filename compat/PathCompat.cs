// Compatibility for netstandard2.0 and net48, which lack Path.IsPathFullyQualified: on Windows a
// path is fully qualified when it starts with a drive and a separator or with two separators (UNC
// and device paths); elsewhere when it starts with the separator.
namespace System.IO;

internal static class PathCompat
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1])
                    || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]);
    }

    private static bool IsSeparator(char value) => value is '\\' or '/';
}
