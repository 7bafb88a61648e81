/*
 * Keeps a map object's tile position, facing and current action, and turns the time since that
 * action began into an animation frame and a drawing offset. The Begin methods and Correct set the
 * new state at once, record a start timestamp and raise a pending-change flag; UpdatePresentation,
 * reached through Update, then reads that state back for each ClientFrameTime it is given. For
 * walking, running, pushed and dashing moves, Location already holds the destination, and the
 * offset draws the object back at its origin and shrinks to zero. Move progress comes either from
 * elapsed time (smooth) or from counted client movement frames (classic). Finished one-shot
 * actions fall back to whatever GetNextAction picks, and derived classes tune frame counts,
 * timings and dash frames through the virtual members and hear about starts and frame changes
 * through the two hooks.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using System;
using System.Diagnostics;
using System.Drawing;

namespace PrivoRa.Client.World.Objects;

/// <summary>
/// Stores authoritative map-object state and derives a presentation frame from elapsed time.
/// </summary>
internal abstract class MapObject(long objectId, Point location, MapDirection direction)
{
    /// <summary>
    /// Base timing unit: one classic movement frame, and the per-frame time of dashing, walking,
    /// running, attacking and casting; a move's duration divided by it gives its classic frame
    /// count, e.g. 600 / 100 = 6.
    /// </summary>
    private const int DashFrameMilliseconds = 100;
    /// <summary>
    /// Set only by BeginFailedDash: the tile one step ahead that a failed dash lunges toward while
    /// Location stays put; null for every other action.
    /// </summary>
    private Point? _failedDashDestination;
    /// <summary>
    /// Tile the current move started from; GetMovementOffset and DrawRow read it only while a
    /// movement action runs.
    /// </summary>
    private Point _movementOrigin;
    private PointF _movementOffset;
    /// <summary>
    /// Last ClientFrameTime.MovementFrame seen, so each update counts only the movement frames that
    /// arrived since.
    /// </summary>
    private long _movementFrame;
    /// <summary>
    /// Movement frames counted since the move began, scaled by frameAdvance and capped at the frame
    /// count plus one; going above the count ends the move in classic mode.
    /// </summary>
    private long _classicMovementProgress;
    /// <summary>
    /// Set by every Begin method and Correct so the next update reports a change even when frame
    /// and offset match the old ones.
    /// </summary>
    private bool _presentationChanged;
    private int _frame;
    private long _actionStarted = Stopwatch.GetTimestamp();
    /// <summary>
    /// Length of the current move: 600 for a walk or run, 300 for a push or failed dash, 300 per
    /// tile for a dash.
    /// </summary>
    private int _movementDurationMilliseconds = 600;

    public long ObjectId { get; } = objectId;
    public Point Location { get; private set; } = location;
    public MapDirection Direction { get; private set; } = direction;
    public MapObjectAction Action { get; private set; }
    public int Frame => _frame;
    public PointF MovementOffset => _movementOffset;
    public virtual int Light => 0;

    /// <summary>
    /// While moving, returns the larger Y of origin and destination (or the failed-dash tile); e.g.
    /// a walk from Y 5 to Y 4 keeps drawing on row 5 until the move completes.
    /// </summary>
    public int DrawRow
    {
        get
        {
            if (Action is not (MapObjectAction.Walking or
                MapObjectAction.Running or MapObjectAction.Pushed or
                MapObjectAction.Dashing))
            {
                return Location.Y;
            }

            return Math.Max(_movementOrigin.Y, (_failedDashDestination ?? Location).Y);
        }
    }

    protected virtual int StandingFrameCount => 4;
    protected virtual int StandingFrameMilliseconds => 500;
    protected virtual int WalkingFrameCount => 6;

    /// <summary>
    /// Sitting, Dying, Dead and any other action not listed throw here unless a derived class
    /// overrides this.
    /// </summary>
    protected virtual int GetFrameCount(MapObjectAction action)
    {
        return action switch
        {
            MapObjectAction.Standing => StandingFrameCount,
            MapObjectAction.Walking => WalkingFrameCount,
            MapObjectAction.Running => 6,
            MapObjectAction.Dashing => 6,
            MapObjectAction.Pushed => WalkingFrameCount,
            MapObjectAction.Harvesting => 2,
            MapObjectAction.Attacking => 6,
            MapObjectAction.HeavyAttacking => 8,
            MapObjectAction.Casting => 6,
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
    }

    /// <summary>
    /// Pushed uses integer division, 300 / 6 = 50 with the default walking count, so a push plays
    /// all walking frames within its 300 ms.
    /// </summary>
    protected virtual int GetFrameMilliseconds(MapObjectAction action)
    {
        return action switch
        {
            MapObjectAction.Standing => StandingFrameMilliseconds,
            MapObjectAction.Dashing => DashFrameMilliseconds,
            MapObjectAction.Pushed => 300 / WalkingFrameCount,
            MapObjectAction.Walking or MapObjectAction.Running or
                MapObjectAction.Attacking or MapObjectAction.Casting =>
                    DashFrameMilliseconds,
            MapObjectAction.HeavyAttacking => 75,
            MapObjectAction.Harvesting => 300,
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
    }

    /// <summary>
    /// Dying leads to Dead; every other finished action returns to Standing.
    /// </summary>
    protected virtual MapObjectAction GetNextAction(MapObjectAction completed)
    {
        return completed == MapObjectAction.Dying ? MapObjectAction.Dead :
            MapObjectAction.Standing;
    }

    protected virtual void OnPresentationStarted(MapObjectAction action) { }
    protected virtual void OnFrameChanged(MapObjectAction action, int frame) { }

    protected void BeginTurn(MapDirection direction, long timestamp)
    {
        _failedDashDestination = null;
        Direction = direction;
        Action = MapObjectAction.Standing;
        _actionStarted = timestamp;
        _frame = 0;
        _movementOffset = PointF.Empty;
        _movementDurationMilliseconds = 600;
        _presentationChanged = true;
        OnPresentationStarted(Action);
    }

    /// <summary>
    /// The starting offset equals the full step back to the origin, so the object is still drawn at
    /// the origin; a distance of 2 or more selects Running, and pushed overrides both.
    /// </summary>
    protected void BeginMovement(Point destination, MapDirection direction,
        byte distance, long timestamp, bool pushed = false)
    {
        _failedDashDestination = null;
        _movementOrigin = Location;
        Location = destination;
        Direction = direction;
        Action = pushed ? MapObjectAction.Pushed : distance >= 2 ?
            MapObjectAction.Running : MapObjectAction.Walking;
        _actionStarted = timestamp;
        _frame = 0;
        _movementFrame = ClientFrameTime.GetMovementFrame(timestamp);
        _classicMovementProgress = 0;
        _movementDurationMilliseconds = pushed ? 300 : 600;
        _movementOffset = GetMovementOffset(1);
        _presentationChanged = true;
        OnPresentationStarted(Action);
    }

    protected void BeginAttack(MapDirection direction, long timestamp)
    {
        BeginPresentation(MapObjectAction.Attacking, direction, timestamp);
    }

    protected void BeginHeavyAttack(MapDirection direction, long timestamp)
    {
        BeginPresentation(MapObjectAction.HeavyAttacking, direction, timestamp);
    }

    protected void BeginMagic(MapDirection direction, long timestamp)
    {
        BeginPresentation(MapObjectAction.Casting, direction, timestamp);
    }

    /// <summary>
    /// Distance is the larger of the X and Y gaps, e.g. from (10,10) to (13,11) it is 3, giving 900
    /// ms; zero becomes a plain turn and returns 0. Returns the duration in milliseconds.
    /// </summary>
    protected int BeginDash(Point destination, MapDirection direction,
        long timestamp)
    {
        int distance = Math.Max(Math.Abs(destination.X - Location.X),
            Math.Abs(destination.Y - Location.Y));
        if (distance == 0)
        {
            BeginTurn(direction, timestamp);
            return 0;
        }

        _failedDashDestination = null;
        _movementOrigin = Location;
        Location = destination;
        Direction = direction;
        Action = MapObjectAction.Dashing;
        _actionStarted = timestamp;
        _frame = 0;
        _movementFrame = ClientFrameTime.GetMovementFrame(timestamp);
        _classicMovementProgress = 0;
        _movementDurationMilliseconds = distance * 300;
        _movementOffset = GetMovementOffset(1);
        _presentationChanged = true;
        OnPresentationStarted(Action);
        return _movementDurationMilliseconds;
    }

    /// <summary>
    /// Plays a 300 ms dash toward the adjacent tile without moving Location; the offset starts
    /// empty, grows toward that tile and snaps back when the move completes.
    /// </summary>
    protected int BeginFailedDash(MapDirection direction, long timestamp)
    {
        Point offset = MovementRules.GetOffset(direction);
        _movementOrigin = Location;
        _failedDashDestination = new Point(Location.X + offset.X,
            Location.Y + offset.Y);
        Direction = direction;
        Action = MapObjectAction.Dashing;
        _actionStarted = timestamp;
        _frame = 0;
        _movementFrame = ClientFrameTime.GetMovementFrame(timestamp);
        _classicMovementProgress = 0;
        _movementDurationMilliseconds = 300;
        _movementOffset = PointF.Empty;
        _presentationChanged = true;
        OnPresentationStarted(Action);
        return _movementDurationMilliseconds;
    }

    protected void BeginHarvest(MapDirection direction, long timestamp)
    {
        BeginPresentation(MapObjectAction.Harvesting, direction, timestamp);
    }

    /// <summary>
    /// Starts a non-moving timed action; its frame then derives from elapsed time until it ends and
    /// GetNextAction takes over.
    /// </summary>
    protected void BeginPresentation(MapObjectAction action,
        MapDirection direction, long timestamp)
    {
        _failedDashDestination = null;
        Direction = direction;
        Action = action;
        _actionStarted = timestamp;
        _frame = 0;
        _movementOffset = PointF.Empty;
        _movementDurationMilliseconds = 600;
        _presentationChanged = true;
        OnPresentationStarted(Action);
    }

    /// <summary>
    /// Applies an authoritative correction and resumes ordinary standing.
    /// </summary>
    protected void Correct(Point location, MapDirection direction,
        long timestamp)
    {
        _failedDashDestination = null;
        // Location changes with no movement offset, so the object jumps straight to the corrected
        // tile.
        Location = location;
        Direction = direction;
        Action = MapObjectAction.Standing;
        _actionStarted = timestamp;
        _frame = 0;
        _movementOffset = PointF.Empty;
        _movementDurationMilliseconds = 600;
        _presentationChanged = true;
        OnPresentationStarted(Action);
    }

    /// <summary>
    /// Advances the presentation to the supplied timestamp.
    /// </summary>
    /// <returns>True when the drawn presentation changed.</returns>
    public virtual bool Update(ClientFrameTime frameTime, bool smoothMovement)
    {
        return UpdatePresentation(frameTime, smoothMovement, 1);
    }

    protected bool UpdatePresentation(ClientFrameTime frameTime,
        bool smoothMovement, double speed)
    {
        // Consume the pending flag set by the Begin methods so it is reported once.
        bool changed = _presentationChanged;
        _presentationChanged = false;
        long timestamp = frameTime.Timestamp;
        // speed scales elapsed time, so 2 plays the action twice as fast.
        double elapsed = Stopwatch.GetElapsedTime(_actionStarted, timestamp)
            .TotalMilliseconds * speed;

        if (Action is MapObjectAction.Walking or MapObjectAction.Running or
            MapObjectAction.Pushed or MapObjectAction.Dashing)
        {
            long advanced = frameTime.MovementFrame - _movementFrame;
            if (advanced < 0)
            {
                throw new InvalidOperationException(
                    "The client movement frame moved backwards.");
            }
            _movementFrame = frameTime.MovementFrame;
            int movementFrameCount =
                _movementDurationMilliseconds / DashFrameMilliseconds;
            // Only a speed of exactly 2 doubles classic progress; any other speed adds one per
            // movement frame.
            int frameAdvance = speed == 2 ? 2 : 1;
            // Capping at one past the count leaves a single value meaning finished, however many
            // frames were skipped.
            long movementProgressLimit = movementFrameCount + 1L;
            _classicMovementProgress = Math.Min(movementProgressLimit,
                _classicMovementProgress + advanced * frameAdvance);
            if (smoothMovement)
            {
                return UpdateSmoothMovement(timestamp, elapsed, changed);
            }

            // No new movement frame means nothing to redraw beyond a pending start.
            if (advanced == 0)
            {
                return changed;
            }
            if (_classicMovementProgress > movementFrameCount)
            {
                CompleteMovement(timestamp);
                return true;
            }

            // Progress is at least 1 here because advanced is positive, so completedFrames runs
            // from 0 to movementFrameCount - 1; e.g. a walk's frames 0 to 5 map one-to-one onto
            // the 6 walking sprites.
            int completedFrames = checked((int)_classicMovementProgress - 1);
            int frame = Action == MapObjectAction.Dashing ?
                GetClassicDashFrame(completedFrames,
                    movementFrameCount) :
                MapMovementFrame(completedFrames, movementFrameCount,
                    GetFrameCount(Action));
            if (Action == MapObjectAction.Pushed)
            {
                // Pushed plays the walking frames in reverse order.
                frame = GetFrameCount(Action) - frame - 1;
            }
            // e.g. a walk at progress 3 of 6 keeps half the origin offset; a failed dash at 3 of 3
            // reaches the full step and completes on the next frame.
            float progress = (float)_classicMovementProgress /
                movementFrameCount;
            PointF classicMovementOffset = _failedDashDestination is { } failedDestination ?
                GetFailedDashOffset(failedDestination, progress) :
                GetMovementOffset(1 - progress);
            return UpdateMovement(frame, classicMovementOffset, changed);
        }

        int frameCount = GetFrameCount(Action);
        int frameMilliseconds = GetFrameMilliseconds(Action);
        // Looping actions never end here; a one-shot action ends after all its frames, e.g.
        // Attacking after 6 × 100 = 600 ms, HeavyAttacking after 8 × 75 = 600 ms. This switch does
        // not raise OnPresentationStarted.
        if (Action is not (MapObjectAction.Standing or MapObjectAction.Sitting or
                MapObjectAction.Dead) && elapsed >= frameCount * frameMilliseconds)
        {
            Action = GetNextAction(Action);
            _actionStarted = timestamp;
            _frame = 0;
            return true;
        }

        // Looping actions wrap, e.g. Standing at 2300 ms gives 4 % 4 = frame 0; one-shot actions
        // hold their last frame.
        int derivedFrame = Action is MapObjectAction.Standing or
            MapObjectAction.Sitting or MapObjectAction.Dead ?
            (int)(elapsed / frameMilliseconds) % frameCount :
            Math.Min(frameCount - 1, (int)(elapsed / frameMilliseconds));
        if (derivedFrame != _frame)
        {
            _frame = derivedFrame;
            OnFrameChanged(Action, derivedFrame);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Each 300 ms step plays three frames, alternating between 0–2 and 3–5; e.g. 450 ms gives 1 %
    /// 2 × 3 + 150 / 100 = 4.
    /// </summary>
    protected virtual int GetDashFrame(double elapsedMilliseconds)
    {
        return (int)(elapsedMilliseconds / 300) % 2 * 3 +
            Math.Min(2, (int)((elapsedMilliseconds % 300) / DashFrameMilliseconds));
    }

    /// <summary>
    /// Classic counterpart of GetDashFrame: a three-tile dash of 9 frames yields 0,1,2,3,4,5,0,1,2.
    /// </summary>
    protected virtual int GetClassicDashFrame(int frame, int frameCount)
    {
        return frame / 3 % 2 * 3 + frame % 3;
    }

    /// <summary>
    /// Zero keeps the smooth dash offset linear in time; a positive count makes
    /// UpdateSmoothMovement step the offset with the animation frames.
    /// </summary>
    protected virtual int GetSmoothDashMovementFrameCount()
    {
        return 0;
    }

    /// <summary>
    /// Maps movement frames across the authored action, including final-frame holds.
    /// </summary>
    protected static int MapMovementFrame(int frame, int frameCount,
        int spriteFrameCount)
    {
        // A single frame on either side has nothing to scale, and this also avoids dividing by
        // zero.
        if (frameCount == 1 || spriteFrameCount == 1)
        {
            return 0;
        }
        // Scales 0..frameCount-1 onto 0..spriteFrameCount-1, rounding to nearest; e.g. a push has
        // 3 frames over 6 sprites: 0 → 0, 1 → (5 + 1) / 2 = 3, 2 → (10 + 1) / 2 = 5.
        return (int)(((long)frame * (spriteFrameCount - 1) +
            (frameCount - 1L) / 2) / (frameCount - 1L));
    }

    private bool UpdateSmoothMovement(long timestamp, double elapsed,
        bool changed)
    {
        // Smooth mode ends on elapsed time alone, not on counted movement frames.
        if (elapsed >= _movementDurationMilliseconds)
        {
            CompleteMovement(timestamp);
            return true;
        }

        // Walking and pushed moves use the walking sprite count; running and dashing use 6.
        int spriteFrameCount = Action is MapObjectAction.Walking or
            MapObjectAction.Pushed ? WalkingFrameCount : 6;
        int frameMilliseconds = GetFrameMilliseconds(Action);
        // e.g. a walk at 250 ms shows frame 2; a push at 50 ms per frame fits its 6 frames into
        // 300 ms.
        int frame = Action == MapObjectAction.Dashing ?
            GetDashFrame(elapsed) :
            Math.Min(spriteFrameCount - 1, (int)(elapsed / frameMilliseconds));
        int authoredFrame = Action == MapObjectAction.Pushed ?
            spriteFrameCount - frame - 1 : frame;

        PointF movementOffset;
        if (_failedDashDestination is { } failedDestination)
        {
            const double dashDurationMilliseconds = 300;
            // The failed-dash offset grows linearly over the fixed 300 ms.
            float failedProgress = (float)(elapsed / dashDurationMilliseconds);
            movementOffset = GetFailedDashOffset(failedDestination,
                failedProgress);
        }
        else
        {
            int movementFrameCount =
                Action == MapObjectAction.Dashing ?
                    GetSmoothDashMovementFrameCount() : 0;
            float remaining;
            if (movementFrameCount > 0)
            {
                const int dashStepMilliseconds = 300;
                // Example if a derived class returns 3 for a 900 ms dash: 3 steps × 3 = 9 units;
                // at 450 ms with authored frame 4, progress = min(9, 1 × 3 + 4 % 3 + 1) = 5, so
                // remaining is 1 - 5/9.
                int totalMovementFrames =
                    _movementDurationMilliseconds / dashStepMilliseconds;
                int completedDashFrames = (int)(elapsed /
                    dashStepMilliseconds);
                int animationFrame = authoredFrame %
                    movementFrameCount;
                int cycleProgress = Math.Min(
                    totalMovementFrames * movementFrameCount,
                    completedDashFrames * movementFrameCount +
                    animationFrame + 1);
                remaining = 1 - cycleProgress / (float)(
                    totalMovementFrames * movementFrameCount);
            }
            else
            {
                // Linear case: remaining falls from 1 to 0 over the move's duration.
                remaining =
                    1 - (float)(elapsed / _movementDurationMilliseconds);
            }
            movementOffset = GetMovementOffset(remaining);
        }
        return UpdateMovement(authoredFrame, movementOffset, changed);
    }

    /// <summary>
    /// Returns the pending flag when nothing differs; an offset-only change still counts as a
    /// change, but OnFrameChanged fires only when the frame differs.
    /// </summary>
    private bool UpdateMovement(int frame, PointF movementOffset,
        bool changed)
    {
        if (frame == _frame && movementOffset == _movementOffset)
        {
            return changed;
        }

        bool frameChanged = frame != _frame;
        _frame = frame;
        _movementOffset = movementOffset;
        if (frameChanged)
        {
            OnFrameChanged(Action, frame);
        }
        return true;
    }

    /// <summary>
    /// Leaves Location at the destination and clears all move state; OnPresentationStarted is not
    /// raised.
    /// </summary>
    private void CompleteMovement(long timestamp)
    {
        Action = MapObjectAction.Standing;
        _actionStarted = timestamp;
        _frame = 0;
        _movementOffset = PointF.Empty;
        _failedDashDestination = null;
        _classicMovementProgress = 0;
    }

    /// <summary>
    /// Tile gap from destination back to origin, scaled by 48 per column and 32 per row; e.g. a
    /// step from (10,10) to (11,10) with remaining 1 gives (-48, 0).
    /// </summary>
    private PointF GetMovementOffset(float remaining)
    {
        return new PointF(
            (_movementOrigin.X - Location.X) * 48 * remaining,
            (_movementOrigin.Y - Location.Y) * 32 * remaining);
    }

    /// <summary>
    /// Same scaling, but toward the failed-dash tile, growing with progress instead of shrinking.
    /// </summary>
    private PointF GetFailedDashOffset(Point destination, float progress)
    {
        return new PointF(
            (destination.X - Location.X) * 48 * progress,
            (destination.Y - Location.Y) * 32 * progress);
    }
}
