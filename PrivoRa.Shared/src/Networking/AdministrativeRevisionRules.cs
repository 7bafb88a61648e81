/*
 * Accepts a delta only when its revision is exactly one past a non-negative base: base 5 allows
 * revision 6 alone.
 */
using System.IO;

namespace PrivoRa.Shared.Networking
{
    internal static class AdministrativeRevisionRules
    {
        public static void ValidateDelta(long baseRevision, long revision)
        {
            if (baseRevision < 0 || revision != baseRevision + 1)
                throw new InvalidDataException("The administrative delta revision is invalid.");
        }
    }
}
