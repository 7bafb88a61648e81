/*
 * Checks CombatRules: which attack modes allow attacking player targets and controlled targets,
 * and how the player attack interval responds to its two inputs within a lower and an upper bound.
 */
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Xunit;

namespace PrivoRa.Tests.Shared;

public sealed class CombatRulesTests
{
    [Fact]
    public void AttackModes_SpareTheirOwnSide_AndPetsFollowTheirOwner()
    {
        // Peace, Group and RedBrown refuse these player targets, while Guild and All allow theirs.
        Assert.False(CombatRules.CanAttackPlayerTarget(AttackMode.Peace, false, false, true));
        Assert.False(CombatRules.CanAttackPlayerTarget(AttackMode.Group, true, false, true));
        Assert.True(CombatRules.CanAttackPlayerTarget(AttackMode.Guild, true, false, false));
        Assert.False(CombatRules.CanAttackPlayerTarget(AttackMode.RedBrown, false, false, false));
        Assert.True(CombatRules.CanAttackPlayerTarget(AttackMode.All, true, true, false));
        Assert.False(CombatRules.CanAttackControlledTarget(AttackMode.All, true, false, false, false));
        Assert.True(CombatRules.CanAttackControlledTarget(AttackMode.RedBrown, false, false, false, true));
    }

    [Fact]
    public void AttackInterval_ShrinksWithSpeedAndFury_WithinItsBounds()
    {
        Assert.Equal(CombatRules.BaseAttackIntervalMilliseconds, CombatRules.GetPlayerAttackInterval(0, 0));
        // An input of 4 gives 1120 ms, and 980 ms once the second input is 1.
        Assert.Equal(1120, CombatRules.GetPlayerAttackInterval(4, 0));
        Assert.Equal(980, CombatRules.GetPlayerAttackInterval(4, 1));
        // Large inputs stop at the minimum interval.
        Assert.Equal(CombatRules.MinimumAttackIntervalMilliseconds, CombatRules.GetPlayerAttackInterval(100, 5));
        // A strongly negative input stops at twice the base interval.
        Assert.Equal(2 * CombatRules.BaseAttackIntervalMilliseconds, CombatRules.GetPlayerAttackInterval(-100, 0));
    }
}
