/*
 * Checks the client's prediction and timing for its own player and for remote objects, using the
 * World helpers for a user, a monster, a grid and times built from T0 and Ms. Magic tests cast
 * through TryCastMagic and answer with a result echoing the request, then read the shared
 * interval, each magic's own cooldown and CanAct at chosen instants. Movement tests step the user
 * on an open grid and advance it with Update at 100 ms frames or elapsed time. Remote tests queue
 * ObjectMovementMessages on a monster and trace how the queue is played, hurried or dropped.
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

public sealed class UserMagicTimingTests
{
    /// <summary>
    /// Asserts the cast is accepted locally and returns the request the client would send.
    /// </summary>
    private static MagicCastRequestMessage Cast(UserObject user, MagicType magic, int cooldown, long at)
    {
        Assert.True(user.TryCastMagic(magic, 3, cooldown, 2, new Point(8, 5), MapDirection.Right, at, out var request));
        return request;
    }

    /// <summary>
    /// The result echoes the request's sequence and magic with the user's current place, since a
    /// result that does not match is rejected.
    /// </summary>
    private static void Answer(UserObject user, MagicCastRequestMessage request, long at,
        MagicCastResult result = MagicCastResult.Accepted, int cooldownRemaining = 0) =>
        user.Apply(new MagicCastResultMessage(request.Sequence, result, request.Magic, user.Location.X, user.Location.Y,
            user.Direction, 0, cooldownRemaining), at);

    [Fact]
    public void Cast_HoldsEveryCastForOneAction_AndItsOwnMagicForItsCooldown()
    {
        var user = User();
        var request = Cast(user, MagicType.Mir2FireBall, 2000, T0);

        // One action at a time: the next cast waits for the server's answer.
        Assert.False(user.TryCastMagic(MagicType.Mir2ThunderBolt, 3, 0, 2, new Point(8, 5), MapDirection.Right, T0 + Ms(700), out _));
        Answer(user, request, T0 + Ms(100));

        // After the answer, a shared 600 ms interval from T0 holds every magic and every action
        // until 599 ms.
        Assert.True(user.IsMagicOnCooldown(MagicType.Mir2ThunderBolt, T0 + Ms(599)));
        Assert.False(user.CanAct(T0 + Ms(599)));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2ThunderBolt, T0 + Ms(600)));
        Assert.True(user.IsMagicOnCooldown(MagicType.Mir2FireBall, T0 + Ms(600)));
        // FireBall's own 2000 ms cooldown from T0 leaves 1400 at 600 ms, while the shared part is
        // already 0.
        Assert.Equal(new UserObject.MagicCooldownRemaining(0, 1400), user.GetMagicCooldownRemaining(MagicType.Mir2FireBall, T0 + Ms(600)));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2FireBall, T0 + Ms(2000)));

        var next = Cast(user, MagicType.Mir2ThunderBolt, 0, T0 + Ms(600));
        // The refused attempt took no sequence number, so the second cast sent is number 2.
        Assert.Equal(2, next.Sequence);
    }

    [Fact]
    public void ChargesAndToggles_SkipTheSharedInterval_AndChargeResultsSetTheirOwnCooldown()
    {
        var user = User(CharacterClass.Warrior);
        Answer(user, Cast(user, MagicType.Mir2FireBall, 0, T0), T0);

        // The shared interval still holds ThunderBolt at 300 ms, but FlamingSword and HalfMoon are
        // not held by it.
        Assert.True(user.IsMagicOnCooldown(MagicType.Mir2ThunderBolt, T0 + Ms(300)));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2FlamingSword, T0 + Ms(300)));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2HalfMoon, T0 + Ms(300)));

        // An accepted charge sets its own cooldown from the answer's time: 300 plus 5000 gives
        // 5300.
        user.Apply(new MagicChargeResultMessage(1, MagicChargeResult.Accepted, MagicType.Mir2FlamingSword, 5000), T0 + Ms(300));
        Assert.True(user.IsMagicOnCooldown(MagicType.Mir2FlamingSword, T0 + Ms(5299)));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2FlamingSword, T0 + Ms(5300)));

        // OnCooldown and Unavailable charge results start no cooldown, even with 9000 in the
        // message.
        user.Apply(new MagicChargeResultMessage(2, MagicChargeResult.OnCooldown, MagicType.Mir2FlamingSword, 0), T0 + Ms(400));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2FlamingSword, T0 + Ms(400)));
        user.Apply(new MagicChargeResultMessage(3, MagicChargeResult.Unavailable, MagicType.Mir2FlamingSword, 9000), T0 + Ms(400));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2FlamingSword, T0 + Ms(400)));
    }

    [Fact]
    public void CelestialLight_StartsNoCooldownWhenCast()
    {
        var user = User(CharacterClass.Taoist, profile: MirProfile.Mir3);
        Answer(user, Cast(user, MagicType.Mir3CelestialLight, 60000, T0), T0);

        // The 60000 ms cooldown is not started, and by 600 ms the shared interval is over too.
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir3CelestialLight, T0 + Ms(600)));
    }

    [Fact]
    public void RejectedCast_FreesTheBodyAtOnce_TakesTheServersCooldown_OrDropsThePredictedOne()
    {
        var user = User();
        // Rejected at 50 ms with 5000 ms remaining, FireBall is held until 5050 and the shared
        // interval is dropped.
        Answer(user, Cast(user, MagicType.Mir2FireBall, 2000, T0), T0 + Ms(50), MagicCastResult.OnCooldown, 5000);

        Assert.True(user.CanAct(T0 + Ms(50)));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2ThunderBolt, T0 + Ms(50)));
        Assert.True(user.IsMagicOnCooldown(MagicType.Mir2FireBall, T0 + Ms(5049)));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2FireBall, T0 + Ms(5050)));

        // An InsufficientMana rejection drops the 3000 ms cooldown the cast predicted.
        Answer(user, Cast(user, MagicType.Mir2ThunderBolt, 3000, T0 + Ms(100)), T0 + Ms(150), MagicCastResult.InsufficientMana);
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2ThunderBolt, T0 + Ms(150)));
    }

    [Fact]
    public void Attack_WaitsForItsIntervalFixedAtTheSwing_AndOnlyASpellThatEndsBeforeItFits()
    {
        var user = User(CharacterClass.Warrior);
        user.ActivateFury(T0, 5000, 1);
        Assert.True(user.TryAttack(MapDirection.Up, MagicType.None, 2, T0, out var request));
        user.Apply(new AttackResultMessage(request.Sequence, AttackResult.Accepted, 5, 5, MapDirection.Up, CombatElement.None,
            MagicType.None, false), T0);

        // Fury takes a tenth off the 1400 ms swing.
        Assert.True(user.CanAct(T0 + Ms(600)));
        // The swing's interval is 1260 ms, fixed with fury active at T0.
        Assert.False(user.CanAttack(T0 + Ms(1259)));
        Assert.True(user.CanAttack(T0 + Ms(1260)));
        // Taking the cast to last 600 ms as above, a cast at 600 ends at 1200, before 1260; one at
        // 700 would end at 1300.
        Assert.True(user.CanFitMagicBeforeAttack(MagicType.Mir2FireBall, 3, T0 + Ms(600)));
        Assert.False(user.CanFitMagicBeforeAttack(MagicType.Mir2FireBall, 3, T0 + Ms(700)));
        // At 5000 ms the fury has run out, so the current interval is back to 1400.
        Assert.Equal(1400, user.GetCurrentAttackIntervalMilliseconds(T0 + Ms(5000)));
    }

    [Fact]
    public void Death_HoldsEveryActionUntilRelocation_WhichClearsEveryPrediction()
    {
        var user = User();
        Answer(user, Cast(user, MagicType.Mir2FireBall, 5000, T0), T0);
        var death = new ObjectCombatActionMessage(1, MapDirection.Down, ObjectCombatAction.Die, CombatElement.None, new MovementPoint(5, 5));

        // A death message while the user still has health is rejected; health is set to 0 first.
        Assert.Throws<InvalidDataException>(() => user.Apply(death, T0 + Ms(100)));
        user.ApplyVitals(0, 100, 0, 100, T0 + Ms(100));
        user.Apply(death, T0 + Ms(100));

        // Death blocks acting indefinitely without any timer: the shared cooldown remaining is 0
        // while magic still reads as held.
        Assert.False(user.CanAct(T0 + Ms(60000)));
        Assert.True(user.IsMagicOnCooldown(MagicType.Mir2ThunderBolt, T0 + Ms(60000)));
        Assert.Equal(0, user.GetMagicCooldownRemaining(MagicType.Mir2ThunderBolt, T0 + Ms(100)).SharedMilliseconds);

        user.ApplyVitals(100, 100, 100, 100, T0 + Ms(200));
        // Relocating alive clears death and the predicted FireBall cooldown, and leaves the user
        // standing on the new tile.
        user.Relocate(new Point(9, 9), MapDirection.Up, T0 + Ms(200), reviving: false, remainingDead: false);
        Assert.True(user.CanAct(T0 + Ms(200)));
        Assert.False(user.IsMagicOnCooldown(MagicType.Mir2FireBall, T0 + Ms(200)));
        Assert.Equal((new Point(9, 9), MapObjectAction.Standing), (user.Location, user.Action));
    }

    [Fact]
    public void MismatchedResult_IsRejected()
    {
        var user = User();
        var request = Cast(user, MagicType.Mir2FireBall, 0, T0);

        // The result names a different magic from the one cast, so Apply throws.
        Assert.Throws<InvalidDataException>(() => user.Apply(new MagicCastResultMessage(request.Sequence, MagicCastResult.Accepted,
            MagicType.Mir2ThunderBolt, 5, 5, MapDirection.Right, 0, 0), T0));
    }
}

public sealed class UserMovementTests
{
    /// <summary>
    /// A 15 by 9 grid of open tiles, so no step is blocked.
    /// </summary>
    private static readonly MapData Open = Grid(Enumerable.Repeat("...............", 9).ToArray());

    /// <summary>
    /// Frame n is n times 100 ms after T0.
    /// </summary>
    private static ClientFrameTime Frame(int movementFrames) => new(T0 + Ms(100 * movementFrames));

    /// <summary>
    /// TryMove has already moved Location, so the accepted result simply echoes it.
    /// </summary>
    private static MovementRequestMessage Move(UserObject user, bool run, long at)
    {
        Assert.True(user.TryMove(Open, Nobody, MapDirection.Right, run, at, out var request));
        user.Apply(new MovementResultMessage(request.Sequence, MovementResult.Accepted, user.Location.X, user.Location.Y,
            user.Direction, request.Distance), at);
        return request;
    }

    [Fact]
    public void Walk_SlidesOneClassicFramePer100Ms_AndStandsOnTheSeventh()
    {
        var user = User();
        Move(user, false, T0);

        // The location moves at once to (6, 5) while the sprite is drawn 48 px back, closing 8 px
        // per frame: -40 at frame 1, -24 at 3, 0 at 6, standing at 7.
        Assert.Equal(new Point(6, 5), user.Location);
        Assert.Equal(MapObjectAction.Walking, user.Action);
        Assert.Equal(new PointF(-48, 0), user.MovementOffset);

        user.Update(Frame(1), false);
        Assert.Equal((0, -40f), (user.Frame, user.MovementOffset.X));
        user.Update(Frame(3), false);
        Assert.Equal((2, -24f), (user.Frame, user.MovementOffset.X));
        user.Update(Frame(6), false);
        Assert.Equal((5, 0f, MapObjectAction.Walking), (user.Frame, user.MovementOffset.X, user.Action));
        user.Update(Frame(7), false);
        Assert.Equal(MapObjectAction.Standing, user.Action);

        Move(user, false, T0 + Ms(700));
        // Updating to 600 ms after a move started at 700 ms goes back in time and throws.
        Assert.Throws<InvalidOperationException>(() => user.Update(Frame(6), false));
    }

    [Fact]
    public void SmoothWalk_FollowsElapsedTime_AndEndsAt600Ms()
    {
        var user = User();
        Move(user, false, T0);

        // Halfway through the 600 ms step, frame 3 and -24 px, half of 48.
        user.Update(new ClientFrameTime(T0 + Ms(300)), true);
        Assert.Equal((3, -24f), (user.Frame, user.MovementOffset.X));
        user.Update(new ClientFrameTime(T0 + Ms(600)), true);
        Assert.Equal((MapObjectAction.Standing, PointF.Empty), (user.Action, user.MovementOffset));
    }

    [Fact]
    public void Steps_ChainFromTheLastDeadline_AndRunOnlyInsideTheRunWindow()
    {
        var user = User();
        // The first step asked as a run goes only one tile.
        Assert.Equal(1, Move(user, true, T0).Distance);

        // At 599 ms the first step's 600 ms deadline has not passed.
        Assert.False(user.TryMove(Open, Nobody, MapDirection.Right, true, T0 + Ms(599), out _));
        // Still walking at 650 ms: the next step starts from the 600 ms deadline, and runs.
        Assert.Equal(2, Move(user, true, T0 + Ms(650)).Distance);
        // The run covers two tiles, from 6 to 8, and its deadline is 600 plus 600, 1200.
        Assert.Equal(new Point(8, 5), user.Location);
        Assert.False(user.CanAct(T0 + Ms(1199)));
        Assert.True(user.CanAct(T0 + Ms(1200)));

        // Damage blocks running for a second; the window then lasts 800 ms past each step.
        user.NoteDamage(T0 + Ms(1200));
        // After damage at 1200, the steps at 1200 and 1900 walk; 2400 is past the block and 500 ms
        // after the last step, so it runs; 3300 is 900 ms after it, so it walks. Tiles: 8, 9, 10,
        // 12, 13.
        Assert.Equal(1, Move(user, true, T0 + Ms(1200)).Distance);
        Assert.Equal(1, Move(user, true, T0 + Ms(1900)).Distance);
        Assert.Equal(2, Move(user, true, T0 + Ms(2400)).Distance);
        Assert.Equal(1, Move(user, true, T0 + Ms(3300)).Distance);
        Assert.Equal(new Point(13, 5), user.Location);
    }

    [Fact]
    public void CorrectedMove_SnapsToTheServer_AndFreesTheNextAction()
    {
        var user = User();
        Assert.True(user.TryMove(Open, Nobody, MapDirection.Right, false, T0, out var request));

        // A corrected result snaps the user to the server's tile and facing.
        user.Apply(new MovementResultMessage(request.Sequence, MovementResult.Corrected, 5, 5, MapDirection.Down, 0), T0 + Ms(50));

        Assert.Equal((new Point(5, 5), MapDirection.Down, MapObjectAction.Standing), (user.Location, user.Direction, user.Action));
        // The correction ends the step at once, so the user can act at 50 ms.
        Assert.True(user.CanAct(T0 + Ms(50)));
    }
}

public sealed class RemoteMovementTests
{
    private static ClientFrameTime Frame(int movementFrames) => new(T0 + Ms(100 * movementFrames));

    [Fact]
    public void QueuedSteps_PlayInOrder_AtDoubleSpeedWhileABacklogWaits_AndATeleportDropsThem()
    {
        var monster = Monster(10, 5, 5);
        foreach (var x in new[] { 6, 7, 8 })
            monster.Apply(new ObjectMovementMessage(10, x, 5, MapDirection.Right, 1, false), T0);

        // Location is the step being played, FinalLocation the end of the queue.
        Assert.Equal((new Point(6, 5), new Point(8, 5)), (monster.Location, monster.FinalLocation));
        monster.Update(Frame(3), false);
        // At frame 3 the first, hurried step has closed its offset but is still on (6, 5).
        Assert.Equal((new Point(6, 5), 0f), (monster.Location, monster.MovementOffset.X));

        // Two steps were waiting, so the first finished in four frames instead of seven.
        monster.Update(Frame(4), false);
        // At frame 4 the second step starts, drawn 48 px back.
        Assert.Equal((new Point(7, 5), MapObjectAction.Walking, -48f), (monster.Location, monster.Action, monster.MovementOffset.X));
        // The second step, with one step behind it, takes the full seven frames from 4 to 11.
        monster.Update(Frame(10), false);
        Assert.Equal(new Point(7, 5), monster.Location);
        monster.Update(Frame(11), false);
        Assert.Equal(new Point(8, 5), monster.Location);

        monster.Apply(new ObjectMovementMessage(10, 9, 5, MapDirection.Right, 1, false), T0 + Ms(1100));
        monster.Apply(new ObjectMovementMessage(10, 10, 5, MapDirection.Right, 1, false), T0 + Ms(1100));
        // The jump to (20, 20) drops the two queued steps and leaves the monster standing there.
        monster.Apply(new ObjectMovementMessage(10, 20, 20, MapDirection.Left, 255, false), T0 + Ms(1100));
        Assert.Equal((new Point(20, 20), new Point(20, 20), MapObjectAction.Standing), (monster.Location, monster.FinalLocation, monster.Action));
        monster.Update(Frame(30), false);
        Assert.Equal(new Point(20, 20), monster.Location);
    }

    [Fact]
    public void Push_SlidesBackwardsInThreeFrames_PlaysTheWalkReversed_AndIsNeverHurried()
    {
        var monster = Monster(10, 5, 5);
        // Facing right and pushed one tile, it ends on the tile behind it.
        monster.Apply(new ObjectMovementMessage(10, 4, 5, MapDirection.Right, 1, true), T0);
        monster.Apply(new ObjectMovementMessage(10, 3, 5, MapDirection.Right, 1, true), T0);
        monster.Apply(new ObjectMovementMessage(10, 2, 5, MapDirection.Right, 1, true), T0);

        // The first push plays at once while the other two wait.
        Assert.Equal((new Point(4, 5), MapObjectAction.Pushed), (monster.Location, monster.Action));
        monster.Update(Frame(1), false);
        // The reversed walk starts on frame 3 with two thirds of 48 px, 32, left to slide.
        Assert.Equal(3, monster.Frame);
        Assert.Equal(32, monster.MovementOffset.X, 3);
        monster.Update(Frame(3), false);
        // The push ends after three frames even with two more queued, so pushes are not hurried.
        Assert.Equal((0, 0f, new Point(4, 5)), (monster.Frame, monster.MovementOffset.X, monster.Location));
        monster.Update(Frame(4), false);
        // The next queued push then starts toward (3, 5).
        Assert.Equal((new Point(3, 5), MapObjectAction.Pushed), (monster.Location, monster.Action));
    }
}
