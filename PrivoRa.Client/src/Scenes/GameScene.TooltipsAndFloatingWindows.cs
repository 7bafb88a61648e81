/*
 * Each frame this partial class works out which floating window lies under the pointer and derives
 * the status, item and magic tooltips, mouse-wheel routing, the hovered world object, the monster
 * target panel and the hover label from the result. `_floatingWindowOrder` holds the windows from
 * back to front, and `GetTopFloatingWindow` scans it from the end, so the most recently raised
 * window that contains the point wins. `BringToFront` moves a window to the end of that list. The
 * pointer is converted to logical coordinates through `Viewport.Scale` before any hit test. In
 * observation mode only MiniMap, MainView and Inspect take pointer input.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

sealed partial class GameScene
{
    /// <summary>
    /// Shows a tooltip for an item effect hovered in the main view first; otherwise it shows a
    /// hovered status effect from the main view or the monster target window, and clears the
    /// tooltip when neither has anything hovered.
    /// </summary>
    private void UpdateStatusEffectTooltip()
    {
        UiViewport viewport = Viewport;
        PointF logical = viewport.Scale.ToLogical(_pointer);
        FloatingWindow? topWindow = GetTopFloatingWindow(logical);
        if (topWindow == FloatingWindow.MainView
            && _mainView?.HoveredItemEffect is { } itemEffect)
        {
            // Remaining seconds round up: 1500 ms gives 1499/1000 + 1 = 2, 1000 ms gives 1, and 0
            // ms gives -1/1000 = 0 (integer division truncates toward zero) + 1 = 1. The detail
            // text lists the stat modifiers of every active item effect that shares this item
            // definition, one per line.
            _statusEffectTooltip?.Set(new StatusEffectTooltipItem(
                default(MonsterStatusState),
                _inventory.GetDefinition(itemEffect.ItemDefinitionId).Name,
                "Item",
                (itemEffect.RemainingMilliseconds - 1L) / 1000L + 1L,
                string.Join("\n", _user.GetActiveItemEffects(Stopwatch.GetTimestamp())
                    .Where(effect => effect.ItemDefinitionId == itemEffect.ItemDefinitionId)
                    .Select(effect => _language.StatName(effect.Stat) + " " +
                        InterfaceLanguage.FormatStatModifier(effect.Stat, effect.Amount)))));
            return;
        }
        // Only these two windows report a hovered status; any other top window, or none, yields no
        // status.
        MonsterStatusState? hoveredStatus = topWindow switch
        {
            FloatingWindow.MainView => _mainView?.HoveredStatus,
            FloatingWindow.MonsterTarget => _monsterTargetWindow?.HoveredStatus,
            _ => default
        };
        if (hoveredStatus is not { } status)
        {
            _statusEffectTooltip?.Set(null);
            return;
        }
        // Seconds are rounded up and clamped to at least 1: 2001 ms gives 3000/1000 = 3, and 0 ms
        // gives 0, which becomes 1. The checked cast throws OverflowException if the count does
        // not fit in an int.
        _statusEffectTooltip?.Set(new StatusEffectTooltipItem(
            status,
            ResolveStatusName(status),
            ResolveStatusCaster(status.SourceObjectId),
            checked((int)Math.Max(1L, (status.RemainingMilliseconds + 999L) / 1000L))));
    }
    /// <summary>
    /// Picks a name in this order: the special case for YellowPoison, then the casting magic's name
    /// when a source magic is set, then a fixed table by kind, and finally the kind's enum name
    /// split into words.
    /// </summary>
    private string ResolveStatusName(MonsterStatusState status)
    {
        if (status.Kind == MonsterStatusKind.YellowPoison)
        {
            return "Yellow Poison";
        }
        if (status.SourceMagic != MagicType.None)
        {
            // Casting to the nullable type makes a missing entry come back as null instead of a
            // default struct. SingleOrDefault throws if more than one entry has the same magic
            // type. A blank definition name falls through to the enum-derived name.
            if (_magicState?.Entries.Cast<MagicWindowEntry?>()
                .SingleOrDefault(entry => entry!.Value.Definition.Type == status.SourceMagic) is { } entry
                && !string.IsNullOrWhiteSpace(entry.Definition.Name))
            {
                return entry.Definition.Name;
            }
            // The enum name has "Mir2" and "Mir3" removed before it is split at case changes.
            return SplitPascalCase(status.SourceMagic.ToString().Replace("Mir2", string.Empty)
                .Replace("Mir3", string.Empty));
        }
        return status.Kind switch
        {
            MonsterStatusKind.GreenPoison => "Green Poison",
            MonsterStatusKind.RedPoison => "Red Poison",
            MonsterStatusKind.ElectricShock => "Electric Shock",
            MonsterStatusKind.MassHealing => "Mass Healing",
            MonsterStatusKind.MassHiding => "Mass Hiding",
            MonsterStatusKind.SoulShield => "Soul Shield",
            MonsterStatusKind.BlessedArmour => "Blessed Armour",
            MonsterStatusKind.UltimateEnhancer => "Ultimate Enhancer",
            MonsterStatusKind.EnergyShield => "Energy Shield",
            MonsterStatusKind.Mir2RewardBonus => "Mir 2 Reward Bonus",
            MonsterStatusKind.Mir3RewardBonus => "Mir 3 Reward Bonus",
            _ => SplitPascalCase(status.Kind.ToString())
        };
    }
    /// <summary>
    /// Returns the caster's name, checking the local user before the scene's objects.
    /// SingleOrDefault throws if two objects share the id. Unknown objects with a positive id show
    /// as "Object" plus the id with group separators from the current culture (for example 1,234);
    /// a zero or negative id shows the localized unknown text.
    /// </summary>
    private string ResolveStatusCaster(long objectId)
    {
        if (_user?.ObjectId == objectId)
        {
            return _user.Name;
        }
        MapObject? caster = _objects.SingleOrDefault(candidate => candidate.ObjectId == objectId);
        return caster switch
        {
            PlayerObject player => player.Name,
            MonsterObject monster => monster.GetDisplayName(_language.Unknown),
            NpcObject npc => npc.Name,
            _ => objectId > 0 ? $"Object {objectId:N0}" : _language.Unknown
        };
    }
    /// <summary>
    /// Puts a space before each uppercase letter that follows a non-uppercase character, so
    /// "SoulShield" becomes "Soul Shield" and "Mir2Reward" becomes "Mir2 Reward". Runs of capitals
    /// stay together ("HPDrain" is unchanged), and strings shorter than two characters are returned
    /// as they are.
    /// </summary>
    private static string SplitPascalCase(string value)
    {
        if (value.Length < 2)
        {
            return value;
        }
        System.Text.StringBuilder builder = new(value.Length + 8);
        builder.Append(value[0]);
        for (int index = 1; index < value.Length; index++)
        {
            if (char.IsUpper(value[index]) && !char.IsUpper(value[index - 1]))
            {
                builder.Append(' ');
            }
            builder.Append(value[index]);
        }
        return builder.ToString();
    }
    /// <summary>
    /// No item tooltip is shown while an item or a belt shortcut is being dragged. Otherwise only
    /// the top window is asked for its hovered item, and if it has none the tooltip is cleared with
    /// null.
    /// </summary>
    private void UpdateItemTooltip()
    {
        ItemTooltipItem? tooltip = null;
        if (_heldItem is not null || _heldBeltShortcut is not null)
        {
            _itemTooltip?.Set(null);
            return;
        }
        FloatingWindow? topWindow = GetTopFloatingWindow(Viewport.Scale.ToLogical(_pointer));
        if (topWindow == FloatingWindow.Equipment
            && _equipmentWindow?.HoveredItem is EquipmentItemSnapshot hoveredEquipment)
        {
            // The equipment window reports a snapshot, so its definition is looked up through the
            // inventory to build the tooltip. Every other window below already returns a ready
            // ItemTooltipItem.
            tooltip = new ItemTooltipItem(
                hoveredEquipment.Id,
                _inventory.GetDefinition(hoveredEquipment.ItemDefinitionId),
                hoveredEquipment.Amount,
                hoveredEquipment.CurrentDurability,
                hoveredEquipment.AddedStats,
                hoveredEquipment.EnhancementStats,
                Progress: hoveredEquipment.Progress);
        }
        else if (topWindow == FloatingWindow.Inventory && _inventoryWindow?.HoveredItem is { } hoveredInventory)
        {
            tooltip = hoveredInventory;
        }
        else if (topWindow == FloatingWindow.Companion && _companionWindow?.HoveredItem is { } hoveredCompanion)
        {
            tooltip = hoveredCompanion;
        }
        else if (topWindow == FloatingWindow.Storage && _storageWindow?.HoveredItem is { } hoveredStorage)
        {
            tooltip = hoveredStorage;
        }
        else if (topWindow == FloatingWindow.Guild && _guildWindow?.HoveredItem is { } hoveredGuild)
        {
            tooltip = hoveredGuild;
        }
        else if (topWindow == FloatingWindow.Belt && _beltWindow?.HoveredItem is { } hoveredBelt)
        {
            tooltip = hoveredBelt;
        }
        else if (topWindow == FloatingWindow.Shop && _npcShopWindow?.HoveredItem is { } hoveredShop)
        {
            tooltip = hoveredShop;
        }
        else if (topWindow == FloatingWindow.Sell && _npcSellWindow?.HoveredItem is { } hoveredSell)
        {
            tooltip = hoveredSell;
        }
        else if (topWindow == FloatingWindow.BuyBack && _npcBuyBackWindow?.HoveredItem is { } hoveredBuyBack)
        {
            tooltip = hoveredBuyBack;
        }
        else if (topWindow == FloatingWindow.Repair && _npcRepairWindow?.HoveredItem is { } hoveredRepair)
        {
            tooltip = hoveredRepair;
        }
        else if (topWindow == FloatingWindow.DropFilter && _dropFilterWindow?.HoveredItem is { } hoveredDropFilter)
        {
            tooltip = hoveredDropFilter;
        }
        else if (topWindow == FloatingWindow.Bestiary && _bestiaryWindow?.HoveredItem is { } hoveredBestiary)
        {
            tooltip = hoveredBestiary;
        }
        else if (topWindow == FloatingWindow.Inspect && _playerInspectWindow?.HoveredItem is { } hoveredInspect)
        {
            tooltip = hoveredInspect;
        }
        else if (topWindow == FloatingWindow.Trade && _tradeWindow?.HoveredItem is { } hoveredTrade)
        {
            tooltip = hoveredTrade;
        }
        else if (topWindow == FloatingWindow.Upgrading && _upgradingWindow?.HoveredItem is { } hoveredUpgrading)
        {
            tooltip = hoveredUpgrading;
        }
        else if (topWindow == FloatingWindow.GameStore && _gameStoreWindow?.HoveredItem is { } hoveredStore)
        {
            tooltip = hoveredStore;
        }
        else if (topWindow == FloatingWindow.Marketplace && _marketplaceWindow?.HoveredItem is { } hoveredMarketplace)
        {
            tooltip = hoveredMarketplace;
        }
        else if (topWindow == FloatingWindow.Mailbox && _mailboxWindow?.HoveredItem is { } hoveredMailbox)
        {
            tooltip = hoveredMailbox;
        }
        _itemTooltip?.Set(tooltip);
    }
    /// <summary>
    /// Only the magic bar supplies magic tooltips; any other top window clears it.
    /// </summary>
    private void UpdateMagicTooltip()
    {
        PointF logical = Viewport.Scale.ToLogical(_pointer);
        MagicTooltipItem? tooltip = GetTopFloatingWindow(logical) == FloatingWindow.MagicBar
            ? _magicBar?.HoveredMagic
            : null;
        _magicTooltip?.Set(tooltip);
    }
    /// <summary>
    /// Sends a wheel event to the top window under the point, if it is one of the scrollable
    /// windows listed here. The result is false when no listed window is on top, its field is null,
    /// or the window's own Scroll returned false.
    /// </summary>
    public bool Scroll(Point point, int delta)
    {
        PointF logical = Viewport.Scale.ToLogical(point);
        return GetTopFloatingWindow(logical) switch
        {
            FloatingWindow.Inventory => _inventoryWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Companion => _companionWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Hermit => _hermitWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Storage => _storageWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Chat => _chatWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Npc => _npcWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Shop => _npcShopWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Sell => _npcSellWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.BuyBack => _npcBuyBackWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Repair => _npcRepairWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Upgrading => _upgradingWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.DropFilter => _dropFilterWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Mount => _mountWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Magic => _magicWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Bestiary => _bestiaryWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.PvpLog => _pvpLogWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Marketplace => _marketplaceWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.GameStore => _gameStoreWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Mailbox => _mailboxWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Tickets => _ticketsWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Guild => _guildWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.Group => _groupWindow?.Scroll(logical, delta) ?? false,
            FloatingWindow.GroupInvite => _groupInviteDialog?.Scroll(logical, delta) ?? false,
            FloatingWindow.Map => _mapWindow?.Scroll(logical, delta) ?? false,
            _ => false
        };
    }
    /// <summary>
    /// Raising any window also calls ShowInterface. MainView and its buttons always move together,
    /// with the buttons added last so they stay above the view. Remove does nothing for a window
    /// not yet in the list, so this also inserts new windows at the top.
    /// </summary>
    private void BringToFront(FloatingWindow window)
    {
        ShowInterface();
        if (window == FloatingWindow.MainView)
        {
            _floatingWindowOrder.Remove(FloatingWindow.MainView);
            _floatingWindowOrder.Remove(FloatingWindow.MainViewButtons);
            _floatingWindowOrder.Add(FloatingWindow.MainView);
            _floatingWindowOrder.Add(FloatingWindow.MainViewButtons);
            return;
        }
        _floatingWindowOrder.Remove(window);
        _floatingWindowOrder.Add(window);
    }
    /// <summary>
    /// Maps the enum to its window field. The field can be null when that window has not been
    /// created, which is why callers use `?.`; a value with no case here throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private IGameFloatingWindow GetFloatingWindow(FloatingWindow window) => window switch
    {
        FloatingWindow.MiniMap => _miniMap,
        FloatingWindow.MainView => _mainView,
        FloatingWindow.MainViewButtons => _mainViewButtons,
        FloatingWindow.MonsterTarget => _monsterTargetWindow,
        FloatingWindow.MagicBar => _magicBar,
        FloatingWindow.Belt => _beltWindow,
        FloatingWindow.Menu => _menuWindow,
        FloatingWindow.GameMaster => _gameMasterControlsWindow,
        FloatingWindow.AutoSettings => _autoSettingsWindow,
        FloatingWindow.Upgrading => _upgradingWindow,
        FloatingWindow.Inventory => _inventoryWindow,
        FloatingWindow.Equipment => _equipmentWindow,
        FloatingWindow.Hermit => _hermitWindow,
        FloatingWindow.Storage => _storageWindow,
        FloatingWindow.Chat => _chatWindow,
        FloatingWindow.Npc => _npcWindow,
        FloatingWindow.Shop => _npcShopWindow,
        FloatingWindow.Sell => _npcSellWindow,
        FloatingWindow.BuyBack => _npcBuyBackWindow,
        FloatingWindow.Repair => _npcRepairWindow,
        FloatingWindow.DropFilter => _dropFilterWindow,
        FloatingWindow.Mount => _mountWindow,
        FloatingWindow.Companion => _companionWindow,
        FloatingWindow.Magic => _magicWindow,
        FloatingWindow.Bestiary => _bestiaryWindow,
        FloatingWindow.PvpLog => _pvpLogWindow,
        FloatingWindow.Marketplace => _marketplaceWindow,
        FloatingWindow.GameStore => _gameStoreWindow,
        FloatingWindow.Mailbox => _mailboxWindow,
        FloatingWindow.Tickets => _ticketsWindow,
        FloatingWindow.Guild => _guildWindow,
        FloatingWindow.GuildMember => _guildMemberDialog,
        FloatingWindow.Group => _groupWindow,
        FloatingWindow.GroupInvite => _groupInviteDialog,
        FloatingWindow.Inspect => _playerInspectWindow,
        FloatingWindow.PlayerMenu => _playerContextMenu,
        FloatingWindow.Map => _mapWindow,
        FloatingWindow.Trade => _tradeWindow,
        _ => throw new ArgumentOutOfRangeException(nameof(window))
    };
    /// <summary>
    /// Returns null while the interface is hidden or when no eligible window contains the point.
    /// The scan starts at the last index because later entries are drawn on top.
    /// </summary>
    private FloatingWindow? GetTopFloatingWindow(PointF point)
    {
        if (InterfaceHidden)
        {
            return null;
        }
        for (int index = _floatingWindowOrder.Count - 1; index >= 0; index--)
        {
            FloatingWindow window = _floatingWindowOrder[index];
            if (_observation && !IsObservationInteractiveWindow(window))
            {
                continue;
            }
            if (ContainsFloatingWindow(window, point))
            {
                return window;
            }
        }
        return null;
    }
    private bool ContainsFloatingWindow(FloatingWindow window, PointF point) =>
        GetFloatingWindow(window)?.Contains(point) ?? false;
    /// <summary>
    /// A window that has captured the pointer gets the real point even when another window is on
    /// top. Every other window receives (-1, -1) in place of the point.
    /// </summary>
    private void MoveFloatingWindowPointer(PointF point)
    {
        FloatingWindow? owner = _capturedFloatingWindow ?? GetTopFloatingWindow(point);
        PointF outside = new(-1f, -1f);
        foreach (FloatingWindow window in _floatingWindowOrder)
        {
            if (_observation && !IsObservationInteractiveWindow(window))
            {
                continue;
            }
            if (GetFloatingWindow(window) is { } floatingWindow)
            {
                floatingWindow.PointerMove(window == owner ? point : outside);
            }
        }
    }
    /// <summary>
    /// Chat is visible during observation but is not included in the interactive set below, so it
    /// gets no pointer input then.
    /// </summary>
    private static bool IsObservationVisibleWindow(FloatingWindow window) => window is
        FloatingWindow.MiniMap or
        FloatingWindow.MainView or
        FloatingWindow.Inspect or
        FloatingWindow.Chat;
    private static bool IsObservationInteractiveWindow(FloatingWindow window) => window is
        FloatingWindow.MiniMap or FloatingWindow.MainView or FloatingWindow.Inspect;
    /// <summary>
    /// The controller target lock is released once the magic target is gone or dead. While the lock
    /// holds, the pointer is outside the world, the interface is being used, or there is no
    /// renderer, nothing is hovered; otherwise the renderer hit-tests the logical pointer.
    /// </summary>
    private void UpdateHover()
    {
        if (_magicTargetedMonster is null or { IsDead: true })
        {
            _controllerTargetLock = false;
        }
        if (_controllerTargetLock || !_pointerInWorld || IsInterfaceInteracting || _renderer is null)
        {
            _hoveredObject = null;
            return;
        }
        _hoveredObject = _renderer.HitTest(Viewport.Scale.ToLogical(_pointer));
    }
    /// <summary>
    /// Shows the first eligible monster among the hovered object, the targeted monster, the magic
    /// target and the auto-combat target. If none is eligible, SetTarget is not called and the
    /// window keeps whatever target it had before.
    /// </summary>
    private void UpdateMonsterTargetWindow()
    {
        MonsterObject? displayed = _hoveredObject as MonsterObject;
        if (!IsMonsterTargetWindowEligible(displayed))
        {
            displayed = _targetedMonster;
        }
        if (!IsMonsterTargetWindowEligible(displayed))
        {
            displayed = _magicTargetedMonster;
        }
        if (!IsMonsterTargetWindowEligible(displayed))
        {
            displayed = _autoCombatTarget as MonsterObject;
        }
        if (IsMonsterTargetWindowEligible(displayed))
        {
            _monsterTargetWindow?.SetTarget(displayed!);
        }
    }
    /// <summary>
    /// A monster qualifies when it is alive and is either owned by the user or passes the physical
    /// attack eligibility check.
    /// </summary>
    private bool IsMonsterTargetWindowEligible(MonsterObject? monster) =>
        monster is { IsDead: false } && (monster.OwnerObjectId == _user.ObjectId || IsEligiblePhysicalAttackTarget(monster));
    /// <summary>
    /// Returns null when nothing is hovered or when the world name display already shows that
    /// object's name, so the same name is not drawn twice.
    /// </summary>
    private string? GetHoverLabel()
    {
        MapObject? hovered = _hoveredObject;
        if (hovered is null || _worldNameDisplay.Shows(hovered))
        {
            return null;
        }
        return WorldNameLabel.GetText(hovered, _language.Unknown);
    }
}
