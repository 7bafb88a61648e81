/*
 * Tests mounts, companions, the game store and the marketplace end to end. Each test enters one or
 * more new characters on a server created for that test and sends the requests the windows send.
 * Answers are read through a Player wrapper, which keeps its inventory, item definitions and
 * safe-zone flag current from every frame it passes. Two tests instead build a window directly,
 * click it or call its private members, and check the request it makes or how it handles the state
 * that answers it. A rules test checks the shared pricing and validation helpers and that
 * malformed messages fail on read.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using PrivoRa.Client;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using PrivoRa.Tests.Client.Login;
using PrivoRa.Tests.Shared;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// The marketplace, game store, companion and mount jobs against the stand-in game server, through
/// the client's own network client and inventory and the requests as the client's windows make
/// them; the Game Gold purchase through the client's store window, with the test as its server.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class MarketAndStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates this class once for each test, so each test gets its own server, disposed in
    /// Dispose after the connections.
    /// </summary>
    private readonly StandInServer _server = new();
    /// <summary>
    /// Every connection Enter opens, kept so Dispose can close them all.
    /// </summary>
    private readonly List<Connection> _connections = [];

    public void Dispose()
    {
        // Connections are closed before the server is disposed.
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
    }

    [Fact]
    public void Mount_BoughtAtTheWindowsPriceEquippedAndRidden_ARunCoversThreeCellsAndOthersSeeIt_WhileTooLittleGoldIsRefused()
    {
        var rider = Enter("rid@example.com", "Rida");
        var watcher = Enter("wat@example.com", "Watt");
        var state = rider.MountState();
        var first = state.Grades.Single(grade => grade.PreviousMountId == 0);
        // The first grade is the one with no predecessor; the next is the single grade naming it
        // as predecessor.
        var next = state.Grades.Single(grade => grade.PreviousMountId == first.Id);
        // The mount state's gold matches the bag gold that Next applied from the inventory
        // snapshot.
        Assert.Equal(rider.Inventory.Gold, state.Gold);

        // The spending confirmation carries the price the window showed; another price is stale.
        Assert.Equal(MountPurchaseResult.Stale, rider.Mount(NetworkMessageId.MountPurchase, new MountPurchaseMessage(first.Id, first.Price + 1).Write,
            NetworkMessageId.MountPurchaseResult, MountPurchaseResultMessage.Read).Result);
        // Gold is read after the stale refusal, so the check after the purchase measures only this
        // buy's price.
        var gold = rider.Inventory.Gold;
        Assert.Equal(MountPurchaseResult.Success, rider.Mount(NetworkMessageId.MountPurchase, new MountPurchaseMessage(first.Id, first.Price).Write,
            NetworkMessageId.MountPurchaseResult, MountPurchaseResultMessage.Read).Result);
        var owned = MountStateMessage.Read(rider.Next(NetworkMessageId.MountState)).Mounts.Single();
        Assert.Equal((first.Id, gold - first.Price), (owned.MountDefinitionId, rider.Inventory.Gold));
        // Confirms that the upgrade below is refused for lack of gold and not for another reason.
        Assert.True(rider.Inventory.Gold < next.Price);
        Assert.Equal(MountUpgradeResult.InsufficientGold, rider.Mount(NetworkMessageId.MountUpgrade, new MountUpgradeMessage(owned.Id, first.Id, next.Price).Write,
            NetworkMessageId.MountUpgradeResult, MountUpgradeResultMessage.Read).Result);
        // Consumes the mount state that follows the refused upgrade. Next returns the first
        // matching frame, so without this the state read after equipping would be the old one.
        rider.Next(NetworkMessageId.MountState);
        Assert.Equal(MountEquipResult.Success, rider.Mount(NetworkMessageId.MountEquip, new MountEquipMessage(owned.Id).Write,
            NetworkMessageId.MountEquipResult, MountEquipResultMessage.Read).Result);
        Assert.Equal(owned.Id, MountStateMessage.Read(rider.Next(NetworkMessageId.MountState)).EquippedOwnedMountId);

        // On foot a run asked for three cells goes two; mounted (Shift+M), three; everyone sees the horse.
        Assert.Equal(MovementRules.RunDistance, rider.Move(1, MapDirection.Left, MovementRules.SprintDistance).Distance);
        // The toggle is numbered 2, between the two moves numbered 1 and 3, and its result echoes
        // that number.
        rider.Connection.Send(NetworkMessageId.MountToggle, new MountToggleMessage(2).Write);
        // The pattern match always succeeds, so the tuple compared is the result's sequence,
        // outcome and mounted flag.
        Assert.Equal((2, MountToggleResult.Success, true), MountToggleResultMessage.Read(rider.Next(NetworkMessageId.MountToggleResult)) is var toggled
            ? (toggled.Sequence, toggled.Result, toggled.Mounted) : default);
        var shape = first.Presentation.Shape;
        // The rider and the other player get the same change message, carrying the rider's object
        // id and the first grade's presentation shape.
        Assert.Equal(new PlayerMountChangedMessage(rider.Ready.ObjectId, shape), PlayerMountChangedMessage.Read(rider.Next(NetworkMessageId.PlayerMountChanged)));
        Assert.Equal(new PlayerMountChangedMessage(rider.Ready.ObjectId, shape), PlayerMountChangedMessage.Read(watcher.Next(NetworkMessageId.PlayerMountChanged)));
        Assert.Equal(MovementRules.SprintDistance, rider.Move(3, MapDirection.Left, MovementRules.SprintDistance).Distance);
    }

    [Fact]
    public void Companion_AdoptedAndTakenAlong_AppearsBesideItsOwnerAndFollows_AnAppearanceWaitsForItsUnlock_AndARerollBelowLevelThreeIsLocked()
    {
        var owner = Enter("own@example.com", "Owen");
        var watcher = Enter("see@example.com", "Seda");
        var state = owner.CompanionState();
        var starter = state.Companions.Single(entry => entry.Definition.PreviousCompanionId == 0).Definition;
        // As with mounts, the starter has no predecessor and the second companion names the
        // starter.
        var second = state.Companions.Single(entry => entry.Definition.PreviousCompanionId == starter.Id).Definition;
        Assert.Empty(state.OwnedCompanions);

        // Unlocking the second companion before owning any is refused for lack of its predecessor.
        Assert.Equal(CompanionUnlockResult.PreviousCompanionRequired, owner.Companion(NetworkMessageId.CompanionUnlock, new CompanionUnlockMessage(second.Id).Write,
            NetworkMessageId.CompanionUnlockResult, CompanionUnlockResultMessage.Read).Result);
        // Consumes the companion state that follows the refusal, so the state read after adopting
        // is the new one.
        owner.Next(NetworkMessageId.CompanionState);
        var gold = owner.Inventory.Gold;
        Assert.Equal(CompanionAdoptResult.Success, owner.Companion(NetworkMessageId.CompanionAdopt, new CompanionAdoptMessage("Pip").Write,
            NetworkMessageId.CompanionAdoptResult, CompanionAdoptResultMessage.Read).Result);
        var pip = CompanionStateMessage.Read(owner.Next(NetworkMessageId.CompanionState)).OwnedCompanions.Single();
        // A new companion starts at level 1 in the starter's appearance and costs the starter's
        // price.
        Assert.Equal(("Pip", 1, starter.Id, gold - starter.Price), (pip.Name, pip.Level, pip.AppearanceDefinitionId, owner.Inventory.Gold));

        Assert.Equal(CompanionSelectResult.Success, owner.Companion(NetworkMessageId.CompanionSelect, new CompanionSelectMessage(pip.Id).Write,
            NetworkMessageId.CompanionSelectResult, CompanionSelectResultMessage.Read).Result);
        var spawn = CompanionSpawnMessage.Read(owner.Next(NetworkMessageId.CompanionSpawn));
        Assert.Equal(spawn, CompanionSpawnMessage.Read(watcher.Next(NetworkMessageId.CompanionSpawn)));
        // The spawn the owner sees equals the one the watcher sees, and it lies one cell from the
        // owner's entry position, counting diagonals as one.
        Assert.Equal(("Pip", "Owen", 1), (spawn.Name, spawn.OwnerName, Math.Max(Math.Abs(spawn.X - owner.Ready.X), Math.Abs(spawn.Y - owner.Ready.Y))));
        var moved = owner.Move(1, MapDirection.Right, MovementRules.RunDistance);
        // The companion's movement follows the owner's run and ends one cell from where the run
        // left the owner.
        var follow = ObjectMovementMessage.Read(owner.Next(NetworkMessageId.ObjectMovement));
        Assert.Equal(spawn.ObjectId, follow.ObjectId);
        Assert.Equal(1, Math.Max(Math.Abs(follow.X - moved.X), Math.Abs(follow.Y - moved.Y)));

        // Switching to the second appearance stays locked until it is unlocked below.
        Assert.Equal(CompanionAppearanceResult.Locked, owner.Companion(NetworkMessageId.CompanionAppearance, new CompanionAppearanceMessage(pip.Id, second.Id).Write,
            NetworkMessageId.CompanionAppearanceResult, CompanionAppearanceResultMessage.Read).Result);
        owner.Next(NetworkMessageId.CompanionState);
        Assert.Equal(CompanionUnlockResult.Success, owner.Companion(NetworkMessageId.CompanionUnlock, new CompanionUnlockMessage(second.Id).Write,
            NetworkMessageId.CompanionUnlockResult, CompanionUnlockResultMessage.Read).Result);
        owner.Next(NetworkMessageId.CompanionState);
        Assert.Equal(CompanionAppearanceResult.Success, owner.Companion(NetworkMessageId.CompanionAppearance, new CompanionAppearanceMessage(pip.Id, second.Id).Write,
            NetworkMessageId.CompanionAppearanceResult, CompanionAppearanceResultMessage.Read).Result);
        // The appearance change reaches other players as a fresh spawn carrying the second
        // definition's id.
        Assert.Equal(second.Id, CompanionSpawnMessage.Read(watcher.Next(NetworkMessageId.CompanionSpawn)).CompanionDefinitionId);

        // The companion bag takes a bag item while the companion is along; with it full, the companion stays.
        var potion = owner.Inventory.Items.First(item => item.Amount >= 2);
        // Moves a whole stack of two or more into companion bag slot 0.
        owner.Connection.Send(NetworkMessageId.ItemMoveRequest, new ItemMoveRequestMessage(potion.Id, ItemOwnerType.CompanionBag, 0).Write);
        Assert.Equal(ItemMoveResult.Success, ItemMoveResultMessage.Read(owner.Next(NetworkMessageId.ItemMoveResult)).Result);
        // The move result is followed by an inventory snapshot; reading it lets Next replace the
        // inventory before the companion bag is checked.
        owner.Next(NetworkMessageId.InventorySnapshot);
        Assert.True(owner.Inventory.TryGetCompanionBag(potion.Id, out var carried) && carried.Amount == potion.Amount);
        // Selecting 0 in place of the companion's id is refused with BagNotEmpty while the stack
        // sits in the companion bag.
        Assert.Equal(CompanionSelectResult.BagNotEmpty, owner.Companion(NetworkMessageId.CompanionSelect, new CompanionSelectMessage(0).Write,
            NetworkMessageId.CompanionSelectResult, CompanionSelectResultMessage.Read).Result);

        owner.Connection.Send(NetworkMessageId.CompanionRerollRequest, new CompanionRerollRequestMessage(pip.Id, 0, CompanionRerollAction.Query, 3, StatType.None, 1).Write);
        var reroll = CompanionRerollStateMessage.Read(owner.Next(NetworkMessageId.CompanionRerollState));
        // A reroll query on a level-1 companion answers Locked, reports level 1 and still has Open
        // set.
        Assert.Equal((CompanionRerollResult.Locked, 1, true), (reroll.Result, reroll.CompanionLevel, reroll.Open));
    }

    [Fact]
    public void GameStore_TheStateAnswersEachRequestById_GameGoldStartsAtNothing_ATopUpIsNotPaid_AndNeitherBalanceBuys()
    {
        var player = Enter("sto@example.com", "Stow");
        var query = player.Store(new(GameStoreAction.Query));
        // A new character has no Game Gold or Hunt Gold, and the query completes no request id.
        Assert.Equal((0L, 0L, Guid.Empty), (query.GameGold, query.HuntGold, query.CompletedRequestId));
        // The time left for Hunt Gold is at least 1 millisecond and at most one interval.
        Assert.InRange(query.HuntGoldRemainingMilliseconds, 1, GameStoreRules.HuntGoldIntervalMilliseconds);
        // Every offered id resolves to a definition the inventory already took from the server's
        // definition batches.
        var goods = query.ItemIds.Select(player.Inventory.GetDefinition).ToArray();
        Assert.NotEmpty(goods);
        Assert.All(goods, item => Assert.True(item.GameStoreAvailable && GameStoreRules.IsValid(item)));

        // A test top-up of the first listed amount adds no Game Gold and writes no receipt.
        var topUp = player.Store(new(GameStoreAction.TestTopUp, Guid.NewGuid(), 0, GameStoreCurrency.GameGold, GameStoreRules.TestTopUps[0]));
        Assert.Equal(0, topUp.GameGold);
        Assert.Empty(topUp.Receipts);
        var item = goods[0];
        foreach (var currency in new[] { GameStoreCurrency.GameGold, GameStoreCurrency.HuntGold })
        {
            // Each buy sends a fresh request id and the item's listed price in that currency.
            var request = new GameStoreRequestMessage(GameStoreAction.Buy, Guid.NewGuid(), item.Id, currency, 1, GameStoreRules.Price(item, currency));
            var refused = player.Store(request);
            // The refusing state names the request it answers.
            Assert.Equal(request.RequestId, refused.CompletedRequestId);
            Assert.Contains("Not enough", refused.Message);
            Assert.Empty(refused.Receipts);
        }
        // Neither refused buy put the item in the bag.
        Assert.DoesNotContain(player.Inventory.Items, carried => carried.ItemDefinitionId == item.Id);
    }

    [Fact]
    public void GameStore_AGameGoldBalanceThatTheTestSetsBuys_TheWindowSendsThePriceAndWaitsForThatRequestsState()
    {
        // A definition built by hand, priced 100 Game Gold or 1 Hunt Gold, so the window can be
        // tested without a server.
        var item = new ItemDefinition(5, MirProfile.Mir3, "Hair Change", ItemType.Consumable, ItemSubType.AppearanceChange, ItemRarity.Common,
            ItemRestrictions.None, CharacterClassFlags.All, 0, 0, 0, 1, 0, false, 0, CombatElement.None, new(),
            GameStoreAvailable: true, GameGoldPrice: 100, HuntGoldPrice: 1, GameStoreCategory: "Services");
        var inventory = new CharacterInventory();
        // The inventory takes the definition as it would from a server batch, so the window can
        // look it up by id.
        inventory.Apply(new ItemDefinitionBatchMessage([], [], [item], []));
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));
        // Scale 1 over the full 1280 by 720 area, the layout the click coordinates below belong
        // to.
        var viewport = new UiViewport(new UiScale(1), new RectangleF(0, 0, 1280, 720));
        var window = new GameStoreWindow(graphics.Ui, InterfaceLanguage.English, inventory,
            new ItemTextureCatalog(graphics, ClientAssetPaths.DataDirectory), new UiTextInputScope());
        window.Open();
        // Opening the window queues a query as its first request.
        Assert.Equal(GameStoreAction.Query, window.TakeRequest()!.Value.Action);
        // A state with 250 Game Gold, no Hunt Gold and the one item on offer.
        window.Apply(new GameStoreStateMessage(250, 0, GameStoreRules.HuntGoldIntervalMilliseconds, 0, 0, [item.Id], [], Guid.Empty, string.Empty));

        // The first card's Buy, then Yes on the confirmation, where the window draws them at 1280 by 720.
        Click(window, graphics, viewport, new PointF(580, 324));
        Click(window, graphics, viewport, new PointF(680, 398));
        var buy = window.TakeRequest()!.Value;
        // The purchase carries Game Gold, one unit and the price of 100 that the window showed.
        Assert.Equal((GameStoreAction.Buy, item.Id, GameStoreCurrency.GameGold, 1, 100L), (buy.Action, buy.ItemId, buy.Currency, buy.Amount, buy.UnitPrice));

        // A periodic state does not end the purchase; the state naming its request does.
        window.Apply(new GameStoreStateMessage(250, 0, GameStoreRules.HuntGoldIntervalMilliseconds, 0, 0, [item.Id], [], Guid.Empty, string.Empty));
        // The private _pending field is read by reflection; it stays set after a state whose
        // completed request id is empty.
        Assert.NotNull(Field<object?>(window, "_pending"));
        var receipt = new GameStoreReceiptSnapshot(1, item.Id, item.Name, DateTime.UtcNow.Ticks, GameStoreCurrency.GameGold, 100, 1, 0, 1, false);
        // This state names the buy's request id and shows the balance down from 250 to 150.
        window.Apply(new GameStoreStateMessage(150, 0, GameStoreRules.HuntGoldIntervalMilliseconds, 0, 1, [item.Id], [receipt], buy.RequestId, "Hair Change x1 is in your bag."));
        // Only that state clears the pending purchase, and its message becomes the window's status
        // text.
        Assert.Null(Field<object?>(window, "_pending"));
        Assert.Equal("Hair Change x1 is in your bag.", Field<string?>(window, "_status"));
    }

    [Fact]
    public void Marketplace_AListingInTheSafeZoneIsFoundAndBought_TheGoodsAreMailed_TheSellerGetsThePriceLessTax_TheRestIsCancelled_AndOutsideTheZoneListingIsRefused()
    {
        var seller = Enter("sel@example.com", "Sela");
        var buyer = Enter("buy@example.com", "Bram");
        // The character starts where the SafeZoneAccess frame read during Enter allowed services.
        Assert.True(seller.CanUseServices);
        seller.Connection.Send(NetworkMessageId.MarketplaceOpen, new MarketplaceOpenMessage().Write);
        // Opening the marketplace is answered with the account state that carries the policy.
        var policy = MarketplaceAccountStateMessage.Read(seller.Next(NetworkMessageId.MarketplaceAccountState)).Policy;
        Assert.Equal(MarketplacePolicy.Default, policy);
        var stack = seller.Inventory.Items.First(item => item.Amount >= 2);
        var gold = seller.Inventory.Gold;

        // Lists 2 of the stack at 150 each. The result's gold amount is the listing fee, which is
        // taken from the seller at once.
        var created = seller.Market(NetworkMessageId.MarketplaceCreateListing, new MarketplaceCreateListingMessage(stack.Id, 2, 150).Write);
        Assert.Equal((MarketplaceMutationKind.CreateListing, MarketplaceOperationResult.Success, policy.ListingFee), (created.Kind, created.Result, created.GoldAmount));
        Assert.Equal(gold - policy.ListingFee, seller.Inventory.Gold);

        // The window's search: its filters, and the answer only when it names the same search.
        var definition = buyer.Inventory.GetDefinition(stack.ItemDefinitionId);
        // The search is numbered 7 and filtered by part of the item's name, a seller text and the
        // item type, cheapest first.
        buyer.Connection.Send(NetworkMessageId.MarketplaceSearch, new MarketplaceSearchRequestMessage(7, 0, definition.Name.Substring(0, 3), "sel", null, definition.Type, null, false, MarketplaceSortOrder.PriceLowToHigh).Write);
        var found = MarketplaceSearchResultMessage.Read(buyer.Next(NetworkMessageId.MarketplaceSearchResult));
        // The answer echoes search 7 and holds just the one listing with its two units.
        Assert.Equal((7, 1, created.ListingId, 2), (found.SearchId, found.TotalListings, found.Listings.Single().ListingId, found.Listings.Single().Item.Amount));
        var bought = buyer.Market(NetworkMessageId.MarketplaceBuy, new MarketplaceBuyMessage(created.ListingId, 1).Write);
        // Buying 1 of the 2 units; the result's gold amount is the 150 paid.
        Assert.Equal((MarketplaceOperationResult.Success, 150L), (bought.Result, bought.GoldAmount));
        seller.Next(NetworkMessageId.InventorySnapshot);
        // The seller gets the price less tax in basis points, with integer division. At 500 basis
        // points, 150 × 500 / 10,000 gives 7 of tax, not 7.5, leaving 143 to the seller.
        Assert.Equal(gold - policy.ListingFee + 150 - 150 * policy.TaxBasisPoints / 10_000, seller.Inventory.Gold);
        // The goods come by mail, as the window tells the buyer.
        Assert.Equal("Marketplace", MailChangedMessage.Read(buyer.Next(NetworkMessageId.MailChanged)).Sender);
        // The buyer's bag holds the same count as the seller's stack held before listing, so the
        // purchase added nothing to the bag.
        Assert.Equal(stack.Amount, buyer.Inventory.GetInventoryAmount(stack.ItemDefinitionId));
        seller.Connection.Send(NetworkMessageId.MarketplaceHistory, new MarketplaceHistoryRequestMessage(3, 0).Write);
        var history = MarketplaceHistoryResultMessage.Read(seller.Next(NetworkMessageId.MarketplaceHistoryResult));
        // The history request is numbered 3; its single sale names the buyer's character and one
        // unit.
        Assert.Equal((3, MarketplaceActivityType.Sale, "Bram", 1), (history.RequestId, history.Activities.Single().Type, history.Activities.Single().BuyerName, history.Activities.Single().Quantity));

        var cancelled = seller.Market(NetworkMessageId.MarketplaceCancelListing, new MarketplaceCancelListingMessage(created.ListingId).Write);
        Assert.Equal(MarketplaceOperationResult.Success, cancelled.Result);
        // Cancelling sends the unsold unit back to the seller by mail, and a later buy finds no
        // listing.
        Assert.Equal("Marketplace", MailChangedMessage.Read(seller.Next(NetworkMessageId.MailChanged)).Sender);
        Assert.Equal(MarketplaceOperationResult.ListingNotFound,
            buyer.Market(NetworkMessageId.MarketplaceBuy, new MarketplaceBuyMessage(created.ListingId, 1).Write).Result);

        // Out of the town's safe zone the client refuses to list from the bag, and so does the server.
        for (var sequence = 1; seller.CanUseServices && sequence < 20; sequence++) seller.Move(sequence, MapDirection.Right, MovementRules.RunDistance);
        // The runs above stop as soon as a SafeZoneAccess frame read by Next turns services off,
        // or after 19 runs.
        Assert.True(MarketplaceAccessRules.RequiresSafeZone(ItemOwnerType.CharacterInventory));
        // A listing from the bag outside the zone is refused as an invalid request.
        Assert.Equal(MarketplaceOperationResult.InvalidRequest,
            seller.Market(NetworkMessageId.MarketplaceCreateListing, new MarketplaceCreateListingMessage(stack.Id, 1, 150).Write).Result);
    }

    [Fact]
    public void Marketplace_APriceLeftEmptyIsListedAtTheOneGoldTheWindowShows_InARequestTheServerCanRead()
    {
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));
        // A window over an inventory with one consumable definition and one carried entry with id
        // 9, the entry selected below.
        var window = new MarketplaceWindow(graphics.Ui, InterfaceLanguage.English, World.Inventory([World.Item(1, ItemType.Consumable)], [World.Carried(9, 1, 0)]),
            new ItemTextureCatalog(graphics, ClientAssetPaths.DataDirectory), new UiTextInputScope());
        // Grants safe-zone access before selling.
        window.SetSafeZoneAccess(true);
        // Tab is a private nested enum, so its Sell value is found by name and passed to the
        // private SelectTab.
        Call(window, "SelectTab", Enum.Parse(typeof(MarketplaceWindow).GetNestedType("Tab", BindingFlags.NonPublic)!, "Sell"));
        Call(window, "SelectEntry", 9L);
        // Empties the price text, leaving the window to fall back to the price it shows.
        Field<TextEditor>(window, "_priceEditor").SetText("");
        Call(window, "PerformPrimaryAction");
        var request = window.TakeCreateRequest()!.Value;
        // Writing the request and reading its bytes back gives entry 9, amount 1 and price 1, so
        // the empty price goes out as 1 gold in a form the reader accepts.
        Assert.Equal(new MarketplaceCreateListingMessage(9, 1, 1), MarketplaceCreateListingMessage.Read(Wire.Bytes(request.Write)));
    }

    [Fact]
    public void Rules_TaxFeesAndSafeZones_StorePricesPerCurrency_MountChainsAndCompanionRerolls()
    {
        Assert.True(MarketplacePolicy.Default.IsValid);
        // A tax of 10,001 basis points, over 100%, makes the policy invalid.
        Assert.False((MarketplacePolicy.Default with { TaxBasisPoints = 10_001 }).IsValid);
        Assert.False(MarketplaceAccessRules.RequiresSafeZone(ItemOwnerType.AccountStorage));
        Assert.False(MarketplaceAccessRules.RequiresSafeZone(MarketplaceMutationKind.Buy));
        // Listing from account storage and buying need no safe zone. Asking by kind for
        // CreateListing throws instead of answering, so listings are checked by owner type, as
        // with the bag above.
        Assert.Throws<ArgumentOutOfRangeException>(() => MarketplaceAccessRules.RequiresSafeZone(MarketplaceMutationKind.CreateListing));

        var item = Items.Definition(ItemType.Consumable) with { GameStoreAvailable = true, GameGoldPrice = 100, HuntGoldPrice = 3 };
        // Each currency reads its own price field.
        Assert.Equal((100L, 3L), (GameStoreRules.Price(item, GameStoreCurrency.GameGold), GameStoreRules.Price(item, GameStoreCurrency.HuntGold)));
        // An item priced at nothing in both currencies, or one of the Gold subtype, is not valid
        // for the store.
        Assert.False(GameStoreRules.IsValid(item with { GameGoldPrice = 0, HuntGoldPrice = 0 }));
        Assert.False(GameStoreRules.IsValid(item with { SubType = ItemSubType.Gold }));
        // A top-up receipt alone may name no item.
        Assert.Throws<InvalidDataException>(() => GameStoreStateMessage.Read(Wire.Bytes(new GameStoreStateMessage(0, 0, 1000, 0, 1, [],
            [new GameStoreReceiptSnapshot(1, 0, "Gold", 0, GameStoreCurrency.GameGold, 1, 1, 0, 0, false)], Guid.Empty, string.Empty).Write)));

        // Two grades after the same one break the upgrade chain the window walks.
        MountWindowEntry Grade(long id, long previous) => new(id, previous, 10, new(), new("Horse", "A horse.", 0, 0));
        // Grades 2 and 3 both follow grade 1. The message still writes, but Read rejects it.
        Assert.Throws<InvalidDataException>(() => MountStateMessage.Read(Wire.Bytes(new MountStateMessage(0, 0, false,
            [Grade(1, 0), Grade(2, 1), Grade(3, 1)], []).Write)));
        // A state whose third argument is true while no owned mount is listed is also rejected on
        // read.
        Assert.Throws<InvalidDataException>(() => MountStateMessage.Read(Wire.Bytes(new MountStateMessage(0, 0, true, [Grade(1, 0)], []).Write)));

        // A reroll never gives back the bonus it replaces; a worse roll of the same stat is not accepted.
        var current = new Stats([new(StatType.Health, 100)]);
        // Fifty seeded rerolls of a 100 Health bonus; none may return the same bonus.
        for (var seed = 0; seed < 50; seed++)
            Assert.NotEqual(current, CompanionBonusRules.Reroll(3, current, new Random(seed)));
        // A Health roll of 90 against the current 100 is refused, while a roll of a different
        // stat, even 1 Mana, is accepted.
        Assert.False(CompanionRerollRules.CanAccept(current, StatType.Health, 90));
        Assert.True(CompanionRerollRules.CanAccept(current, StatType.Mana, 1));
        // Pending progress holding a Health roll of 50 fails validation here.
        Assert.False(CompanionRerollRules.IsValid(new CompanionRerollProgress { Status = CompanionRerollStatus.Pending, NewStat = StatType.Health, NewAmount = 50 }, 1));
        // Companion food goes to the Food slot.
        Assert.Equal(CompanionEquipmentSlot.Food, CompanionEquipmentRules.GetSlot(item with { SubType = ItemSubType.CompanionFood }));
        // Equipment granting 50 companion inventory size yields a bag capacity of 40, not 50.
        Assert.Equal(40, CompanionEquipmentRules.GetBagCapacity([new([new(StatType.CompanionInventorySize, 50)])]));
    }

    /// <summary>
    /// Draws the window with the viewport and palette before each press, then presses and releases
    /// the left button at the point; the window must report the press as handled.
    /// </summary>
    private static void Click(GameStoreWindow window, GraphicsDevice graphics, UiViewport viewport, PointF point)
    {
        window.Draw(graphics, viewport, InterfacePalette.Ametrine);
        Assert.True(window.PointerDown(MouseButtons.Left, point, 1, false));
        window.PointerUp(MouseButtons.Left);
    }

    /// <summary>
    /// Invokes a private instance method by name; a wrong name yields null and fails with
    /// NullReferenceException at Invoke.
    /// </summary>
    private static void Call(object owner, string name, params object[] arguments) =>
        owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, arguments);

    /// <summary>
    /// Reads a private instance field by name and casts it to T; a null field value comes back as
    /// null.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>A new account and Mir3 Warrior, entered into the game as the client enters it.</summary>
    private Player Enter(string account, string name)
    {
        var connection = new Connection(_server);
        _connections.Add(connection);
        connection.SignIn(account);
        connection.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, MirProfile.Mir3, CharacterClass.Warrior, CharacterGender.Male).Write);
        connection.Expect(NetworkMessageId.CreateCharacterResponse);
        // The new account holds exactly this character.
        var character = CharacterListMessage.Read(connection.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        connection.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        Assert.Equal(StartGameResult.Success, StartGameResponseMessage.Read(connection.Expect(NetworkMessageId.StartGameResponse)).Result);
        // The client's stage moves to GameLoading before any game frame is read, and to Game only
        // after GameLoaded is sent.
        connection.Client.SetStage(ConnectionStage.GameLoading);
        var player = new Player(connection);
        // GameReady supplies the load id, object id, entry position and character name used later.
        player.Ready = GameReadyMessage.Read(player.Next(NetworkMessageId.GameReady));
        // Reading this frame through Next sets CanUseServices.
        player.Next(NetworkMessageId.SafeZoneAccess);
        // GameLoaded echoes the load id from GameReady.
        connection.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(player.Ready.LoadId).Write);
        connection.Client.SetStage(ConnectionStage.Game);
        // Waits past the attack mode state before the test begins.
        player.Next(NetworkMessageId.AttackModeState);
        return player;
    }

    /// <summary>One player: its frames read in order, with the definitions, snapshots and safe-zone access applied as the scene applies them.</summary>
    private sealed class Player(Connection connection)
    {
        public Connection Connection { get; } = connection;
        public CharacterInventory Inventory { get; } = new();
        /// <summary>
        /// Set by Enter from the GameReady frame; WaitFor uses its character name in timeout
        /// messages.
        /// </summary>
        public GameReadyMessage Ready { get; set; }
        /// <summary>
        /// Follows the latest SafeZoneAccess frame that Next read.
        /// </summary>
        public bool CanUseServices { get; private set; }

        /// <summary>
        /// Returns the payload of the next frame with the given id. Queued events are taken first
        /// without waiting, and WaitFor blocks only when the queue is empty. Every frame passed on
        /// the way, wanted or not, first updates definitions, the inventory or CanUseServices. Any
        /// event that is not a received frame fails the test.
        /// </summary>
        public byte[] Next(NetworkMessageId messageId)
        {
            while (true)
            {
                var frame = Connection.Client.TryDequeue(out var networkEvent) ? Assert.IsType<ServerFrameReceived>(networkEvent).Frame
                    : WaitFor(messageId);
                switch (frame.MessageId)
                {
                    case NetworkMessageId.ItemDefinitionBatch:
                        Inventory.Apply(ItemDefinitionBatchMessage.Read(frame.Payload));
                        break;
                    case NetworkMessageId.InventorySnapshot:
                        Inventory.Replace(InventorySnapshotMessage.Read(frame.Payload));
                        break;
                    case NetworkMessageId.SafeZoneAccess:
                        CanUseServices = SafeZoneAccessMessage.Read(frame.Payload).CanUseServices;
                        break;
                }
                if (frame.MessageId == messageId) return frame.Payload;
            }
        }

        private InboundFrame WaitFor(NetworkMessageId messageId)
        {
            // Waits for one event; on timeout it throws a new TimeoutException naming the awaited
            // message and the character.
            try { return Assert.IsType<ServerFrameReceived>(Connection.NextEvent()).Frame; }
            catch (TimeoutException) { throw new TimeoutException($"No {messageId} came to {Ready.CharacterName}."); }
        }

        /// <summary>A step, run or sprint as the user's movement asks it, answered with where the character stands.</summary>
        public MovementResultMessage Move(int sequence, MapDirection direction, byte distance)
        {
            // Sends the move and returns the movement result, with frames that arrive before it
            // applied along the way.
            Connection.Send(NetworkMessageId.MovementRequest, new MovementRequestMessage(sequence, direction, distance).Write);
            return MovementResultMessage.Read(Next(NetworkMessageId.MovementResult));
        }

        public MountStateMessage MountState()
        {
            // Opening the mount window is answered with the full mount state.
            Connection.Send(NetworkMessageId.MountOpen, new MountOpenMessage().Write);
            return MountStateMessage.Read(Next(NetworkMessageId.MountState));
        }

        public CompanionStateMessage CompanionState()
        {
            Connection.Send(NetworkMessageId.CompanionOpen, new CompanionOpenMessage().Write);
            return CompanionStateMessage.Read(Next(NetworkMessageId.CompanionState));
        }

        /// <summary>
        /// Mount and Companion are both Ask under names that match the request's subject.
        /// </summary>
        public T Mount<T>(NetworkMessageId request, Action<PacketWriter> write, NetworkMessageId result, ReadMessage<T> read) => Ask(request, write, result, read);

        public T Companion<T>(NetworkMessageId request, Action<PacketWriter> write, NetworkMessageId result, ReadMessage<T> read) => Ask(request, write, result, read);

        /// <summary>
        /// Every store request here is answered with a state message, read as the result.
        /// </summary>
        public GameStoreStateMessage Store(GameStoreRequestMessage request) =>
            Ask(NetworkMessageId.GameStoreRequest, request.Write, NetworkMessageId.GameStoreState, GameStoreStateMessage.Read);

        public MarketplaceMutationResultMessage Market(NetworkMessageId request, Action<PacketWriter> write) =>
            Ask(request, write, NetworkMessageId.MarketplaceMutationResult, MarketplaceMutationResultMessage.Read);

        /// <summary>
        /// Sends the request, then reads the first frame with the result id; earlier frames are
        /// applied or skipped by Next.
        /// </summary>
        private T Ask<T>(NetworkMessageId request, Action<PacketWriter> write, NetworkMessageId result, ReadMessage<T> read)
        {
            Connection.Send(request, write);
            return read(Next(result));
        }
    }

    /// <summary>
    /// Matches the message types' static Read methods, which take the payload as a byte span, so
    /// they can be passed as method groups.
    /// </summary>
    private delegate T ReadMessage<out T>(ReadOnlySpan<byte> payload);
}
