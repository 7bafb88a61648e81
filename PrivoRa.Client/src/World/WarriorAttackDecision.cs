/*
 * Holds the figures a warrior attack choice is weighed on: expected attacks, damage, kill chances,
 * collateral return, mana cost and whether the skill can train. Separate records cover single
 * attacks, charged attacks and area casts.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal readonly record struct WarriorAttackDecision(
    MagicType Magic,
    double PrimaryExpectedAttacks,
    double PrimaryExpectedDamage,
    int PrimaryMinimumOnHitDamage,
    double PrimaryOneAttackKillChance,
    double CollateralExpectedReturn,
    double ExpectedKills,
    int AffectedTargetCount,
    int ManaCost,
    bool CanTrain);

internal readonly record struct WarriorChargeDecision(
    MagicType Magic,
    double BaselineExpectedAttacks,
    double ChargedExpectedAttacks,
    double PrimaryExpectedDamage,
    double PrimaryOneAttackKillChance,
    double CollateralExpectedReturn,
    int ManaCost,
    bool CanTrain);

/// <summary>
/// Carries the cast verdict and useful target count alongside the area-spell and physical-attack
/// figures.
/// </summary>
internal readonly record struct WarriorAreaDecision(
    bool ShouldCast,
    int UsefulTargetCount,
    WarriorAttackDecision AreaMagic,
    WarriorAttackDecision PhysicalAttack);
