// Stand-in for the PrivoRa game server: the game store. Goods are the item definitions marked for
// the store, priced by GameStoreRules in Game Gold (bought with money: the stand-in takes no
// payment, so a top-up is answered as not paid and the balance stays 0) and in Hunt Gold (earned by
// playing, one piece each interval up to the cap). A purchase delivers the items to the bag; its
// unused items may be refunded; the hair change it sells is used through ItemUseRequest.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

/// <summary>One purchase: the items delivered carry its id until they are used or refunded.</summary>
internal sealed record GameStoreReceipt(long Id, ItemDefinition Item, DateTime Created, GameStoreCurrency Currency, long UnitPrice, int Amount)
{
    public int Refunded { get; set; }
}

/// <summary>The account's store balances and receipts.</summary>
internal sealed class GameStoreAccount
{
    public long GameGold { get; set; }
    public long HuntGold { get; set; }
    /// <summary>Play time counted toward the next Hunt Gold piece.</summary>
    public TimeSpan HuntGoldPlayed { get; set; }
    public List<GameStoreReceipt> Receipts { get; } = [];
}

internal sealed partial class GameServer
{
    /// <summary>Hunt Gold earned for each full interval of play.</summary>
    private const long HuntGoldPerInterval = 1;
    private readonly Dictionary<Account, GameStoreAccount> _gameStore = [];
    private long _nextReceiptId;
    /// <summary>Up to when each player's time in the game has been counted toward Hunt Gold.</summary>
    private readonly Dictionary<Session, DateTime> _huntGoldCountedUntil = [];

    private GameStoreAccount GameStore(Account account) =>
        _gameStore.TryGetValue(account, out var store) ? store : _gameStore[account] = new();

    private static IEnumerable<ItemDefinition> StoreGoods(Character character) =>
        ItemCatalog.Where(item => item.GameStoreAvailable && GameStoreRules.IsValid(item) && ItemProfileRules.IsUsableBy(item, character.Profile))
            .OrderBy(item => item.GameStoreOrder);

    /// <summary>
    /// Brings the Hunt Gold earned by play up to date: the time since the last look counts while
    /// the character is in the game, and each full interval adds a piece until the cap.
    /// </summary>
    private void EarnHuntGold(Session session)
    {
        var store = GameStore(session.Character!.Account);
        var now = DateTime.UtcNow;
        store.HuntGoldPlayed += now - _huntGoldCountedUntil.GetValueOrDefault(session, now);
        _huntGoldCountedUntil[session] = now;
        var interval = TimeSpan.FromMilliseconds(GameStoreRules.HuntGoldIntervalMilliseconds);
        for (; store.HuntGoldPlayed >= interval; store.HuntGoldPlayed -= interval)
            store.HuntGold = Math.Min(GameStoreRules.HuntGoldEarningCap, store.HuntGold + HuntGoldPerInterval);
    }

    /// <summary>Units of the receipt still in the bag or storage and not used.</summary>
    private static int Refundable(Character character, GameStoreReceipt receipt) =>
        character.Items.Concat(character.Account.Storage)
            .Where(item => item.Progress.GameStorePurchaseId == receipt.Id && !item.Progress.GameStoreUsed).Sum(item => item.Amount);

    private void GameStoreRequest(Session session, GameStoreRequestMessage request)
    {
        var character = session.Character!;
        var store = GameStore(character.Account);
        EarnHuntGold(session);
        var message = request.Action switch
        {
            GameStoreAction.Buy => BuyFromStore(session, store, request),
            GameStoreAction.Refund => Refund(session, store, request),
            // The stand-in can take no payment: nothing is credited.
            GameStoreAction.TestTopUp => "The payment was not taken; no Game Gold was added.",
            _ => string.Empty
        };
        if (request.Action != GameStoreAction.Query) session.Log($"game store {request.Action} {request.ItemId} x{request.Amount}: {message}");
        var receipts = store.Receipts.OrderByDescending(receipt => receipt.Id).Skip(request.Page * GameStoreRules.PageSize).Take(GameStoreRules.PageSize)
            .Select(receipt =>
            {
                var refundable = Refundable(character, receipt);
                return new GameStoreReceiptSnapshot(receipt.Id, receipt.Item.Id, receipt.Item.Name, receipt.Created.Ticks, receipt.Currency,
                    receipt.UnitPrice, receipt.Amount, receipt.Refunded, Math.Min(refundable, receipt.Amount - receipt.Refunded), false);
            }).ToArray();
        var remaining = GameStoreRules.HuntGoldIntervalMilliseconds - (int)store.HuntGoldPlayed.TotalMilliseconds;
        session.Send(NetworkMessageId.GameStoreState, new GameStoreStateMessage(store.GameGold, store.HuntGold, Math.Clamp(remaining, 1, GameStoreRules.HuntGoldIntervalMilliseconds),
            request.Page, store.Receipts.Count, StoreGoods(character).Select(item => item.Id).ToArray(), receipts, request.RequestId, message).Write);
    }

    private string BuyFromStore(Session session, GameStoreAccount store, GameStoreRequestMessage request)
    {
        var character = session.Character!;
        if (StoreGoods(character).Where(item => item.Id == request.ItemId).Select(item => (ItemDefinition?)item).SingleOrDefault() is not { } item)
            return "That item is not sold in the store.";
        var price = GameStoreRules.Price(item, request.Currency);
        if (price <= 0) return "That item is not sold for this currency.";
        if (price != request.UnitPrice) return "The price has changed; please try again.";
        if (request.Amount > GameStoreRules.MaximumPurchaseAmount) return "Too many at once.";
        var total = price * request.Amount;
        var balance = request.Currency == GameStoreCurrency.GameGold ? store.GameGold : store.HuntGold;
        if (balance < total) return request.Currency == GameStoreCurrency.GameGold ? "Not enough Game Gold." : "Not enough Hunt Gold.";
        // The purchase fills free slots of its own, so its items keep its receipt and stack with no others.
        var slots = FreeBagSlots(character).Take((request.Amount + item.StackSize - 1) / item.StackSize).ToArray();
        if (slots.Length * (long)item.StackSize < request.Amount) return "Your bag is full.";
        var receipt = new GameStoreReceipt(++_nextReceiptId, item, DateTime.UtcNow, request.Currency, price, request.Amount);
        store.Receipts.Add(receipt);
        if (request.Currency == GameStoreCurrency.GameGold) store.GameGold -= total;
        else store.HuntGold -= total;
        // Hunt Gold purchases are bound to the character.
        for (var (index, left) = (0, request.Amount); left > 0; index++, left -= item.StackSize)
        {
            var delivered = NewItem(item, Math.Min(left, item.StackSize));
            delivered.Progress = delivered.Progress with { GameStorePurchaseId = receipt.Id, IsBound = request.Currency == GameStoreCurrency.HuntGold };
            (delivered.Owner, delivered.Slot) = (ItemOwnerType.CharacterInventory, slots[index]);
            character.Items.Add(delivered);
        }
        SendInventory(session);
        return $"{item.Name} x{request.Amount} is in your bag.";
    }

    /// <summary>Unused delivered items go back, and their price with them.</summary>
    private string Refund(Session session, GameStoreAccount store, GameStoreRequestMessage request)
    {
        var character = session.Character!;
        if (store.Receipts.FirstOrDefault(value => value.Id == request.ReceiptId) is not { } receipt) return "That purchase was not found.";
        if (request.Amount > Math.Min(Refundable(character, receipt), receipt.Amount - receipt.Refunded)) return "Only unused items may be refunded.";
        var left = request.Amount;
        foreach (var item in character.Items.Concat(character.Account.Storage)
                     .Where(item => item.Progress.GameStorePurchaseId == receipt.Id && !item.Progress.GameStoreUsed).ToArray())
        {
            var taken = Math.Min(left, item.Amount);
            if ((item.Amount -= taken) == 0)
            {
                character.Items.Remove(item);
                character.Account.Storage.Remove(item);
            }
            if ((left -= taken) == 0) break;
        }
        receipt.Refunded += request.Amount;
        if (receipt.Currency == GameStoreCurrency.GameGold) store.GameGold += receipt.UnitPrice * request.Amount;
        else store.HuntGold += receipt.UnitPrice * request.Amount;
        SendInventory(session);
        return $"{receipt.Item.Name} x{request.Amount} refunded.";
    }

    /// <summary>A hair change bought in the store: the style (CharacterAppearanceRules) and colour chosen, seen by everyone.</summary>
    private void UseHairChange(Session session, ItemInstance voucher, ItemUseRequestMessage request)
    {
        var character = session.Character!;
        var result = CharacterAppearanceRules.IsValidHair(character.Profile, character.Class, character.Gender, request.Hair)
            ? ItemUseResult.Success : ItemUseResult.Unsupported;
        session.Log($"hair change {voucher.Id} to style {request.Hair}: {result}");
        if (result == ItemUseResult.Success)
        {
            (character.Hair, character.HairColour) = (request.Hair, request.Colour);
            TakeFromBag(character, voucher.Id, 1);
        }
        session.Send(NetworkMessageId.ItemUseResult, new ItemUseResultMessage(result, ItemSubType.None, 0).Write);
        if (result != ItemUseResult.Success) return;
        SendInventory(session);
        SendEquipmentChange(session);
    }

    /// <summary>
    /// The item uses that are not the bag's own: food for the companion (from the bag or the
    /// companion bag) and the store's hair change, which carries the chosen style and colour.
    /// </summary>
    private bool UseCompanionOrStoreItem(Session session, ItemUseRequestMessage request)
    {
        var item = session.Character!.Items.FirstOrDefault(value => value.Id == request.ItemId && ItemOwnerRules.IsCarried(value.Owner));
        switch (item?.Definition.SubType)
        {
            case ItemSubType.CompanionFood:
                FeedCompanion(session, item);
                return true;
            case ItemSubType.AppearanceChange when item.Owner == ItemOwnerType.CharacterInventory:
                UseHairChange(session, item, request);
                return true;
            default:
                return false;
        }
    }
}
