// Stand-in for the PrivoRa game server: the marketplace, with MarketplacePolicy.Default's fee, tax,
// duration and limits. A listing holds its item in escrow; a buyer's gold goes to the seller less
// the tax and the item to the buyer's mailbox; a cancelled listing's item goes back to the seller's
// mailbox, as the client tells them. Each account's sales and purchases are kept for its history.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed class MarketListing(long id, Character seller, ItemInstance item, long unitPrice, DateTime created)
{
    public long Id { get; } = id;
    public Character Seller { get; } = seller;
    public ItemInstance Item { get; } = item;
    public long UnitPrice { get; } = unitPrice;
    public DateTime Created { get; } = created;
    public DateTime Expires => Created.AddDays(MarketplacePolicy.Default.DurationDays);
}

internal sealed record MarketActivity(long Id, DateTime Occurred, long ListingId, ItemInstance Item, int Quantity, long UnitPrice, long Tax,
    Character Seller, Character Buyer);

internal sealed partial class GameServer
{
    private const int MarketplacePageSize = 20;
    private readonly List<MarketListing> _listings = [];
    private readonly List<MarketActivity> _marketActivities = [];
    private long _nextListingId;
    private long _nextActivityId;

    private IEnumerable<MarketListing> OpenListings() => _listings.Where(listing => listing.Expires > DateTime.UtcNow);

    private MarketplaceListingSnapshot Snapshot(MarketListing listing)
    {
        var sales = _marketActivities.Where(activity => activity.Item.DefinitionId == listing.Item.DefinitionId).ToArray();
        var quantity = sales.Sum(sale => (long)sale.Quantity);
        var item = listing.Item;
        return new(listing.Id, listing.Seller.Name, listing.UnitPrice, listing.Created, listing.Expires,
            new(item.Id, item.DefinitionId, item.Amount, item.Durability, item.Colour, item.AddedStats, item.EnhancementStats, item.Progress),
            quantity == 0 ? default : new(quantity, sales[^1].UnitPrice, sales.Sum(sale => sale.UnitPrice * sale.Quantity) / quantity));
    }

    private void SendMarketplaceAccount(Session session) =>
        session.Send(NetworkMessageId.MarketplaceAccountState, new MarketplaceAccountStateMessage(MarketplacePolicy.Default,
            OpenListings().Where(listing => listing.Seller.Account == session.Character!.Account).Select(Snapshot).ToArray()).Write);

    private void SearchMarketplace(Session session, MarketplaceSearchRequestMessage request)
    {
        var character = session.Character!;
        var matches = OpenListings().Where(listing =>
        {
            var definition = listing.Item.Definition;
            return definition.Name.Contains(request.ItemName, StringComparison.OrdinalIgnoreCase)
                && listing.Seller.Name.Contains(request.SellerName, StringComparison.OrdinalIgnoreCase)
                && (request.Profile is not { } profile || ItemProfileRules.IsUsableBy(definition, profile))
                && (request.Type is not { } type || definition.Type == type)
                && (request.Rarity is not { } rarity || definition.Rarity == rarity)
                && (!request.UsableOnly || ItemUseRules.MeetsRequirements(definition, character.Class, character.Level)
                    && ItemProfileRules.IsUsableBy(definition, character.Profile));
        });
        matches = request.Sort switch
        {
            MarketplaceSortOrder.EndingSoon => matches.OrderBy(listing => listing.Expires),
            MarketplaceSortOrder.PriceLowToHigh => matches.OrderBy(listing => listing.UnitPrice),
            MarketplaceSortOrder.PriceHighToLow => matches.OrderByDescending(listing => listing.UnitPrice),
            _ => matches.OrderByDescending(listing => listing.Created)
        };
        var all = matches.ToArray();
        session.Send(NetworkMessageId.MarketplaceSearchResult, new MarketplaceSearchResultMessage(request.SearchId, request.Page, all.Length,
            all.Skip(request.Page * MarketplacePageSize).Take(MarketplacePageSize).Select(Snapshot).ToArray()).Write);
    }

    private void MarketplaceResult(Session session, MarketplaceMutationKind kind, MarketplaceMutationResult result)
    {
        session.Log($"marketplace {kind}: {result.Result}");
        session.Send(NetworkMessageId.MarketplaceMutationResult, new MarketplaceMutationResultMessage(kind, result.Result, result.ListingId, result.GoldAmount).Write);
        if (result.Succeeded) SendMarketplaceAccount(session);
    }

    /// <summary>Lists a bag or storage item; from the bag only inside the safe zone. The fee is paid at once.</summary>
    private void CreateListing(Session session, MarketplaceCreateListingMessage request)
    {
        var character = session.Character!;
        var policy = MarketplacePolicy.Default;
        var item = FindItem(character, request.ItemId);
        MarketplaceOperationResult result = item is null || item.Owner is not (ItemOwnerType.CharacterInventory or ItemOwnerType.AccountStorage)
                || request.Quantity > item.Amount || item.IsLocked || item.Progress.IsBound
                || item.Definition.Restrictions.HasFlag(ItemRestrictions.CannotMarket)
                || request.UnitPrice < policy.MinimumUnitPrice || request.UnitPrice > policy.MaximumUnitPrice
                || MarketplaceAccessRules.RequiresSafeZone(item.Owner) && !InSafeZone(character) ? MarketplaceOperationResult.InvalidRequest
            : OpenListings().Count(listing => listing.Seller.Account == character.Account) >= policy.ListingLimit ? MarketplaceOperationResult.ListingLimit
            : character.Gold < policy.ListingFee ? MarketplaceOperationResult.InsufficientGold
            : MarketplaceOperationResult.Success;
        if (result != MarketplaceOperationResult.Success)
        {
            MarketplaceResult(session, MarketplaceMutationKind.CreateListing, new(result));
            return;
        }
        ChangeGold(character, -policy.ListingFee);
        var listed = item!.Owner == ItemOwnerType.CharacterInventory ? TakeFromBag(character, item.Id, request.Quantity)! : TakeFromStorage(character, item, request.Quantity);
        listed.Owner = ItemOwnerType.MarketplaceEscrow;
        var listing = new MarketListing(++_nextListingId, character, listed, request.UnitPrice, DateTime.UtcNow);
        _listings.Add(listing);
        SendInventory(session);
        MarketplaceResult(session, MarketplaceMutationKind.CreateListing, new(result, listing.Id, policy.ListingFee));
    }

    private ItemInstance TakeFromStorage(Character character, ItemInstance item, int amount)
    {
        if (amount == item.Amount)
        {
            character.Account.Storage.Remove(item);
            return item;
        }
        return SplitOff(item, amount);
    }

    /// <summary>The buyer pays the whole price; the seller gets it less the policy's tax.</summary>
    private void BuyListing(Session session, MarketplaceBuyMessage request)
    {
        var buyer = session.Character!;
        var listing = OpenListings().FirstOrDefault(value => value.Id == request.ListingId);
        var total = listing is null ? 0 : listing.UnitPrice * request.Quantity;
        MarketplaceOperationResult result = listing is null ? MarketplaceOperationResult.ListingNotFound
            : listing.Seller.Account == buyer.Account || request.Quantity > listing.Item.Amount ? MarketplaceOperationResult.InvalidRequest
            : buyer.Gold < total ? MarketplaceOperationResult.InsufficientGold
            : Mailbox(buyer).Count >= MailPolicy.PlayerCapacity ? MarketplaceOperationResult.NoSpace
            : MarketplaceOperationResult.Success;
        if (result != MarketplaceOperationResult.Success)
        {
            MarketplaceResult(session, MarketplaceMutationKind.Buy, new(result, request.ListingId));
            return;
        }
        var tax = total * MarketplacePolicy.Default.TaxBasisPoints / 10_000;
        ChangeGold(buyer, -total);
        ChangeGold(listing!.Seller, total - tax);
        ItemInstance bought;
        if (request.Quantity == listing.Item.Amount)
        {
            _listings.Remove(listing);
            bought = listing.Item;
        }
        else
            bought = SplitOff(listing.Item, request.Quantity);
        _marketActivities.Add(new(++_nextActivityId, DateTime.UtcNow, listing.Id, bought, request.Quantity, listing.UnitPrice, tax, listing.Seller, buyer));
        SendInventory(session);
        if (listing.Seller.Session is { } seller)
        {
            SendInventory(seller);
            SendMarketplaceAccount(seller);
        }
        MarketplaceResult(session, MarketplaceMutationKind.Buy, new(result, listing.Id, total));
        MailGoods(buyer, "Marketplace purchase", bought);
    }

    private void CancelListing(Session session, MarketplaceCancelListingMessage request)
    {
        var character = session.Character!;
        var listing = _listings.FirstOrDefault(value => value.Id == request.ListingId && value.Seller.Account == character.Account);
        MarketplaceOperationResult result = listing is null ? MarketplaceOperationResult.ListingNotFound
            : Mailbox(character).Count >= MailPolicy.PlayerCapacity ? MarketplaceOperationResult.NoSpace
            : MarketplaceOperationResult.Success;
        if (result == MarketplaceOperationResult.Success) _listings.Remove(listing!);
        MarketplaceResult(session, MarketplaceMutationKind.CancelListing, new(result, request.ListingId));
        if (result == MarketplaceOperationResult.Success) MailGoods(character, "Marketplace listing cancelled", listing!.Item);
    }

    /// <summary>The account's sales and purchases, newest first.</summary>
    private void SendMarketplaceHistory(Session session, MarketplaceHistoryRequestMessage request)
    {
        var account = session.Character!.Account;
        var activities = _marketActivities.Where(activity => activity.Seller.Account == account || activity.Buyer.Account == account)
            .OrderByDescending(activity => activity.Id).ToArray();
        var page = activities.Skip(request.Page * MarketplacePageSize).Take(MarketplacePageSize).Select(activity =>
        {
            var item = activity.Item;
            return new MarketplaceActivitySnapshot(activity.Id,
                activity.Seller.Account == account ? MarketplaceActivityType.Sale : MarketplaceActivityType.Purchase, activity.Occurred,
                activity.ListingId, item.DefinitionId, item.Definition.Name, item.Definition.Profile, activity.Quantity, activity.UnitPrice,
                activity.UnitPrice * activity.Quantity, activity.Tax, activity.Seller.Name, activity.Buyer.Name, item.Durability, item.Colour,
                item.AddedStats, item.EnhancementStats);
        }).ToArray();
        session.Send(NetworkMessageId.MarketplaceHistoryResult, new MarketplaceHistoryResultMessage(request.RequestId, request.Page, activities.Length, page).Write);
    }

    /// <summary>The marketplace's mail with the goods; the recipient online sees it arrive.</summary>
    private void MailGoods(Character recipient, string subject, ItemInstance item)
    {
        var mail = new Mail(++_nextMailId, "Marketplace", subject, $"{item.Definition.Name} x{item.Amount}", DateTime.UtcNow) { Origin = MailOrigin.System };
        (item.Owner, item.Slot) = (ItemOwnerType.MailAttachment, 0);
        mail.Items.Add(item);
        Mailbox(recipient).Add(mail);
        if (recipient.Session is not { Stage: ConnectionStage.Game } online) return;
        online.Send(NetworkMessageId.MailChanged, new MailChangedMessage(mail.Id, mail.Sender, mail.Subject, true).Write);
        SendMailboxSummary(online);
    }
}
