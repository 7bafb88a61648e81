/*
 * Defines GameScene's nested enums for floating window kinds, combinable town-return triggers and
 * the steps of town work, plus a record hierarchy in which each sealed record wraps one request
 * message under a shared abstract base.
 */
using PrivoRa.AssetLibrary;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading.Channels;
using System.Windows.Forms;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    enum FloatingWindow
    {
        MiniMap,
        MainView,
        MainViewButtons,
        MonsterTarget,
        MagicBar,
        Belt,
        Menu,
        GameMaster,
        AutoSettings,
        Upgrading,
        Inventory,
        Equipment,
        Hermit,
        Storage,
        Chat,
        Npc,
        Shop,
        Sell,
        BuyBack,
        Repair,
        DropFilter,
        Companion,
        Mount,
        Magic,
        Bestiary,
        PvpLog,
        Marketplace,
        GameStore,
        Mailbox,
        Tickets,
        Guild,
        GuildMember,
        Group,
        GroupInvite,
        Map,
        Inspect,
        PlayerMenu,
        Trade
    }

    /// <summary>
    /// Each trigger is its own bit, so several combine with | and are tested with &amp;;
    /// NoHealthPotions | NoFreeSlots is 1 + 32 = 33.
    /// </summary>
    [Flags]
    enum TownTrigger
    {
        None = 0,
        NoHealthPotions = 1 << 0,
        NoManaPotions = 1 << 1,
        ZeroDurability = 1 << 2,
        NoPoison = 1 << 3,
        NoAmulets = 1 << 4,
        NoFreeSlots = 1 << 5
    }

    /// <summary>
    /// None is the default value 0, so an unset field of this type reads as no town work.
    /// </summary>
    enum TownWorkPhase
    {
        None,
        TravelToTown,
        Sell,
        Repair,
        Buy,
        Validate
    }
}

/// <summary>
/// The shared base lets mixed requests travel as one type and be told apart by matching the sealed
/// subtype; record equality compares the wrapped Message.
/// </summary>
internal abstract record GameActionRequest;

internal sealed record PvpLogGameActionRequest(PvpLogRequestMessage Message) : GameActionRequest;

internal sealed record MovementGameActionRequest(MovementRequestMessage Message) : GameActionRequest;

internal sealed record AttackGameActionRequest(AttackRequestMessage Message) : GameActionRequest;

internal sealed record MagicCastGameActionRequest(MagicCastRequestMessage Message) : GameActionRequest;

internal sealed record MagicChargeGameActionRequest(MagicChargeRequestMessage Message) : GameActionRequest;

internal sealed record HarvestGameActionRequest(HarvestRequestMessage Message) : GameActionRequest;
