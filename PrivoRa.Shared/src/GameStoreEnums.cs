/*
 * Byte-backed enums for game store request actions and the two currencies.
 */
namespace PrivoRa.Shared;

public enum GameStoreAction : byte
{
    Query,
    Buy,
    Refund,
    TestTopUp
}

public enum GameStoreCurrency : byte
{
    GameGold,
    HuntGold
}
