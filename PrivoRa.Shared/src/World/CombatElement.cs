/*
 * Lists combat elements as byte codes, with None at 0 as the default value.
 */
namespace PrivoRa.Shared.World;

public enum CombatElement : byte
{
    None = 0,
    Fire = 1,
    Ice = 2,
    Lightning = 3,
    Wind = 4,
    Holy = 5,
    Dark = 6,
    Phantom = 7
}
