using System.Numerics;
using System.Text.Json;
using Vortice.Mathematics;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Core;
using PrivoRa.Client.Network;
using PrivoRa.Client.Rendering;
using PrivoRa.Client.UI;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Content;
using PrivoRa.Shared.Networking;
using AlchemyActionKind = PrivoRa.Client.UI.AlchemyActionKind;
using AlchemyWindow = PrivoRa.Client.UI.AlchemyWindow;
using AlchemyWindowEvent = PrivoRa.Client.UI.AlchemyWindowEvent;
using BindingsWindow = PrivoRa.Client.UI.BindingsWindow;
using CraftingResultState = PrivoRa.Client.UI.CraftingResultState;
using CraftingRowState = PrivoRa.Client.UI.CraftingRowState;
using DebugWindow = PrivoRa.Client.UI.DebugWindow;
using GroupAbsenceWindow = PrivoRa.Client.UI.GroupAbsenceWindow;
using JewelryWindow = PrivoRa.Client.UI.JewelryWindow;
using MarketWindow = PrivoRa.Client.UI.MarketWindow;
using MarketWindowEvent = PrivoRa.Client.UI.MarketWindowEvent;
using MenuWindow = PrivoRa.Client.UI.MenuWindow;
using MentoringWindow = PrivoRa.Client.UI.MentoringWindow;
using MentoringWindowEvent = PrivoRa.Client.UI.MentoringWindowEvent;
using MessageWindow = PrivoRa.Client.UI.MessageWindow;
using MiniMapWindow = PrivoRa.Client.UI.MiniMapWindow;
using MsgFilterWindow = PrivoRa.Client.UI.MsgFilterWindow;
using PlayerInventoryWindow = PrivoRa.Client.UI.PlayerInventoryWindow;
using Point = System.Drawing.Point;
using SellWindow = PrivoRa.Client.UI.SellWindow;
using SettingsWindow = PrivoRa.Client.UI.SettingsWindow;
using StatusWindow = PrivoRa.Client.UI.StatusWindow;
using StorageWindow = PrivoRa.Client.UI.StorageWindow;
using UtilityWindow = PrivoRa.Client.UI.UtilityWindow;
using UtilityWindowEvent = PrivoRa.Client.UI.UtilityWindowEvent;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    private readonly partial struct ManualTravelIntent : IEquatable<ManualTravelIntent>
    {
        /// <summary>
        /// Mixes both fields with the multiplier -1521134295 so that equal intents hash alike,
        /// matching Equals, which compares the same two fields.
        /// </summary>
        public override int GetHashCode()
        {
            return EqualityComparer<MapTravelGoal>.Default.GetHashCode(evx) * -1521134295
                + EqualityComparer<long>.Default.GetHashCode(evy);
        }

        public override bool Equals(object? obj)
        {
            return obj is ManualTravelIntent other && Equals(other);
        }

        /// <summary>
        /// Two intents are equal only when both the goal and the diagnostic id match, so re-issuing
        /// the same goal under a new id counts as a different intent.
        /// </summary>
        public bool Equals(ManualTravelIntent other)
        {
            return EqualityComparer<MapTravelGoal>.Default.Equals(evx, other.evx)
                && EqualityComparer<long>.Default.Equals(evy, other.evy);
        }

        /// <summary>
        /// Lets callers write "var (goal, id) = intent" without reading the fields one by one.
        /// </summary>
        public void Deconstruct(out MapTravelGoal Goal, out long DiagnosticId)
        {
            Goal = this.Goal;
            DiagnosticId = this.DiagnosticId;
        }
    }

    /// <summary>
    /// Index is a position in Points; MapId and WorldRevision record which map and revision the
    /// route was built for.
    /// </summary>
    private readonly record struct HuntingJourneyRoute(
        MapTravelGoal Goal,
        long MapId,
        long WorldRevision,
        IReadOnlyList<Point> Points,
        int Index);

    /// <summary>
    /// Keeps the travel goal and its diagnostic id while combat interrupts travel, together with
    /// the source map, entrance and the object in the way.
    /// </summary>
    private readonly record struct TravelCombatContext(
        MapTravelGoal TravelGoal,
        long TravelDiagnosticId,
        long SourceMapId,
        Point Entrance,
        long BlockerObjectId,
        bool PlayerAttacker = false);

    private readonly record struct AutoFollowContext(
        GroupMemberRow Leader,
        Point Location,
        bool LeaderIsDead,
        int Distance);

    /// <summary>
    /// Remembers where the leader was on the source map when they passed through a portal;
    /// TraversalFailed marks a crossing that did not succeed.
    /// </summary>
    private readonly record struct AutoFollowPortalBreadcrumb(
        long LeaderCharacterId,
        long SourceMapId,
        Point SourceLocation,
        bool TraversalFailed);

    /// <summary>
    /// StartedAt stamps when the request was sent, so the attack can be timed from then.
    /// </summary>
    private readonly record struct SubmittedAttackPresentation(
        AttackRequestMessage Request,
        long StartedAt);

    /// <summary>
    /// Automatic separates casts the client issued itself from casts the player asked for.
    /// </summary>
    private readonly record struct SubmittedMagicCast(
        MagicCastRequestMessage Request,
        long StartedAt,
        bool Automatic);

    private readonly record struct PendingManualMagicCast(
        MagicType Magic,
        long TargetObjectId,
        Point Target);
}
