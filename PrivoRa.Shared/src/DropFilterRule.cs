/*
 * Byte-backed choice between accepting all drops, special drops only, or rejecting.
 */
namespace PrivoRa.Shared;

public enum DropFilterRule : byte
{
    AcceptAll,
    SpecialOnly,
    Reject
}
