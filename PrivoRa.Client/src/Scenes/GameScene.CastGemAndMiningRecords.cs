/*
 * Declares three private nested record types for GameScene that pair an action's parameters, such
 * as a spell target, gem request or map position.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Direct3D11;
using System.Drawing;
using Vortice.Mathematics;
using Point = System.Drawing.Point;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    private readonly record struct PendingManualMagicCast(MagicType Magic, long TargetObjectId, Point Target);
    /// <summary>
    /// FromWindow defaults to false when a caller omits it.
    /// </summary>
    private sealed record PendingGemUse(GemUseRequestMessage Message, bool RequestSent, bool FromWindow = false);
    /// <summary>
    /// Carries two points, Position and Wall, scoped by MapId.
    /// </summary>
    private sealed record MiningIntent(long MapId, Point Position, Point Wall);
}
