/*
 * One resolved armour-effect frame: its texture, opacity and draw order.
 */
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.World;

internal readonly record struct CharacterArmourEffectFrame(GraphicsTexture Texture, Single Opacity, Boolean Behind);
