/*
 * Wraps a companion sent by the server as a map object, copying its spawn data and driving its
 * animation from a monster sprite set. Walking and running use the walking animation, and every
 * other action uses standing. Frame counts and timings are read from the current sprites on each
 * call, so sprites swapped in later through ApplySprites take effect on the next query. Movement
 * messages go to the base class's remote-movement handling along with their timestamp.
 */
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using System.Drawing;

namespace PrivoRa.Client.World.Objects;

internal sealed class CompanionObject : RemoteMapObject
{
    public CompanionObject(
        CompanionSpawnMessage spawn,
        MonsterTextureCatalog.MonsterSpriteSet sprites)
        : base(spawn.ObjectId, new Point(spawn.X, spawn.Y), spawn.Direction)
    {
        OwnerCharacterId = spawn.OwnerCharacterId;
        OwnerName = spawn.OwnerName;
        CompanionDefinitionId = spawn.CompanionDefinitionId;
        Name = spawn.Name;
        Profile = spawn.Profile;
        ImageOffset = spawn.ImageOffset;
        Sprites = sprites;
    }

    /// <summary>
    /// The new modifier hides a base member of the same name, so this value is seen only through a
    /// CompanionObject reference.
    /// </summary>
    public new long OwnerCharacterId { get; }

    public string OwnerName { get; }

    public long CompanionDefinitionId { get; }

    public string Name { get; }

    /// <summary>
    /// Shows the companion's name followed by its owner in brackets, for example "Wolf (Hero)".
    /// </summary>
    public string DisplayName => $"{Name} ({OwnerName})";

    public MirProfile Profile { get; }

    public int ImageOffset { get; }

    public MonsterTextureCatalog.MonsterSpriteSet Sprites { get; private set; }

    /// <summary>
    /// Uses the same action-to-animation mapping as GetFrameCount and GetFrameMilliseconds, so a
    /// change here must be made there too.
    /// </summary>
    public MonsterSpriteAction SpriteAction => Action
        is MapObjectAction.Walking
        or MapObjectAction.Running
        ? MonsterSpriteAction.Walking
        : MonsterSpriteAction.Standing;

    public int PresentationFrame => Frame;

    /// <summary>
    /// Reads the standing animation from whatever Sprites holds now rather than keeping a cached
    /// value.
    /// </summary>
    protected override int StandingFrameCount => Sprites.GetAnimation(MonsterSpriteAction.Standing).FrameCount;

    protected override int StandingFrameMilliseconds => Sprites.GetAnimation(MonsterSpriteAction.Standing).FrameMilliseconds;

    protected override int WalkingFrameCount => Sprites.GetAnimation(MonsterSpriteAction.Walking).FrameCount;

    /// <summary>
    /// Walking and Running share the walking animation, and any other action counts frames from the
    /// standing animation.
    /// </summary>
    protected override int GetFrameCount(MapObjectAction action)
    {
        return Sprites.GetAnimation(action is MapObjectAction.Walking or MapObjectAction.Running
            ? MonsterSpriteAction.Walking
            : MonsterSpriteAction.Standing).FrameCount;
    }

    protected override int GetFrameMilliseconds(MapObjectAction action)
    {
        return Sprites.GetAnimation(action is MapObjectAction.Walking or MapObjectAction.Running
            ? MonsterSpriteAction.Walking
            : MonsterSpriteAction.Standing).FrameMilliseconds;
    }

    /// <summary>
    /// Replaces the sprite set without resetting Frame, so the current frame index carries over to
    /// the new set.
    /// </summary>
    public void ApplySprites(MonsterTextureCatalog.MonsterSpriteSet sprites)
    {
        Sprites = sprites;
    }

    public void Apply(ObjectMovementMessage movement, long timestamp)
    {
        ApplyRemoteMovement(movement, timestamp);
    }
}
