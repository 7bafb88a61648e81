// Stand-in for the PrivoRa game server: talking to the NPC on map 0 (its dialogue pages and their
// buttons, a guide to a placement) and its services: the shop with Quick Buy, selling with buy-back,
// and repairs, each priced by Shared's rules (ItemSaleRules, ItemRepairRules, BuyBackRules).
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>How far (in cells, either axis) a character may stand from the NPC it talks to.</summary>
    private const int NpcRange = 20;
    private const long ShopId = 1;
    private const string ShopName = "Void Goods";
    /// <summary>The shop's goods: item definition ids, and whether Quick Buy may restock them.</summary>
    private static readonly (long ItemDefinitionId, bool CanQuickBuy)[] ShopGoods = [];

    private readonly Dictionary<Character, NpcVisit> _npcVisits = [];
    /// <summary>Per character, the items sold and kept for buy-back (with their sale price), oldest first.</summary>
    private readonly Dictionary<Character, List<ItemInstanceDefinition>> _buyBack = [];
    /// <summary>Per character, the Quick Buy target amount per item definition.</summary>
    private readonly Dictionary<Character, Dictionary<long, int>> _quickBuyTargets = [];

    /// <summary>The NPC a character talks to and the one service of it that is open.</summary>
    private sealed class NpcVisit(long objectId)
    {
        public long ObjectId { get; } = objectId;
        /// <summary>The dialogue page shown last, whose buttons the client may press.</summary>
        public int Page { get; set; }
        public NpcService Service { get; set; }
    }

    /// <summary>A dialogue button: it shows another page, opens a service, or guides to a placement.</summary>
    private readonly record struct NpcChoice(int ButtonId, string Text, int Page = -1, NpcService Service = NpcService.None, long GuidePlacementId = 0);

    private sealed record NpcDialoguePage(string Text, NpcChoice[] Choices);

    private static readonly NpcDialoguePage[] NpcPages =
    [
        new("Welcome to the Void, traveller. I trade in what little drifts in here.",
        [
            new(1, "Buy goods", Service: NpcService.Buy),
            new(2, "Sell items", Service: NpcService.Sell),
            new(3, "Repair gear", Service: NpcService.Repair),
            new(4, "Ask for directions", Page: 1)
        ]),
        new("Lost already? I can show you the way.",
        [
            new(5, "Take me there", GuidePlacementId: 0),
            new(6, "Back", Page: 0)
        ])
    ];

    private void NpcInteract(Session session, NpcInteractMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        if (FindNpc(request.ObjectId) is not { } npc || !InNpcRange(character, npc))
        {
            Notice(session, "You are too far away to talk to them.");
            return;
        }
        // A new conversation ends the service the last one had open.
        CloseNpcService(session);
        _npcVisits[character] = new NpcVisit(npc.ObjectId);
        SendNpcPage(session, 0);
    }

    private void NpcButton(Session session, NpcButtonMessage request)
    {
        if (CurrentNpcVisit(session) is not { } visit) return;
        var choice = NpcPages[visit.Page].Choices.FirstOrDefault(value => value.ButtonId == request.ButtonId);
        if (choice.ButtonId == 0)
            throw new InvalidDataException($"NPC button {request.ButtonId} is not on the page shown.");
        if (choice.Page >= 0)
            SendNpcPage(session, choice.Page);
        else if (choice.GuidePlacementId != 0)
            session.Send(NetworkMessageId.NpcGuide, new NpcGuideMessage(choice.GuidePlacementId).Write);
        else
            OpenNpcService(session, visit, choice.Service);
    }

    private void NpcClose(Session session)
    {
        if (session.Character is { } character && _npcVisits.Remove(character))
            session.Send(NetworkMessageId.NpcDialogueClosed, default(NpcDialogueCloseMessage).Write);
    }

    /// <summary>After each step: a character that has walked out of the NPC's range ends the conversation.</summary>
    private void CheckNpcRange(Session session)
    {
        var character = session.Character!;
        if (_npcVisits.TryGetValue(character, out var visit) && (FindNpc(visit.ObjectId) is not { } npc || !InNpcRange(character, npc)))
            EndNpcVisit(session);
    }

    private void SendNpcPage(Session session, int page)
    {
        var visit = _npcVisits[session.Character!];
        visit.Page = page;
        var segments = new List<NpcPageSegment> { new(NpcPages[page].Text, 0) };
        foreach (var choice in NpcPages[page].Choices)
        {
            segments.Add(new("\n", 0));
            segments.Add(new(choice.Text, choice.ButtonId));
        }
        session.Send(NetworkMessageId.NpcPage, new NpcPageMessage(visit.ObjectId, FindNpc(visit.ObjectId)!.Name, segments).Write);
    }

    private void OpenNpcService(Session session, NpcVisit visit, NpcService service)
    {
        if (visit.Service != service) CloseNpcService(session);
        visit.Service = service;
        var character = session.Character!;
        switch (service)
        {
            case NpcService.Buy:
                SendShopState(session);
                break;
            case NpcService.Sell:
                SendSellState(session);
                SendBuyBackState(session);
                break;
            case NpcService.Repair:
                SendRepairState(session);
                break;
        }
    }

    /// <summary>Closes the service window the conversation has open, as the client closes each.</summary>
    private void CloseNpcService(Session session)
    {
        if (!_npcVisits.TryGetValue(session.Character!, out var visit)) return;
        switch (visit.Service)
        {
            case NpcService.Buy:
                session.Send(NetworkMessageId.NpcShopClosed, default(NpcShopClosedMessage).Write);
                break;
            case NpcService.Sell:
                session.Send(NetworkMessageId.NpcSellClosed, default(NpcSellClosedMessage).Write);
                break;
            case NpcService.Repair:
                session.Send(NetworkMessageId.NpcRepairClosed, default(NpcRepairClosedMessage).Write);
                break;
        }
        visit.Service = NpcService.None;
    }

    /// <summary>Walking away ends the open service and then the conversation.</summary>
    private void EndNpcVisit(Session session)
    {
        CloseNpcService(session);
        _npcVisits.Remove(session.Character!);
        session.Send(NetworkMessageId.NpcDialogueClosed, default(NpcDialogueCloseMessage).Write);
    }

    /// <summary>The conversation of this character, if its NPC is still in range; otherwise it ends.</summary>
    private NpcVisit? CurrentNpcVisit(Session session)
    {
        CheckNpcRange(session);
        return _npcVisits.GetValueOrDefault(session.Character!);
    }

    /// <summary>The open service a request belongs to; a request for a service that is not open gets a notice.</summary>
    private bool NpcServiceOpen(Session session, NpcService service)
    {
        if (CurrentNpcVisit(session)?.Service == service) return true;
        Notice(session, "Talk to the merchant first.");
        return false;
    }

    private static bool InNpcRange(Character character, NpcPlacement npc) =>
        Math.Max(Math.Abs(character.X - npc.X), Math.Abs(character.Y - npc.Y)) <= NpcRange;

    private void SendShopState(Session session)
    {
        var character = session.Character!;
        var targets = QuickBuyTargets(character);
        var stock = ShopGoods.Select(good =>
        {
            var definition = ItemDefinitionOf(good.ItemDefinitionId);
            return new NpcShopStockEntry(definition.Id, good.CanQuickBuy, targets.GetValueOrDefault(definition.Id),
                definition.Price, PurchaseLimit(character, definition));
        }).ToArray();
        session.Send(NetworkMessageId.NpcShopState, new NpcShopStateMessage(ShopId, ShopName, character.Gold, stock).Write);
    }

    /// <summary>
    /// As many as the bag has room for, up to the 20 stacks the client takes in one purchase; the
    /// gold is checked when buying, so a purchase past it is refused rather than hidden.
    /// </summary>
    private int PurchaseLimit(Character character, ItemDefinition definition) =>
        (int)Math.Min(20L * definition.StackSize, BagRoom(character, definition));

    private void NpcShopBuy(Session session, NpcShopBuyMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Buy)) return;
        var price = ShopGoods.Any(good => good.ItemDefinitionId == request.ItemId) ? ItemDefinitionOf(request.ItemId).Price : 0;
        FinishPurchase(session, BuyGoods(session.Character!, [new(request.ItemId, request.Amount, price)], quickBuy: false));
    }

    private void NpcQuickBuyTarget(Session session, NpcQuickBuyTargetMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Buy)) return;
        var character = session.Character!;
        if (!ShopGoods.Any(good => good.ItemDefinitionId == request.ItemId && good.CanQuickBuy)
            || request.Target > 20L * ItemDefinitionOf(request.ItemId).StackSize)
        {
            Notice(session, "That target cannot be kept here.");
        }
        else if (request.Target == 0)
            QuickBuyTargets(character).Remove(request.ItemId);
        else
            QuickBuyTargets(character)[request.ItemId] = request.Target;
        SendQuickBuyTargets(session);
        SendShopState(session);
    }

    private void NpcQuickBuy(Session session)
    {
        if (!NpcServiceOpen(session, NpcService.Buy)) return;
        var character = session.Character!;
        var items = QuickBuyPreview(character);
        session.Send(NetworkMessageId.NpcQuickBuyPreview,
            new NpcQuickBuyPreviewMessage(ShopId, character.Gold, items, items.Sum(item => item.Total)).Write);
    }

    private void NpcQuickBuyConfirm(Session session, NpcQuickBuyConfirmMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Buy)) return;
        FinishPurchase(session, request.ShopId != ShopId ? "That shop is not open." : QuickBuy(session.Character!, request.Items));
    }

    /// <summary>After a purchase or its refusal: the bag (when bought) and the shop as they are now.</summary>
    private void FinishPurchase(Session session, string? refusal)
    {
        if (refusal is null)
            SendInventory(session);
        else
            Notice(session, refusal);
        SendShopState(session);
    }

    /// <summary>
    /// What Quick Buy would buy now: for each Quick Buy good, the amount missing to its target in
    /// the bag, as far as bag room and gold go.
    /// </summary>
    internal IReadOnlyList<NpcQuickBuyPreviewEntry> QuickBuyPreview(Character character)
    {
        var targets = QuickBuyTargets(character);
        var gold = character.Gold;
        var items = new List<NpcQuickBuyPreviewEntry>();
        foreach (var good in ShopGoods.Where(good => good.CanQuickBuy))
        {
            var definition = ItemDefinitionOf(good.ItemDefinitionId);
            var amount = Math.Min(targets.GetValueOrDefault(definition.Id) - BagAmount(character, definition.Id), PurchaseLimit(character, definition));
            if (definition.Price > 0) amount = (int)Math.Min(amount, gold / definition.Price);
            if (amount <= 0) continue;
            items.Add(new(definition.Id, amount, definition.Price, definition.Price * amount));
            gold -= definition.Price * amount;
        }
        return items;
    }

    /// <summary>Buys confirmed Quick Buy rows; null when bought, else why not (nothing is bought then).</summary>
    internal string? QuickBuy(Character character, IReadOnlyList<NpcQuickBuyConfirmEntry> items) =>
        BuyGoods(character, items, quickBuy: true);

    private string? BuyGoods(Character character, IReadOnlyList<NpcQuickBuyConfirmEntry> items, bool quickBuy)
    {
        var definitions = new List<(ItemDefinition Definition, int Amount)>();
        long total = 0;
        foreach (var item in items)
        {
            if (!ShopGoods.Any(good => good.ItemDefinitionId == item.ItemId && (good.CanQuickBuy || !quickBuy)))
                return "That is not sold here.";
            var definition = ItemDefinitionOf(item.ItemId);
            // A price the client saw before a change is not honoured.
            if (item.UnitPrice != definition.Price) return $"The price of {definition.Name} has changed.";
            if (item.Amount > 20L * definition.StackSize) return $"That is more {definition.Name} than one purchase takes.";
            try { total = checked(total + definition.Price * item.Amount); }
            catch (OverflowException) { return "You do not have enough gold."; }
            definitions.Add((definition, item.Amount));
        }
        if (total > character.Gold) return "You do not have enough gold.";
        if (!TryAddToBag(character, definitions)) return "Your bag has no room for that.";
        character.Gold -= total;
        return null;
    }

    private void SendQuickBuyTargets(Session session) =>
        session.Send(NetworkMessageId.QuickBuyTargetsSnapshot, new QuickBuyTargetsSnapshotMessage(
            QuickBuyTargets(session.Character!).Select(target => new QuickBuyTargetSnapshotEntry(target.Key, target.Value)).ToArray()).Write);

    private Dictionary<long, int> QuickBuyTargets(Character character) =>
        _quickBuyTargets.TryGetValue(character, out var targets) ? targets : _quickBuyTargets[character] = [];

    private void SendSellState(Session session)
    {
        var character = session.Character!;
        var targets = QuickBuyTargets(character);
        var items = BagItems(character)
            .Where(item => SalePrice(item) > 0 && (ItemDefinitionOf(item.ItemDefinitionId).Restrictions & ItemRestrictions.CannotSell) == 0)
            .Select(item => new NpcSellItemEntry(item.Id, SalePrice(item), QuickSellMode.Never, targets.GetValueOrDefault(item.ItemDefinitionId)))
            .ToArray();
        // One quick-sell filter, the default, which marks nothing for sale.
        session.Send(NetworkMessageId.NpcSellState, new NpcSellStateMessage(character.Gold, 1, [new ItemFilterSummary(1, "Default", true)], items).Write);
    }

    private void NpcSellItems(Session session, NpcSellItemsMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Sell)) return;
        if (SellItems(session.Character!, request.Items) is { } refusal)
            Notice(session, refusal);
        else
            SendInventory(session);
        // The sell window waits for this state, sold or not.
        SendSellState(session);
        SendBuyBackState(session);
    }

    /// <summary>
    /// Sells bag items at ItemSaleRules' price and keeps them for buy-back; null when sold, else
    /// why not (nothing is sold then).
    /// </summary>
    internal string? SellItems(Character character, IReadOnlyList<NpcSellSelection> selections)
    {
        var sold = new List<(InventoryItemSnapshot Item, int Amount, long UnitPrice)>();
        long total = 0;
        foreach (var selection in selections)
        {
            if (BagItems(character).FirstOrDefault(item => item.Id == selection.ItemId) is not { Id: > 0 } item || selection.Amount > item.Amount)
                return "That item is no longer in your bag.";
            var definition = ItemDefinitionOf(item.ItemDefinitionId);
            if (item.IsLocked) return $"{definition.Name} is locked and cannot be sold.";
            var price = SalePrice(item);
            if (price <= 0 || (definition.Restrictions & ItemRestrictions.CannotSell) != 0) return $"{definition.Name} cannot be sold.";
            try { total = checked(total + price * selection.Amount); _ = checked(character.Gold + total); }
            catch (OverflowException) { return "You cannot carry that much gold."; }
            sold.Add((item, selection.Amount, price));
        }
        var buyBack = BuyBackItems(character);
        foreach (var (item, amount, price) in sold)
        {
            RemoveFromBag(character, item.Id, amount);
            // A part of a stack is kept under an id of its own; the rest stays in the bag.
            buyBack.Add(new(amount == item.Amount ? item.Id : NewItemId(), item.ItemDefinitionId, ItemOwnerType.AccountBuyBack,
                character.Id, 0, amount, item.CurrentDurability, item.Colour, item.AddedStats, item.EnhancementStats, item.IsLocked,
                price, item.Progress));
        }
        // The oldest sales go once more are kept than BuyBackRules allows.
        if (buyBack.Count > BuyBackRules.MaximumItems)
            buyBack.RemoveRange(0, buyBack.Count - BuyBackRules.MaximumItems);
        character.Gold += total;
        return null;
    }

    private long SalePrice(InventoryItemSnapshot item) =>
        ItemSaleRules.GetUnitPrice(ItemDefinitionOf(item.ItemDefinitionId), item.CurrentDurability, Stats.Combine(item.AddedStats, item.EnhancementStats));

    private void SendBuyBackState(Session session)
    {
        var character = session.Character!;
        var items = BuyBackItems(character).Select((item, slot) => new NpcBuyBackItemEntry(item.Id, item.ItemDefinitionId, slot,
            item.Amount, item.CurrentDurability, item.Colour, item.AddedStats, item.EnhancementStats, item.IsLocked,
            item.BuyBackUnitPrice, item.Progress)).ToArray();
        session.Send(NetworkMessageId.NpcBuyBackState, new NpcBuyBackStateMessage(character.Gold, items).Write);
    }

    private void NpcBuyBackPurchase(Session session, NpcBuyBackPurchaseMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Sell)) return;
        var character = session.Character!;
        var buyBack = BuyBackItems(character);
        var index = buyBack.FindIndex(item => item.Id == request.ItemId);
        string? refusal = index < 0 || request.Amount > buyBack[index].Amount ? "That item is no longer kept for you."
            : buyBack[index].BuyBackUnitPrice * request.Amount > character.Gold ? "You do not have enough gold."
            : null;
        if (refusal is null)
        {
            var item = buyBack[index];
            var returned = request.Amount == item.Amount ? item : item with { Id = NewItemId(), Amount = request.Amount };
            if (!TryReturnToBag(character, returned))
                refusal = "Your bag has no room for that.";
            else
            {
                character.Gold -= item.BuyBackUnitPrice * request.Amount;
                if (returned.Id == item.Id)
                    buyBack.RemoveAt(index);
                else
                    buyBack[index] = item with { Amount = item.Amount - request.Amount };
            }
        }
        if (refusal is null)
        {
            SendInventory(session);
            SendSellState(session);
        }
        else
            Notice(session, refusal);
        // The buy-back window waits for this state, bought or not.
        SendBuyBackState(session);
    }

    private List<ItemInstanceDefinition> BuyBackItems(Character character) =>
        _buyBack.TryGetValue(character, out var items) ? items : _buyBack[character] = [];

    private void SendRepairState(Session session)
    {
        var character = session.Character!;
        var items = RepairableItems(character)
            .Select(item => new NpcRepairItemEntry(item.Id, item.OwnerType, item.CurrentDurability, RepairCost(item)))
            .ToArray();
        session.Send(NetworkMessageId.NpcRepairState, new NpcRepairStateMessage(character.Gold, items).Write);
    }

    private void NpcRepairItems(Session session, NpcRepairItemsMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Repair)) return;
        if (RepairItems(session.Character!, request.Items) is { } refusal)
            Notice(session, refusal);
        else
            SendInventory(session);
        // The repair window stays busy until this state arrives.
        SendRepairState(session);
    }

    /// <summary>
    /// Repairs bag and worn items to full for ItemRepairRules' price; null when repaired, else why
    /// not (nothing is repaired then).
    /// </summary>
    internal string? RepairItems(Character character, IReadOnlyList<NpcRepairSelection> selections)
    {
        var repairable = RepairableItems(character).ToList();
        var chosen = new List<RepairableItem>();
        foreach (var selection in selections)
        {
            if (repairable.FirstOrDefault(item => item.Id == selection.ItemId && item.OwnerType == selection.OwnerType) is not { } item)
                return "That item needs no repair.";
            chosen.Add(item);
        }
        long total = 0;
        try { total = chosen.Aggregate(0L, (sum, item) => checked(sum + RepairCost(item))); }
        catch (OverflowException) { return "You do not have enough gold."; }
        if (total > character.Gold) return "You do not have enough gold.";
        foreach (var item in chosen)
            SetDurability(character, item.Id, item.OwnerType,
                WeaponRefineRules.MaximumDurability(ItemDefinitionOf(item.ItemDefinitionId), Stats.Combine(item.AddedStats, item.EnhancementStats)));
        character.Gold -= total;
        return null;
    }

    private sealed record RepairableItem(long Id, ItemOwnerType OwnerType, long ItemDefinitionId, int CurrentDurability, Stats AddedStats, Stats EnhancementStats);

    /// <summary>Bag and worn items below their full durability that ItemRepairRules lets be repaired.</summary>
    private IEnumerable<RepairableItem> RepairableItems(Character character) =>
        BagItems(character).Select(item => new RepairableItem(item.Id, ItemOwnerType.CharacterInventory, item.ItemDefinitionId, item.CurrentDurability, item.AddedStats, item.EnhancementStats))
            .Concat(EquippedItems(character).Select(item => new RepairableItem(item.Id, ItemOwnerType.CharacterEquipment, item.ItemDefinitionId, item.CurrentDurability, item.AddedStats, item.EnhancementStats)))
            .Where(item => ItemRepairRules.CanRepair(ItemDefinitionOf(item.ItemDefinitionId), item.CurrentDurability, Stats.Combine(item.AddedStats, item.EnhancementStats)));

    private long RepairCost(RepairableItem item) =>
        ItemRepairRules.GetRepairCost(ItemDefinitionOf(item.ItemDefinitionId), item.CurrentDurability, Stats.Combine(item.AddedStats, item.EnhancementStats));

    private int BagAmount(Character character, long itemDefinitionId) =>
        (int)Math.Min(int.MaxValue, BagItems(character).Where(item => item.ItemDefinitionId == itemDefinitionId).Sum(item => (long)item.Amount));
}
