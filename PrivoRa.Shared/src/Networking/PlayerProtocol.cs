/*
 * Declares pet modes in the networking namespace. In the world namespace it declares criminality
 * levels, attack modes and fixed harvest timings.
 */
using PrivoRa.Shared.World;
using System.Buffers;
using System.Buffers.Binary;

namespace PrivoRa.Shared.Networking
{
    public enum PetMode : byte
    {
        Attack = 0,
        Assist = 1,
        Rest = 2
    }
}

namespace PrivoRa.Shared.World
{
    public enum PlayerCriminality : byte
    {
        Innocent = 0,
        Warning = 1,
        Brown = 2,
        Red = 3
    }

    public enum AttackMode : byte
    {
        Peace = 0,
        Group = 1,
        Guild = 2,
        RedBrown = 3,
        All = 4
    }

    /// <summary>
    /// Three actions of 600 ms add up to 1,800 ms. The corpse time of 900,000 ms is 15 minutes.
    /// </summary>
    public static class HarvestRules
    {
        public const int ActionMilliseconds = 600;
        public const int RequiredActions = 3;
        public const int CorpseMilliseconds = 900_000;
    }
}
