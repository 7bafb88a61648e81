/*
 * Lists the content languages as a byte-backed enum, English being zero.
 */
namespace PrivoRa.Shared;

public enum ContentLanguage : byte
{
    English,
    Japanese,
    SimplifiedChinese,
    Arabic,
    Greek
}
