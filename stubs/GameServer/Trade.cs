// Stand-in for the PrivoRa game server: trade between two players on one map. The allow switch
// (TradeAllowState, also on entering), the invitation (answered within TradeRules' lifetime), the
// offers of carried items (ItemOwnerRules; a locked or untradeable item is refused) and gold, and the
// exchange once both have confirmed; every change resets both confirmations and goes to both as
// TradeState, and each ending is a TradeClosed with its reason.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    private sealed class TradeSide(Character character)
    {
        public Character Character { get; } = character;
        /// <summary>Offer slot → the offered bag item and how many of it.</summary>
        public SortedDictionary<int, (ItemInstance Item, int Amount)> Items { get; } = [];
        public long Gold { get; set; }
        public bool Confirmed { get; set; }
    }

    private sealed class Trade(long id, Character inviter, Character invitee, DateTime invitedUtc)
    {
        public long Id { get; } = id;
        public TradeSide[] Sides { get; } = [new(inviter), new(invitee)];
        public DateTime InvitedUtc { get; } = invitedUtc;
        /// <summary>False while the invitation awaits its answer.</summary>
        public bool Open { get; set; }
        public TradeSide Side(Character character) => Sides[0].Character == character ? Sides[0] : Sides[1];
        public TradeSide Other(Character character) => Sides[0].Character == character ? Sides[1] : Sides[0];
    }

    private readonly HashSet<Character> _tradeRefused = [];
    private readonly List<Trade> _trades = [];
    private long _nextTradeId;

    private Trade? TradeOf(Character character) => _trades.FirstOrDefault(trade => trade.Sides.Any(side => side.Character == character));

    private void ChangeTradeAllow(Session session, TradeAllowChangeMessage message)
    {
        if (message.Allow) _tradeRefused.Remove(session.Character!);
        else _tradeRefused.Add(session.Character!);
        session.Send(NetworkMessageId.TradeAllowState, new TradeAllowStateMessage(message.Allow).Write);
    }

    private void RequestTrade(Session session, TradeRequestMessage message)
    {
        // Invitations left unanswered past their lifetime end first, so they hold no one up.
        foreach (var stale in _trades.Where(trade => !trade.Open && Expired(trade)).ToArray())
            EndTrade(stale, TradeCloseReason.Expired);
        var inviter = session.Character!;
        var target = OnMap(inviter.MapId, session).FirstOrDefault(other => other.ObjectId == message.TargetObjectId)?.Character;
        var id = ++_nextTradeId;
        TradeCloseReason? refusal = target is null ? TradeCloseReason.OutOfRange
            : _tradeRefused.Contains(target) || TradeOf(target) is not null || TradeOf(inviter) is not null ? TradeCloseReason.PartnerUnavailable
            : null;
        if (refusal is { } reason)
        {
            session.Send(NetworkMessageId.TradeClosed, new TradeClosedMessage(id, reason).Write);
            return;
        }
        _trades.Add(new Trade(id, inviter, target!, DateTime.UtcNow));
        target!.Session!.Send(NetworkMessageId.TradeInviteReceived, new TradeInviteReceivedMessage(id, inviter.Name).Write);
    }

    private void AnswerTradeInvite(Session session, TradeInviteAnswerMessage message)
    {
        var trade = _trades.FirstOrDefault(value => value.Id == message.SessionId && !value.Open && value.Sides[1].Character == session.Character);
        if (trade is null)
        {
            session.Log($"trade answer for no invitation {message.SessionId}; ignored");
            return;
        }
        if (Expired(trade))
            EndTrade(trade, TradeCloseReason.Expired);
        else if (!message.Accept)
        {
            _trades.Remove(trade);
            trade.Sides[0].Character.Session?.Send(NetworkMessageId.TradeClosed, new TradeClosedMessage(trade.Id, TradeCloseReason.Declined).Write);
        }
        else
        {
            trade.Open = true;
            SendTradeState(trade);
        }
    }

    private void OfferTradeItem(Session session, TradeOfferItemMessage message)
    {
        if (OpenTrade(session, message.SessionId) is not { } trade) return;
        var side = trade.Side(session.Character!);
        var item = FindItem(session.Character!, message.ItemId);
        var refusal = message.ItemId == 0 ? null
            : item is null || !ItemOwnerRules.IsCarried(item.Owner) ? "Only an item you carry can be traded."
            : item.IsLocked ? "A locked item cannot be traded."
            : (item.Definition.Restrictions & ItemRestrictions.CannotTrade) != 0 ? "That item cannot be traded."
            : message.Amount > item.Amount ? "You do not have that many."
            : side.Items.Any(pair => pair.Key != message.OfferSlot && pair.Value.Item == item) ? "That item is already offered."
            : side.Items.Count >= TradeRules.MaximumOfferItems && !side.Items.ContainsKey(message.OfferSlot) ? $"At most {TradeRules.MaximumOfferItems} items can be offered."
            : null;
        if (refusal is not null)
            Notice(session, refusal);
        else if (message.ItemId == 0)
            side.Items.Remove(message.OfferSlot);
        else
            side.Items[message.OfferSlot] = (item!, message.Amount);
        if (refusal is null) Unconfirm(trade);
        SendTradeState(trade);
    }

    private void OfferTradeGold(Session session, TradeOfferGoldMessage message)
    {
        if (OpenTrade(session, message.SessionId) is not { } trade) return;
        if (message.Amount > session.Character!.Gold)
            Notice(session, "You do not have that much gold.");
        else
        {
            trade.Side(session.Character!).Gold = message.Amount;
            Unconfirm(trade);
        }
        SendTradeState(trade);
    }

    /// <summary>Once both sides have confirmed, the goods change hands if both still have them and room for what they get.</summary>
    private void ConfirmTrade(Session session, TradeConfirmMessage message)
    {
        if (OpenTrade(session, message.SessionId) is not { } trade) return;
        trade.Side(session.Character!).Confirmed = true;
        if (!trade.Sides.All(side => side.Confirmed))
        {
            SendTradeState(trade);
            return;
        }
        TradeCloseReason? failure = trade.Sides.Any(side => side.Gold > side.Character.Gold) ? TradeCloseReason.GoldUnavailable
            : trade.Sides.Any(side => side.Items.Values.Any(offer => !side.Character.Items.Contains(offer.Item)
                || !ItemOwnerRules.IsCarried(offer.Item.Owner) || offer.Item.IsLocked || offer.Amount > offer.Item.Amount)) ? TradeCloseReason.OfferInvalid
            : trade.Sides.Any(side => FreeBagSlots(side.Character).Count() + side.Items.Values.Count(offer => offer.Amount == offer.Item.Amount)
                < trade.Other(side.Character).Items.Count) ? TradeCloseReason.InventoryFull
            : null;
        if (failure is { } reason)
        {
            EndTrade(trade, reason);
            return;
        }
        var taken = trade.Sides.Select(side => side.Items.Values.Select(offer => TakeFromBag(side.Character, offer.Item.Id, offer.Amount)!).ToArray()).ToArray();
        for (var index = 0; index < 2; index++)
        {
            var (side, other) = (trade.Sides[index], trade.Sides[1 - index]);
            foreach (var item in taken[1 - index])
                TryAddToBag(side.Character, item);
            ChangeGold(side.Character, other.Gold - side.Gold);
        }
        _trades.Remove(trade);
        foreach (var side in trade.Sides)
            if (side.Character.Session is { } player)
            {
                SendInventory(player);
                player.Send(NetworkMessageId.TradeClosed, new TradeClosedMessage(trade.Id, TradeCloseReason.Completed).Write);
            }
    }

    private void CloseTrade(Session session, TradeCloseMessage message)
    {
        if (TradeOf(session.Character!) is { } trade && trade.Id == message.SessionId)
            EndTrade(trade, TradeCloseReason.Cancelled);
    }

    /// <summary>The player's trade or invitation ends, e.g. when it leaves the map or the world.</summary>
    private void EndTradeOf(Character character, TradeCloseReason reason)
    {
        if (TradeOf(character) is { } trade) EndTrade(trade, reason);
    }

    private void EndTrade(Trade trade, TradeCloseReason reason)
    {
        _trades.Remove(trade);
        foreach (var side in trade.Sides)
            side.Character.Session?.Send(NetworkMessageId.TradeClosed, new TradeClosedMessage(trade.Id, reason).Write);
    }

    private Trade? OpenTrade(Session session, long id)
    {
        var trade = TradeOf(session.Character!);
        if (trade is { Open: true } && trade.Id == id) return trade;
        session.Log($"trade {id} is not open for this player; ignored");
        return null;
    }

    private static bool Expired(Trade trade) => DateTime.UtcNow - trade.InvitedUtc > TimeSpan.FromSeconds(TradeRules.InvitationLifetimeSeconds);

    private static void Unconfirm(Trade trade)
    {
        foreach (var side in trade.Sides) side.Confirmed = false;
    }

    private static void SendTradeState(Trade trade)
    {
        foreach (var side in trade.Sides)
        {
            var other = trade.Other(side.Character);
            side.Character.Session?.Send(NetworkMessageId.TradeState, new TradeStateMessage(trade.Id, other.Character.Name,
                Offers(side), Offers(other), side.Gold, other.Gold, side.Confirmed, other.Confirmed).Write);
        }
    }

    private static TradeOfferItemSnapshot[] Offers(TradeSide side) =>
        [.. side.Items.Select(pair => new TradeOfferItemSnapshot(pair.Key, pair.Value.Item.Id, pair.Value.Item.DefinitionId, pair.Value.Amount,
            pair.Value.Item.Durability, pair.Value.Item.Colour, pair.Value.Item.AddedStats, pair.Value.Item.EnhancementStats, pair.Value.Item.Progress))];
}
