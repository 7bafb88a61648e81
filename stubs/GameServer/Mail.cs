// Stand-in for the PrivoRa game server: mail between characters, kept per character whether it is
// online or not. Sending costs MailPolicy's postage (the base, one fee per attachment, and the gold
// sent); a mailbox holds the policy's capacity; gold and bag items travel with the mail until the
// recipient collects them into its bag. Each request is answered with MailOperationResult, and the
// recipient online sees the new mail (MailChanged) and its counts (MailboxSummary).
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    private const int MailPageSize = 50;

    private sealed class Mail(long id, string sender, string subject, string body, DateTime createdUtc)
    {
        public long Id { get; } = id;
        public string Sender { get; } = sender;
        public string Subject { get; } = subject;
        public string Body { get; } = body;
        public DateTime CreatedUtc { get; } = createdUtc;
        public bool IsRead { get; set; }
        /// <summary>When its gold and items were collected; an empty mail counts from then, or from its sending.</summary>
        public DateTime? CollectedUtc { get; set; }
        public long Gold { get; set; }
        public List<ItemInstance> Items { get; } = [];
        public bool HasValue => Gold > 0 || Items.Count > 0;
    }

    private readonly Dictionary<Character, List<Mail>> _mailboxes = [];
    private long _nextMailId;

    /// <summary>The postage and capacity in force (MailPolicy.Default unless the stand-in was started with --mail-postage).</summary>
    public MailPolicy MailPolicy { get; init; } = MailPolicy.Default;

    private List<Mail> Mailbox(Character character) =>
        _mailboxes.TryGetValue(character, out var mailbox) ? mailbox : _mailboxes[character] = [];

    private void SendMailboxSummary(Session session)
    {
        var mailbox = Mailbox(session.Character!);
        session.Send(NetworkMessageId.MailboxSummary, new MailboxSummaryMessage(MailPolicy, mailbox.Count,
            mailbox.Count(mail => !mail.IsRead), mailbox.Count(mail => mail.HasValue)).Write);
    }

    private void SendMailboxPage(Session session, MailboxPageRequestMessage message)
    {
        var mailbox = Mailbox(session.Character!);
        var page = mailbox.OrderByDescending(mail => mail.Id).Skip(message.Page * MailPageSize).Take(MailPageSize).Select(Snapshot).ToArray();
        session.Send(NetworkMessageId.MailboxPage, new MailboxPageMessage(message.Page, mailbox.Count, page).Write);
    }

    private void SendMail(Session session, MailSendMessage message)
    {
        var sender = session.Character!;
        var recipient = _accounts.Values.SelectMany(account => account.Characters)
            .FirstOrDefault(character => string.Equals(character.Name, message.Recipient, StringComparison.OrdinalIgnoreCase));
        var items = message.Attachments.Select(attachment => (Item: FindItem(sender, attachment.ItemId), attachment.Amount)).ToArray();
        var postage = MailPolicy.BasePostage + MailPolicy.AttachmentPostage * items.Length + message.Gold;
        var result = recipient is null ? MailOperationResult.RecipientNotFound
            : recipient == sender || items.Any(value => value.Item is not { Owner: ItemOwnerType.CharacterInventory, IsLocked: false } item
                || (item.Definition.Restrictions & ItemRestrictions.CannotTrade) != 0 || value.Amount > item.Amount) ? MailOperationResult.InvalidRequest
            : Mailbox(recipient).Count >= MailPolicy.PlayerCapacity ? MailOperationResult.RecipientMailboxFull
            : postage > sender.Gold ? MailOperationResult.InsufficientGold
            : MailOperationResult.Success;
        if (result != MailOperationResult.Success)
        {
            MailResult(session, MailMutationKind.Send, result);
            return;
        }
        var mail = new Mail(++_nextMailId, sender.Name, message.Subject, message.Body, DateTime.UtcNow) { Gold = message.Gold };
        ChangeGold(sender, -postage);
        foreach (var (item, amount) in items)
        {
            var taken = TakeFromBag(sender, item!.Id, amount)!;
            (taken.Owner, taken.Slot) = (ItemOwnerType.MailAttachment, mail.Items.Count);
            mail.Items.Add(taken);
        }
        Mailbox(recipient!).Add(mail);
        SendInventory(session);
        MailResult(session, MailMutationKind.Send, result, mail.Id, 1, mail.Items.Count, mail.Gold);
        if (recipient!.Session is { Stage: ConnectionStage.Game } other)
        {
            other.Send(NetworkMessageId.MailChanged, new MailChangedMessage(mail.Id, mail.Sender, mail.Subject, true).Write);
            SendMailboxSummary(other);
        }
    }

    private void MarkMailRead(Session session, MailIdentityMessage message)
    {
        if (Mailbox(session.Character!).FirstOrDefault(mail => mail.Id == message.MailId) is not { } mail)
        {
            MailResult(session, MailMutationKind.MarkRead, MailOperationResult.MailNotFound, message.MailId);
            return;
        }
        mail.IsRead = true;
        MailResult(session, MailMutationKind.MarkRead, MailOperationResult.Success, mail.Id, 1);
        SendMailboxSummary(session);
    }

    private void CollectMail(Session session, MailCollectMessage message)
    {
        var mail = Mailbox(session.Character!).FirstOrDefault(value => value.Id == message.MailId);
        var result = mail is null ? MailOperationResult.MailNotFound
            : message.Destination != MailCollectionDestination.Inventory || !mail.HasValue ? MailOperationResult.InvalidRequest
            : FreeBagSlots(session.Character!).Count() < mail.Items.Count ? MailOperationResult.NoSpace
            : MailOperationResult.Success;
        if (result != MailOperationResult.Success)
        {
            MailResult(session, MailMutationKind.Collect, result, message.MailId);
            return;
        }
        var (items, gold) = Collect(session.Character!, mail!);
        SendInventory(session);
        MailResult(session, MailMutationKind.Collect, result, mail!.Id, 1, items, gold);
        SendMailboxSummary(session);
    }

    /// <summary>Collects every mail whose attachments fit in the bag, oldest first.</summary>
    private void CollectAllMail(Session session, MailCollectAllMessage message)
    {
        var character = session.Character!;
        var valued = Mailbox(character).Where(mail => mail.HasValue).OrderBy(mail => mail.Id).ToArray();
        if (message.Destination != MailCollectionDestination.Inventory || valued.Length == 0)
        {
            MailResult(session, MailMutationKind.CollectAll, MailOperationResult.InvalidRequest);
            return;
        }
        var (mails, items, gold) = (0, 0, 0L);
        foreach (var mail in valued.Where(mail => FreeBagSlots(character).Count() >= mail.Items.Count))
        {
            var collected = Collect(character, mail);
            (mails, items, gold) = (mails + 1, items + collected.Items, gold + collected.Gold);
        }
        if (mails > 0) SendInventory(session);
        MailResult(session, MailMutationKind.CollectAll, mails > 0 ? MailOperationResult.Success : MailOperationResult.NoSpace, 0, mails, items, gold);
        SendMailboxSummary(session);
    }

    /// <summary>A mail still holding gold or items is kept; it must be collected first.</summary>
    private void DeleteMail(Session session, MailIdentityMessage message)
    {
        var mailbox = Mailbox(session.Character!);
        var mail = mailbox.FirstOrDefault(value => value.Id == message.MailId);
        var result = mail is null ? MailOperationResult.MailNotFound : mail.HasValue ? MailOperationResult.InvalidRequest : MailOperationResult.Success;
        if (result == MailOperationResult.Success) mailbox.Remove(mail!);
        MailResult(session, MailMutationKind.Delete, result, message.MailId, result == MailOperationResult.Success ? 1 : 0);
        SendMailboxSummary(session);
    }

    private void DeleteAllMail(Session session)
    {
        var removed = Mailbox(session.Character!).RemoveAll(mail => !mail.HasValue);
        MailResult(session, MailMutationKind.DeleteAll, removed > 0 ? MailOperationResult.Success : MailOperationResult.InvalidRequest, 0, removed);
        SendMailboxSummary(session);
    }

    private (int Items, long Gold) Collect(Character character, Mail mail)
    {
        var (items, gold) = (mail.Items.Count, mail.Gold);
        foreach (var item in mail.Items) TryAddToBag(character, item);
        ChangeGold(character, mail.Gold);
        mail.Items.Clear();
        (mail.Gold, mail.IsRead, mail.CollectedUtc) = (0, true, DateTime.UtcNow);
        return (items, gold);
    }

    private static void MailResult(Session session, MailMutationKind kind, MailOperationResult result, long mailId = 0, int mails = 0, int items = 0, long gold = 0) =>
        session.Send(NetworkMessageId.MailOperationResult, new MailOperationResultMessage(kind, result, mailId, mails, items, gold).Write);

    /// <summary>A mail with gold or items is kept; an empty one expires the policy's retention after it became empty.</summary>
    private MailSnapshot Snapshot(Mail mail) =>
        new(mail.Id, MailOrigin.Player, mail.Sender, mail.Subject, mail.Body, mail.CreatedUtc,
            mail.HasValue ? default : (mail.CollectedUtc ?? mail.CreatedUtc).AddDays(MailPolicy.EmptyRetentionDays), mail.IsRead, mail.Gold,
            [.. mail.Items.Select(item => new MailItemSnapshot(item.Id, item.DefinitionId, item.Slot, item.Amount, item.Durability,
                item.Colour, item.AddedStats, item.EnhancementStats, item.Progress))]);
}
