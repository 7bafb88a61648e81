/*
 * Holds a map NPC built from a spawn message, always facing Up, with its placement, image,
 * service, name and an optional sprite set. Name and sprites can be replaced later. Without
 * sprites it falls back to one standing frame and no texture effect.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World.Objects;

sealed class NpcObject : MapObject
{
    public NpcObject(NpcSpawnMessage spawn, NpcTextureCatalog.NpcSpriteSet? sprites)
        : base(spawn.ObjectId, new(spawn.X, spawn.Y), MapDirection.Up)
    {
        PlacementId = spawn.PlacementId;
        Image = spawn.Image;
        Service = spawn.Service;
        Name = spawn.Name;
        Sprites = sprites;
    }

    public long PlacementId { get; }
    public int Image { get; }
    public NpcService Service { get; }
    public string Name { get; private set; }
    public NpcTextureCatalog.NpcSpriteSet? Sprites { get; private set; }
    public TextureEffect Effect => Sprites?.Effect ?? TextureEffect.None;
    /// <summary>
    /// Every NPC gives a fixed light of 10 and, below, steps its standing frames every 500 ms.
    /// </summary>
    public override int Light => 10;
    protected override int StandingFrameCount => Sprites?.FrameCount ?? 1;
    protected override int StandingFrameMilliseconds => 500;

    public void ApplyName(string name) => Name = name;
    public void ApplySprites(NpcTextureCatalog.NpcSpriteSet? sprites)
        => Sprites = sprites;
}
