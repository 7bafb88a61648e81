/*
 * Unit tests for the client's automatic-combat selectors. Each one is built directly from the
 * World helpers (User, Monster, Magic, Grid, T0), with no server involved. They check how the
 * Warrior, Assassin, Wizard, Taoist, push-damage and player-versus-player selectors weigh
 * candidates: the attacks or casts needed to kill, splash targets, mana, range and reach, and the
 * order used to break ties. Monsters are placed as (id, x, y), and facing Up points toward a
 * smaller y. Each test builds its own objects and only reads the selector's decision.
 */
using System.Drawing;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Xunit;
using static PrivoRa.Tests.Client.World.World;

namespace PrivoRa.Tests.Client.World;

public sealed class WarriorAutoPlayTests
{
    private static readonly MagicWindowEntry Slaying = Magic(MagicType.Mir2Slaying, 1, 5, 5, mana: 0);
    private static readonly MagicWindowEntry HalfMoon = Magic(MagicType.Mir2HalfMoon, 2, 50, 50, mana: 3);
    /// <summary>
    /// Slaying costs no mana, while Half Moon and Flaming Sword cost 3 each, more than the mana-2
    /// user further down can pay.
    /// </summary>
    private static readonly MagicWindowEntry Flaming = Magic(MagicType.Mir2FlamingSword, 3, 200, 200, mana: 3);

    /// <summary>
    /// Gives the selector all three skills with the listed ones active, then asks for a decision
    /// facing Up with retained as the current target.
    /// </summary>
    private static WarriorAttackDecision Select(UserObject user, MonsterObject retained, MonsterObject[] targets,
        params MagicType[] active) =>
        new WarriorAutoPlaySelector(user, CombatElement.None, T0, targets, _ => true, [Slaying, HalfMoon, Flaming],
            new HashSet<MagicType>(active)).Select(MapDirection.Up, retained);

    [Fact]
    public void Select_KeepsTheLearnedBaseline_UnlessASplashSkillReachesASecondTarget()
    {
        var user = User(CharacterClass.Warrior, stats: "MinDC=10;MaxDC=10;Accuracy=1");
        var front = Monster(10, 5, 4);
        var side = Monster(11, 6, 4);

        Assert.Equal(MagicType.Mir2Slaying, Select(user, front, [front], MagicType.Mir2Slaying).Magic);

        // Adding the monster at (6,4), beside the front one at (5,4), switches the choice to Half
        // Moon, which reaches both and expects a positive return from the second.
        var splash = Select(user, front, [front, side], MagicType.Mir2Slaying);
        Assert.Equal(MagicType.Mir2HalfMoon, splash.Magic);
        Assert.Equal(2, splash.AffectedTargetCount);
        Assert.True(splash.CollateralExpectedReturn > 0);

        // Short of mana the splash is not an option; an armed charge overrides every choice.
        Assert.Equal(MagicType.Mir2Slaying, Select(User(CharacterClass.Warrior, stats: "MinDC=10;MaxDC=10;Accuracy=1", mana: 2),
            front, [front, side], MagicType.Mir2Slaying).Magic);
        Assert.Equal(MagicType.Mir2FlamingSword, Select(user, front, [front, side], MagicType.Mir2Slaying, MagicType.Mir2FlamingSword).Magic);
    }

    [Fact]
    public void Select_CountsTheAttacksToKill_FromHitChanceAndHealth()
    {
        var user = User(CharacterClass.Warrior, stats: "MinDC=10;MaxDC=10;Accuracy=1");
        var dodging = Monster(10, 5, 4, health: 20, stats: "Agility=2");

        var plain = Select(user, dodging, [dodging]);

        Assert.Equal(MagicType.None, plain.Magic);
        // Two hits of 10 at a half chance each: 4 attacks, and a little more for regeneration.
        Assert.InRange(plain.PrimaryExpectedAttacks, 4, 4.2);
        Assert.Equal(10, plain.PrimaryMinimumOnHitDamage);
        // No single attack can kill, because the minimum hit of 10 is below the health of 20.
        Assert.Equal(0, plain.PrimaryOneAttackKillChance);
    }

    [Fact]
    public void SelectMir3Assassin_ScalesFlameSplashOnASideTargetByItsPowerOnce()
    {
        var user = User(CharacterClass.Assassin, stats: "MinDC=10;MaxDC=10;Accuracy=1", profile: MirProfile.Mir3);
        var front = Monster(10, 5, 4);
        // Flame Splash at 50% hits the side target for 5, exactly its health.
        var side = Monster(11, 6, 5, health: 5);
        var selector = new WarriorAutoPlaySelector(user, CombatElement.None, T0, [front, side], _ => true,
            [Magic(MagicType.Mir3FlameSplash, 4, 50, 50, mana: 3)], new HashSet<MagicType>());

        selector.SelectMir3Assassin(MapDirection.Up, front);

        // An expected kill count of exactly 1 means the side target dies for certain. Scaling by
        // 50% twice would give 2.5 damage, short of its 5 health.
        Assert.Equal(1, selector.EvaluatedCandidates.Single(candidate => candidate.Magic == MagicType.Mir3FlameSplash).ExpectedKills, 6);
    }
}

public sealed class AssassinAutoPlayTests
{
    /// <summary>
    /// Double Slash with four DamagePercent values, all 100.
    /// </summary>
    private static readonly MagicWindowEntry Fencing = Magic(MagicType.Mir2DoubleSlash, 1, mana: 3, parameters: "DamagePercent=100,100,100,100");

    [Fact]
    public void SelectPhysical_DropsTheDoubleStrike_WhenThePlainMinimumAlreadyKills()
    {
        var user = User(CharacterClass.Assassin, stats: "MinDC=10;MaxDC=10;Accuracy=1");

        // With MinDC and MaxDC both 10, health 10 dies to one plain hit, so the double strike is
        // dropped; health 15 still needs it.
        WarriorAttackDecision Select(int health)
        {
            var target = Monster(10, 5, 4, health: health, stats: "Agility=2");
            return new AssassinAutoPlaySelector(user, CombatElement.None, CombatElement.None, T0, [target], _ => true, [Fencing],
                new HashSet<MagicType>(), _ => true).SelectPhysical(MapDirection.Up, target);
        }

        Assert.Equal(MagicType.Mir2DoubleSlash, Select(15).Magic);
        Assert.Equal(MagicType.None, Select(10).Magic);
    }

    [Fact]
    public void GetFootprint_PoisonSwordCoversTheFiveCellArcInFront()
    {
        var arc = AssassinAutoPlaySelector.GetFootprint(new Point(5, 5), MapDirection.Up, MagicType.Mir2PoisonSword);

        // From (5,5) facing Up, the side cell (4,5) is in the arc, while (6,6), diagonally behind,
        // is not.
        Assert.Contains(new Point(4, 5), arc);
        Assert.DoesNotContain(new Point(6, 6), arc);
    }
}

public sealed class WizardAutoPlayTests
{
    private static readonly MapData Open = Grid(Enumerable.Repeat("....................", 20).ToArray());
    private static readonly MagicWindowEntry FireBall = Magic(MagicType.Mir2FireBall, 1, 20, 20, mana: 5);
    private static readonly MagicWindowEntry GreatFireBall = Magic(MagicType.Mir2GreatFireBall, 2, 40, 40, mana: 20);
    private static readonly MagicWindowEntry FireBang = Magic(MagicType.Mir2FireBang, 3, 20, 20, mana: 10);

    /// <summary>
    /// The location lookup always reports that there is no location, and the other callbacks are
    /// fixed, so only the spells, the user and the targets vary.
    /// </summary>
    private static WizardAutoPlaySelector Selector(UserObject user, params MonsterObject[] targets) =>
        new(user, CombatElement.None, T0, targets, _ => true, (MonsterObject _, out Point location) =>
        {
            location = default;
            return false;
        }, Open, _ => false, (_, _) => true);

    [Fact]
    public void SelectBestDamage_TakesTheSpellThatKillsInFewerCasts_ThenTheCheaperOne()
    {
        var user = User();
        var tough = Monster(10, 8, 5, health: 100);
        var weak = Monster(11, 8, 5, health: 20);

        // Against health 100, Great Fire Ball wins on casts. Against health 20, Fire Ball already
        // needs only one cast, so the tie goes to the cheaper spell (mana 5 against 20), aimed at
        // monster 11.
        Assert.Equal(MagicType.Mir2GreatFireBall, Selector(user, tough).SelectBestDamage([FireBall, GreatFireBall], tough, out _)!.Value.Entry.Definition.Type);
        var decision = Selector(user, weak).SelectBestDamage([FireBall, GreatFireBall], weak, out _)!.Value;
        Assert.Equal((MagicType.Mir2FireBall, 1d, 11L), (decision.Entry.Definition.Type, decision.PrimaryExpectedCasts, decision.TargetObjectId));
    }

    [Fact]
    public void SelectBestDamage_PrefersAnAreaThatAlsoHitsANeighbour_AndIgnoresTargetsOutOfRange()
    {
        var user = User();
        var target = Monster(10, 8, 5, health: 20);
        var neighbour = Monster(11, 9, 5, health: 20);

        // Fire Bang hits both the target at (8,5) and the neighbour at (9,5), so it beats the
        // single-target Fire Ball.
        var area = Selector(user, target, neighbour).SelectBestDamage([FireBall, FireBang], target, out _)!.Value;
        Assert.Equal(MagicType.Mir2FireBang, area.Entry.Definition.Type);
        Assert.Equal(2, area.AffectedTargetCount);
        Assert.True(area.IncludesRetainedTarget);

        var far = Monster(12, 16, 5, health: 20);
        // A target at (16,5) is out of range of both spells: there is no decision and no immediate
        // fallback either.
        Assert.Null(Selector(user, far).SelectBestDamage([FireBall, GreatFireBall], far, out var immediate));
        Assert.Null(immediate);
    }

    [Fact]
    public void CanAcquireTarget_FollowsEachSpellsRangeAndLine()
    {
        var user = User();
        var target = Monster(10, 9, 8, health: 20);
        var lightning = Magic(MagicType.Mir2Lightning, 4);

        // Fire Ball reaches the target at (9,8) from (0,8), nine cells along the row, but not from
        // (0,19), which is nine across and eleven down.
        Assert.True(WizardAutoPlaySelector.CanAcquireTargetFrom(FireBall, user, target, new Point(0, 8)));
        Assert.False(WizardAutoPlaySelector.CanAcquireTargetFrom(FireBall, user, target, new Point(0, 19)));
        // From (3,2) the target lies on an exact diagonal, six across and six down. From (3,3) it
        // is six across and five down, off every straight line, so Lightning cannot reach it.
        Assert.True(WizardAutoPlaySelector.CanAcquireTargetFrom(lightning, user, target, new Point(3, 2)));
        Assert.False(WizardAutoPlaySelector.CanAcquireTargetFrom(lightning, user, target, new Point(3, 3)));
        // A Fire Ball with AutoUse switched off is refused, even from a cell that works otherwise.
        Assert.False(WizardAutoPlaySelector.CanAcquireTargetFrom(FireBall with { Learned = FireBall.Learned!.Value with { AutoUse = false } },
            user, target, new Point(0, 8)));
    }
}

public sealed class TaoistAutoPlayTests
{
    /// <summary>
    /// The magic's own enum value is used as the entry id, and the location and direction are
    /// fixed, so only the ranking fields differ between candidates.
    /// </summary>
    private static TaoistActionCandidate Candidate(MagicType magic, long target = 1, int preventDeath = 0, double preserved = 0,
        bool canTrain = false, int cost = 5) =>
        new(Magic(magic, (long)magic), target, new Point(1, 1), MapDirection.Up, preventDeath, 0, preserved, 0, 0, 0, 0, cost, "", canTrain);

    [Fact]
    public void Select_RanksSavingALifeFirst_ThenHealth_ThenTraining_ThenCost_ThenTheLowestMagicAndTarget()
    {
        var selector = new TaoistAutoPlaySelector();
        TaoistActionCandidate? Best(params TaoistActionCandidate[] candidates) => selector.Select(candidates);

        // Each pair differs in only one ranking key, so a key placed in the wrong order would show
        // up in a single assertion.
        Assert.Equal(1, Best(Candidate(MagicType.Mir2Healing, preserved: 90), Candidate(MagicType.Mir2SoulFireBall, preventDeath: 1))!.Value.PreventPlayerDeath);
        Assert.Equal(40, Best(Candidate(MagicType.Mir2Healing, preserved: 20), Candidate(MagicType.Mir2Healing, preserved: 40))!.Value.ExpectedHealthPreserved);
        Assert.True(Best(Candidate(MagicType.Mir2Healing, cost: 1), Candidate(MagicType.Mir2Healing, canTrain: true, cost: 9))!.Value.CanTrain);
        Assert.Equal(1, Best(Candidate(MagicType.Mir2Healing, cost: 9), Candidate(MagicType.Mir2Healing, cost: 1))!.Value.ResourceCost);

        // The lower enum value wins the magic tie, and the test works out which of the two values
        // that is instead of assuming it.
        var lower = MagicType.Mir2Healing < MagicType.Mir2SoulFireBall ? MagicType.Mir2Healing : MagicType.Mir2SoulFireBall;
        Assert.Equal(lower, Best(Candidate(MagicType.Mir2SoulFireBall), Candidate(MagicType.Mir2Healing))!.Value.Entry.Definition.Type);
        Assert.Equal(2, Best(Candidate(MagicType.Mir2Healing, target: 3), Candidate(MagicType.Mir2Healing, target: 2))!.Value.TargetObjectId);
        // With no candidates, the result is null.
        Assert.Null(Best());
    }
}

public sealed class PushDamageAutoPlayTests
{
    private static readonly MagicWindowEntry Repulsion = Magic(MagicType.Mir2Repulsion, 1, mana: 5,
        parameters: "SuccessChanceNumerator=8,8,8,8;SuccessChanceDenominator=16,16,16,16;PushDistance=2,2,2,2;DistanceVariance=2,2,2,2");

    private static PushDamageDecision? Select(UserObject user, MonsterObject target, Dictionary<Point, int> routes, Func<Point, bool>? isAvailable = null) =>
        PushDamageAutoPlaySelector.Select(user, target, Repulsion, routes, isAvailable ?? (_ => true), 5);

    [Fact]
    public void Select_StandsWhereTheRouteIsShortest_AndScoresTheTilesTheTargetCanBePushed()
    {
        var user = User(level: 10, location: new Point(5, 7));
        var target = Monster(10, 5, 5, level: 10);
        // Standing below pushes it up, standing left pushes it right.
        var routes = new Dictionary<Point, int> { [new(5, 6)] = 1, [new(4, 5)] = 3 };

        var below = Select(user, target, routes)!.Value;
        // A route of one step from below beats three steps from the left.
        Assert.Equal((new Point(5, 6), MapDirection.Up, 1), (below.Origin, below.Direction, below.RouteSteps));
        // Pushes of 2 or 3 tiles at an even chance: (2 + 3) * 0.5 / 2.
        Assert.Equal(1.25, below.ExpectedDamage, 6);

        // Only one free tile above it: equal routes are then decided by the tiles left open.
        routes[new(4, 5)] = 1;
        var right = Select(user, target, routes, cell => cell != new Point(5, 3))!.Value;
        Assert.Equal((new Point(4, 5), MapDirection.Right), (right.Origin, right.Direction));

        // With the first tile blocked in both push directions, (5,4) above and (6,5) to the right,
        // neither origin can push, so there is no decision.
        Assert.Null(Select(user, target, routes, cell => cell != new Point(5, 4) && cell != new Point(6, 5)));
    }

    [Fact]
    public void Select_RefusesUnpushableStrongerOrOwnedTargets_AndTheWrongClassesSkill()
    {
        var user = User(level: 10, location: new Point(5, 6));
        var routes = new Dictionary<Point, int> { [new(5, 6)] = 0 };

        // A target at the user's level 10 is accepted, and one at level 11 is refused. CannotPush,
        // an owner, a Warrior user, and 4 mana against Repulsion's cost of 5 each give null.
        Assert.NotNull(Select(user, Monster(10, 5, 5, level: 10), routes));
        Assert.Null(Select(user, Monster(10, 5, 5, level: 11), routes));
        Assert.Null(Select(user, Monster(10, 5, 5, flags: MonsterFlags.CannotPush), routes));
        Assert.Null(Select(user, Monster(10, 5, 5, ownerObjectId: 7), routes));
        Assert.Null(Select(User(CharacterClass.Warrior, level: 10, location: new Point(5, 6)), Monster(10, 5, 5), routes));
        Assert.Null(Select(User(level: 10, location: new Point(5, 6), mana: 4), Monster(10, 5, 5), routes));
    }
}

public sealed class PlayerAutoPlayTests
{
    private static readonly MagicWindowEntry FireBall = Magic(MagicType.Mir2FireBall, 1, 20, 20);
    private static readonly MagicWindowEntry FireBang = Magic(MagicType.Mir2FireBang, 2, 15, 15);

    /// <summary>
    /// A remote Warrior named Rival at (x,y), with the remaining spawn fields zero or empty and a
    /// callback that does nothing.
    /// </summary>
    private static RemotePlayerObject Opponent(long id, int x, int y) =>
        new(new PlayerSpawnMessage(id, "Rival", MirProfile.Mir2, CharacterClass.Warrior, CharacterGender.Male, 0, 0, 0, 0, 0, 0, 0, -1, 0,
                x, y, MapDirection.Down, false, default, "", false),
            Silent(), (_, _) => { });

    [Fact]
    public void SelectDamageMagic_WeighsPowerByTheOpponentsItHits()
    {
        var user = User();
        var target = Opponent(10, 8, 5);
        var beside = Opponent(11, 9, 5);

        MagicType? Best(IReadOnlyList<RemotePlayerObject> opponents, Func<MagicWindowEntry, bool>? canUse = null) =>
            PlayerAutoPlaySelector.SelectDamageMagic(user, target, opponents, [FireBall, FireBang], canUse ?? (_ => true))?.Definition.Type;

        // Fire Ball wins against a lone target. A second opponent at (9,5) makes Fire Bang's two
        // hits outweigh it, and ruling Fire Ball out through canUse also leaves Fire Bang.
        Assert.Equal(MagicType.Mir2FireBall, Best([target]));
        Assert.Equal(MagicType.Mir2FireBang, Best([target, beside]));
        Assert.Equal(MagicType.Mir2FireBang, Best([target], entry => entry.Definition.Type != MagicType.Mir2FireBall));

        var far = Opponent(12, 16, 5);
        // An opponent at (16,5) is out of reach of both spells, so no magic is chosen.
        Assert.Null(PlayerAutoPlaySelector.SelectDamageMagic(user, far, [far], [FireBall, FireBang], _ => true));
    }
}
