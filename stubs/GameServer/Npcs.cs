// Stand-in for the PrivoRa game server: talking to the NPCs (dialogue pages and their buttons, a
// guide to an NPC's placement) and their services: the shop with Quick Buy, selling with
// buy-back, and repairs, priced by Shared's rules (ItemSaleRules, ItemRepairRules, BuyBackRules).
// For other jobs (town work): QuickBuyPreview, QuickBuy, SellItems, SellableItems, RepairItems and
// RepairableItems do the work for a character and leave telling the client to the caller.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>How far (in cells, on either axis) a character may stand from the NPC it talks to.</summary>
    private const int NpcRange = 10;
    /// <summary>The client takes at most 20 stacks of an item in one purchase or Quick Buy target.</summary>
    private const int MaximumPurchaseStacks = 20;
    private const long ShopId = 1;
    private const string ShopName = "Town Goods";

    /// <summary>The shop's goods (every NPC's shop is this one): item definition ids, and whether Quick Buy restocks them.</summary>
    internal static readonly (long ItemDefinitionId, bool CanQuickBuy)[] ShopGoods =
    [
        (Content.HealthPotionId, true),
        (Content.ManaPotionId, true),
        (Content.WoodenSwordId, false),
    ];

    private readonly Dictionary<Character, NpcVisit> _npcVisits = [];
    /// <summary>Per character, the items sold and kept for buy-back with the unit price they sold at, oldest first.</summary>
    private readonly Dictionary<Character, List<(ItemInstance Item, long UnitPrice)>> _buyBack = [];
    /// <summary>Per character, the Quick Buy target amount per item definition.</summary>
    private readonly Dictionary<Character, Dictionary<long, int>> _quickBuyTargets = [];

    /// <summary>The NPC a character talks to, the page it was shown last and the one service of it that is open.</summary>
    private sealed class NpcVisit(Npc npc)
    {
        public Npc Npc { get; } = npc;
        public int Page { get; set; }
        public NpcService Service { get; set; }
    }

    /// <summary>A dialogue button: it shows another page, opens a service, or guides to a placement.</summary>
    private readonly record struct NpcChoice(int ButtonId, string Text, int Page = -1, NpcService Service = NpcService.None, long GuidePlacementId = 0);

    private const int MainPage = 0, DirectionsPage = 1;

    private static string NpcPageText(int page) => page == MainPage
        ? "Welcome to the town, traveller. What do you need?"
        : "Lost already? I can show you the way.";

    /// <summary>The main page opens the services; the directions page guides to each NPC's placement.</summary>
    private static NpcChoice[] NpcChoices(int page) => page == MainPage
        ?
        [
            new(1, "Buy goods", Service: NpcService.Buy),
            new(2, "Sell items", Service: NpcService.Sell),
            new(3, "Repair gear", Service: NpcService.Repair),
            new(4, "Ask for directions", Page: DirectionsPage),
        ]
        :
        [
            .. Content.NpcPlacements.Where(placement => placement.Enabled)
                .Select(placement => new NpcChoice(10 + (int)placement.Id, $"Take me to the {placement.EnglishName}", GuidePlacementId: placement.Id)),
            new(5, "Back", Page: MainPage),
        ];

    private void NpcInteract(Session session, NpcInteractMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        if (_npcs.GetValueOrDefault(request.ObjectId) is not { } npc)
        {
            Notice(session, "There is no one there to talk to.");
            return;
        }
        if (!InNpcRange(character, npc))
        {
            Notice(session, "You are too far away to talk to them.");
            return;
        }
        // A new conversation ends the service the last one had open.
        CloseNpcService(session);
        _npcVisits[character] = new NpcVisit(npc);
        SendNpcPage(session, MainPage);
    }

    private void NpcButton(Session session, NpcButtonMessage request)
    {
        // A click that crossed the end of the conversation, or a page change, is stale: nothing to do.
        if (CurrentNpcVisit(session) is not { } visit
            || NpcChoices(visit.Page).FirstOrDefault(value => value.ButtonId == request.ButtonId) is not { ButtonId: > 0 } choice)
        {
            session.Log($"NPC button {request.ButtonId} is not on the page shown; ignored");
            return;
        }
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
        if (_npcVisits.TryGetValue(character, out var visit) && !InNpcRange(character, visit.Npc))
        {
            session.Log($"out of the {visit.Npc.Placement.EnglishName}'s range: {visit.Service} and the conversation end");
            CloseNpcService(session);
            _npcVisits.Remove(character);
            session.Send(NetworkMessageId.NpcDialogueClosed, default(NpcDialogueCloseMessage).Write);
        }
    }

    private void SendNpcPage(Session session, int page)
    {
        var visit = _npcVisits[session.Character!];
        visit.Page = page;
        var segments = new List<NpcPageSegment> { new(NpcPageText(page), 0) };
        foreach (var choice in NpcChoices(page))
        {
            segments.Add(new("\n", 0));
            segments.Add(new(choice.Text, choice.ButtonId));
        }
        session.Send(NetworkMessageId.NpcPage, new NpcPageMessage(visit.Npc.ObjectId, visit.Npc.Placement.EnglishName, segments).Write);
    }

    /// <summary>Opens the service's window; the one open before is closed first.</summary>
    private void OpenNpcService(Session session, NpcVisit visit, NpcService service)
    {
        if (visit.Service != service) CloseNpcService(session);
        visit.Service = service;
        switch (service)
        {
            case NpcService.Buy:
                SendQuickBuyTargets(session);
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

    /// <summary>Closes the service window the conversation has open, with the message the client closes it by.</summary>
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

    private NpcVisit? CurrentNpcVisit(Session session)
    {
        CheckNpcRange(session);
        return _npcVisits.GetValueOrDefault(session.Character!);
    }

    /// <summary>Whether the service is open in the character's conversation; a request for one that is not gets a notice.</summary>
    private bool NpcServiceOpen(Session session, NpcService service)
    {
        if (CurrentNpcVisit(session)?.Service == service) return true;
        Notice(session, "Talk to a merchant first.");
        return false;
    }

    private static bool InNpcRange(Character character, Npc npc) =>
        character.MapId == npc.Placement.MapId
        && Math.Max(Math.Abs(character.X - npc.Placement.X), Math.Abs(character.Y - npc.Placement.Y)) <= NpcRange;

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
    /// As many as the bag has room for, up to 20 stacks. Gold is checked when buying, so a purchase
    /// past it is refused rather than hidden.
    /// </summary>
    private static int PurchaseLimit(Character character, ItemDefinition definition) =>
        (int)Math.Min((long)MaximumPurchaseStacks * definition.StackSize, BagRoom(character, definition));

    /// <summary>How many of the definition the bag takes: the room left in its stacks and a full stack per free slot.</summary>
    private static long BagRoom(Character character, ItemDefinition definition) =>
        Bag(character).Where(stack => CanStack(stack, definition)).Sum(stack => (long)definition.StackSize - stack.Amount)
            + (long)FreeBagSlots(character).Count() * definition.StackSize;

    private void NpcShopBuy(Session session, NpcShopBuyMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Buy)) return;
        var price = ShopGoods.Any(good => good.ItemDefinitionId == request.ItemId) ? ItemDefinitionOf(request.ItemId).Price : 0;
        FinishPurchase(session, BuyGoods(session.Character!, [new(request.ItemId, request.Amount, price)], quickBuy: false));
    }

    private void NpcQuickBuyTarget(Session session, NpcQuickBuyTargetMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Buy)) return;
        var targets = QuickBuyTargets(session.Character!);
        if (!ShopGoods.Any(good => good.ItemDefinitionId == request.ItemId && good.CanQuickBuy)
            || request.Target > (long)MaximumPurchaseStacks * ItemDefinitionOf(request.ItemId).StackSize)
            Notice(session, "That target cannot be kept here.");
        else if (request.Target == 0)
            targets.Remove(request.ItemId);
        else
            targets[request.ItemId] = request.Target;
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

    /// <summary>After a purchase, or its refusal: the bag when bought, and the shop as it is now.</summary>
    private void FinishPurchase(Session session, string? refusal)
    {
        if (refusal is null)
            SendInventory(session);
        else
            Notice(session, refusal);
        SendShopState(session);
    }

    /// <summary>
    /// What Quick Buy would buy now: of each Quick Buy good, what the bag lacks of its target, as far
    /// as bag room and gold go.
    /// </summary>
    internal IReadOnlyList<NpcQuickBuyPreviewEntry> QuickBuyPreview(Character character)
    {
        var targets = QuickBuyTargets(character);
        var gold = character.Gold;
        var items = new List<NpcQuickBuyPreviewEntry>();
        foreach (var good in ShopGoods.Where(good => good.CanQuickBuy))
        {
            var definition = ItemDefinitionOf(good.ItemDefinitionId);
            var lacking = targets.GetValueOrDefault(definition.Id) - Bag(character).Where(item => item.DefinitionId == definition.Id).Sum(item => (long)item.Amount);
            var amount = Math.Min(lacking, PurchaseLimit(character, definition));
            if (definition.Price > 0) amount = Math.Min(amount, gold / definition.Price);
            if (amount <= 0) continue;
            items.Add(new(definition.Id, (int)amount, definition.Price, definition.Price * amount));
            gold -= definition.Price * amount;
        }
        return items;
    }

    /// <summary>Buys Quick Buy rows as confirmed; null when bought, else why not (and nothing is bought).</summary>
    internal string? QuickBuy(Character character, IReadOnlyList<NpcQuickBuyConfirmEntry> items) =>
        BuyGoods(character, items, quickBuy: true);

    private string? BuyGoods(Character character, IReadOnlyList<NpcQuickBuyConfirmEntry> items, bool quickBuy)
    {
        long total = 0;
        var slots = 0L;
        foreach (var item in items)
        {
            if (!ShopGoods.Any(good => good.ItemDefinitionId == item.ItemId && (good.CanQuickBuy || !quickBuy)))
                return "That is not sold here.";
            var definition = ItemDefinitionOf(item.ItemId);
            // A price the client saw before a change is not honoured.
            if (item.UnitPrice != definition.Price) return $"The price of {definition.Name} has changed.";
            if (item.Amount > (long)MaximumPurchaseStacks * definition.StackSize) return $"That is more {definition.Name} than one purchase takes.";
            try { total = checked(total + definition.Price * item.Amount); }
            catch (OverflowException) { return "You do not have enough gold."; }
            // The free slots this good needs once its own stacks are full.
            var stackRoom = BagRoom(character, definition) - (long)FreeBagSlots(character).Count() * definition.StackSize;
            slots += (Math.Max(0, item.Amount - stackRoom) + definition.StackSize - 1) / definition.StackSize;
        }
        if (total > character.Gold) return "You do not have enough gold.";
        if (slots > FreeBagSlots(character).Count()) return "Your bag has no room for that.";
        foreach (var item in items)
            TryAddToBag(character, ItemDefinitionOf(item.ItemId), item.Amount);
        ChangeGold(character, -total);
        return null;
    }

    private void SendQuickBuyTargets(Session session) =>
        session.Send(NetworkMessageId.QuickBuyTargetsSnapshot, new QuickBuyTargetsSnapshotMessage(
            [.. QuickBuyTargets(session.Character!).Select(target => new QuickBuyTargetSnapshotEntry(target.Key, target.Value))]).Write);

    private Dictionary<long, int> QuickBuyTargets(Character character) =>
        _quickBuyTargets.TryGetValue(character, out var targets) ? targets : _quickBuyTargets[character] = [];

    private void SendSellState(Session session)
    {
        var character = session.Character!;
        var targets = QuickBuyTargets(character);
        var quickSell = Filters(character.Account).QuickSell;
        var items = SellableItems(character)
            .Select(item => new NpcSellItemEntry(item.Id, SalePrice(item), QuickSellModeOf(character, item.DefinitionId), targets.GetValueOrDefault(item.DefinitionId)))
            .ToArray();
        session.Send(NetworkMessageId.NpcSellState, new NpcSellStateMessage(character.Gold, quickSell.ActiveId, quickSell.Summaries, items).Write);
    }

    /// <summary>The bag items a merchant buys: priced above zero and not restricted from sale (locked ones are listed, and refused).</summary>
    internal static IEnumerable<ItemInstance> SellableItems(Character character) =>
        Bag(character).Where(item => SalePrice(item) > 0 && (item.Definition.Restrictions & ItemRestrictions.CannotSell) == 0);

    private void NpcSellItems(Session session, NpcSellItemsMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Sell)) return;
        var refusal = SellItems(session.Character!, request.Items);
        if (refusal is not null) Notice(session, refusal);
        // The sell window waits for this state, sold or not. It goes before the bag: the window
        // draws its tray from the bag, and the sold items leave the tray with this state.
        SendSellState(session);
        if (refusal is null) SendInventory(session);
        SendBuyBackState(session);
    }

    /// <summary>
    /// Sells bag items at ItemSaleRules' price and keeps them for buy-back; null when sold, else
    /// why not (and nothing is sold).
    /// </summary>
    internal string? SellItems(Character character, IReadOnlyList<NpcSellSelection> selections)
    {
        long total = 0;
        foreach (var selection in selections)
        {
            if (Bag(character).FirstOrDefault(item => item.Id == selection.ItemId) is not { } item || selection.Amount > item.Amount)
                return "That item is no longer in your bag.";
            if (item.IsLocked) return $"{item.Definition.Name} is locked and cannot be sold.";
            if (!SellableItems(character).Contains(item)) return $"{item.Definition.Name} cannot be sold.";
            try { total = checked(total + SalePrice(item) * selection.Amount); _ = checked(character.Gold + total); }
            catch (OverflowException) { return "You cannot carry that much gold."; }
        }
        var buyBack = BuyBackItems(character);
        foreach (var selection in selections)
        {
            var price = SalePrice(Bag(character).First(item => item.Id == selection.ItemId));
            var sold = TakeFromBag(character, selection.ItemId, selection.Amount)!;
            sold.Owner = ItemOwnerType.AccountBuyBack;
            buyBack.Add((sold, price));
        }
        // Once more are kept than BuyBackRules allows, the oldest sales go.
        if (buyBack.Count > BuyBackRules.MaximumItems)
            buyBack.RemoveRange(0, buyBack.Count - BuyBackRules.MaximumItems);
        ChangeGold(character, total);
        return null;
    }

    private static long SalePrice(ItemInstance item) =>
        ItemSaleRules.GetUnitPrice(item.Definition, item.Durability, Modifications(item));

    private void SendBuyBackState(Session session)
    {
        var character = session.Character!;
        var items = BuyBackItems(character).Select((kept, slot) => new NpcBuyBackItemEntry(kept.Item.Id, kept.Item.DefinitionId, slot,
            kept.Item.Amount, kept.Item.Durability, kept.Item.Colour, kept.Item.AddedStats, kept.Item.EnhancementStats, kept.Item.IsLocked,
            kept.UnitPrice, kept.Item.Progress)).ToArray();
        session.Send(NetworkMessageId.NpcBuyBackState, new NpcBuyBackStateMessage(character.Gold, items).Write);
    }

    private void NpcBuyBackPurchase(Session session, NpcBuyBackPurchaseMessage request)
    {
        if (!NpcServiceOpen(session, NpcService.Sell)) return;
        var refusal = BuyBack(session.Character!, request.ItemId, request.Amount);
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

    /// <summary>Returns (part of) a kept item to the bag for the price it sold at; null when bought, else why not.</summary>
    private string? BuyBack(Character character, long itemId, int amount)
    {
        var buyBack = BuyBackItems(character);
        var index = buyBack.FindIndex(kept => kept.Item.Id == itemId);
        if (index < 0 || amount > buyBack[index].Item.Amount) return "That item is no longer kept for you.";
        var (item, price) = buyBack[index];
        if (price * amount > character.Gold) return "You do not have enough gold.";
        if (!CanAddToBag(character, item.Definition, amount)) return "Your bag has no room for that.";
        var returned = item;
        if (amount < item.Amount)
            returned = SplitOff(item, amount);
        else
            buyBack.RemoveAt(index);
        TryAddToBag(character, returned);
        ChangeGold(character, -price * amount);
        return null;
    }

    private List<(ItemInstance Item, long UnitPrice)> BuyBackItems(Character character) =>
        _buyBack.TryGetValue(character, out var items) ? items : _buyBack[character] = [];

    private void SendRepairState(Session session)
    {
        var character = session.Character!;
        var items = RepairableItems(character)
            .Select(item => new NpcRepairItemEntry(item.Id, item.Owner, item.Durability, RepairCost(item)))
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

    /// <summary>Bag and worn items below their full durability that ItemRepairRules lets be repaired.</summary>
    internal static IEnumerable<ItemInstance> RepairableItems(Character character) =>
        character.Items.Where(item => item.Owner is ItemOwnerType.CharacterInventory or ItemOwnerType.CharacterEquipment
            && ItemRepairRules.CanRepair(item.Definition, item.Durability, Modifications(item)));

    /// <summary>
    /// Repairs bag and worn items to their full durability for ItemRepairRules' price; null when
    /// repaired, else why not (and nothing is repaired).
    /// </summary>
    internal string? RepairItems(Character character, IReadOnlyList<NpcRepairSelection> selections)
    {
        var chosen = new List<ItemInstance>();
        long total = 0;
        foreach (var selection in selections)
        {
            if (RepairableItems(character).FirstOrDefault(item => item.Id == selection.ItemId && item.Owner == selection.OwnerType) is not { } item)
                return "That item needs no repair.";
            try { total = checked(total + RepairCost(item)); }
            catch (OverflowException) { return "You do not have enough gold."; }
            chosen.Add(item);
        }
        if (total > character.Gold) return "You do not have enough gold.";
        foreach (var item in chosen)
            item.Durability = WeaponRefineRules.MaximumDurability(item.Definition, Modifications(item));
        ChangeGold(character, -total);
        return null;
    }

    private static long RepairCost(ItemInstance item) =>
        ItemRepairRules.GetRepairCost(item.Definition, item.Durability, Modifications(item));

    /// <summary>What the item's own stats add to its definition, as the client prices and repairs it.</summary>
    private static Stats Modifications(ItemInstance item) => PrivoRa.Shared.Stats.Combine(item.AddedStats, item.EnhancementStats);

    private static ItemDefinition ItemDefinitionOf(long itemDefinitionId) => ItemCatalog.First(definition => definition.Id == itemDefinitionId);
}
