/*
 * Declares immutable record structs that GameScene uses to hold projected Taoist action sequences,
 * outgoing belt and floor-pickup requests with their send flags, and map travel plan results,
 * recovery plans and intents.
 */
using System.Drawing;
using PrivoRa.Client.Audio;
using Vortice.Direct3D11;
using PrivoRa.Client.World;
using PrivoRa.Shared.Networking;
using System.Numerics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using System.Windows.Forms;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    private readonly partial record struct TaoistHealingRecipient;

    /// <summary>
    /// Totals for one candidate action sequence, so candidates can be compared by damage, time and
    /// cost.
    /// </summary>
    private readonly record struct TaoistProjectedSequence(
        double UsefulDamage,
        long ElapsedMilliseconds,
        int ManaCost,
        int MaterialCost,
        string Actions)
    {
        /// <summary>
        /// Each material unit counts as 100 mana, so ManaCost 30 with MaterialCost 2 gives 230.
        /// </summary>
        public int ResourceCost => ManaCost + (MaterialCost * 100);
    }

    /// <summary>
    /// Being a readonly record struct, flag changes need a new copy, for example via a with
    /// expression.
    /// </summary>
    private readonly record struct PendingBeltConfiguration(
        BeltShortcutConfigureMessage Message,
        bool RequestSent,
        bool Accepted);

    private readonly record struct PendingBeltUse(
        BeltUseRequestMessage Message,
        bool RequestSent);

    private readonly record struct PendingFloorItemPickup(
        FloorItemPickupRequestMessage Message,
        bool RequestSent);

    /// <summary>
    /// OperationId ties a finished plan to the request that started it; Error is set when planning
    /// failed.
    /// </summary>
    private readonly record struct MapTravelPlanResult(
        long OperationId,
        MapTravelPlanRequest Request,
        MapTravelPlan? Plan,
        MapTravelPlan? StaticPlan,
        Exception? Error);

    private readonly record struct AutomaticTravelRecoveryPlan(
        MapTravelPlanRequest Request,
        MapTravelPlan Plan);

    private readonly partial record struct ManualTravelIntent(
        MapTravelGoal Goal,
        long DiagnosticId);
}
