// Stand-in for the PrivoRa game server: the account's item filters and bestiary. Drop filters say
// which items a character picks up (LootPreferenceRules.Accepts, checked on each pickup), quick-sell
// filters which ones town work sells (LootPreferenceRules.QuickSells) and the NPC's sell window
// marks; each list has a default filter and up to ItemFilterConstants.MaximumFilters, one of them
// active, and every change is answered with the whole ItemFilterState. The bestiary counts this
// account's kills per monster (AccountBestiaryBatch in a monster-knowledge update of its own).
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

/// <summary>One named filter: a rule per item definition (items without one keep the default rule, 0).</summary>
internal sealed class ItemFilter(long id, string name, bool isDefault)
{
    public long Id { get; } = id;
    public string Name { get; set; } = name;
    public bool IsDefault { get; } = isDefault;
    public Dictionary<long, byte> Rules { get; } = [];
}

/// <summary>An account's list of drop or quick-sell filters and the active one.</summary>
internal sealed class ItemFilterList
{
    public List<ItemFilter> Filters { get; } = [new(1, "Default", true)];
    public long ActiveId { get; set; } = 1;
    public ItemFilter Active => Filters.Single(filter => filter.Id == ActiveId);
    public ItemFilterSummary[] Summaries => [.. Filters.Select(filter => new ItemFilterSummary(filter.Id, filter.Name, filter.IsDefault))];
}

internal sealed partial class GameServer
{
    private readonly Dictionary<Account, (ItemFilterList Drop, ItemFilterList QuickSell)> _itemFilters = [];
    /// <summary>Per account and monster, its running bestiary totals.</summary>
    private readonly Dictionary<Account, Dictionary<long, AccountBestiary>> _bestiaries = [];
    /// <summary>Per connection, the monster-knowledge revision its client has committed (the knowledge on entering is 1).</summary>
    private readonly Dictionary<Session, long> _monsterKnowledgeRevisions = [];

    private (ItemFilterList Drop, ItemFilterList QuickSell) Filters(Account account) =>
        _itemFilters.TryGetValue(account, out var filters) ? filters : _itemFilters[account] = (new(), new());

    /// <summary>The active filters' rules for every item of the content but gold.</summary>
    private void SendItemFilters(Session session)
    {
        var (drop, quickSell) = Filters(session.Account!);
        var items = Content.Items.Where(item => item.SubType != ItemSubType.Gold).Select(item => new ItemFilterEntry(item.Id,
            (DropFilterRule)drop.Active.Rules.GetValueOrDefault(item.Id), (QuickSellMode)quickSell.Active.Rules.GetValueOrDefault(item.Id))).ToArray();
        session.Send(NetworkMessageId.ItemFilterState, new ItemFilterStateMessage(drop.ActiveId, drop.Summaries,
            quickSell.ActiveId, quickSell.Summaries, items).Write);
    }

    /// <summary>Whether the character's active drop filter lets it pick up the item (gold always).</summary>
    private bool AcceptsDrop(Character character, ItemInstance? item) =>
        item is null || LootPreferenceRules.Accepts((DropFilterRule)Filters(character.Account).Drop.Active.Rules.GetValueOrDefault(item.DefinitionId), item.AddedStats);

    /// <summary>The quick-sell mode the character's active quick-sell filter gives the item.</summary>
    private QuickSellMode QuickSellModeOf(Character character, long itemDefinitionId) =>
        (QuickSellMode)Filters(character.Account).QuickSell.Active.Rules.GetValueOrDefault(itemDefinitionId);

    /// <summary>
    /// A filter change on one list (drop or quick-sell); a refusal is told as a notice, and the
    /// state is sent either way, as the window waits for it.
    /// </summary>
    private void ChangeFilters(Session session, bool quickSell, Func<ItemFilterList, string?> change)
    {
        var filters = Filters(session.Account!);
        var refusal = change(quickSell ? filters.QuickSell : filters.Drop);
        session.Log($"{(quickSell ? "quick-sell" : "drop")} filters: {refusal ?? "changed"}");
        if (refusal is not null) Notice(session, refusal);
        SendItemFilters(session);
    }

    private static string? CreateFilter(ItemFilterList list, string name, long sourceId)
    {
        name = name.Trim();
        if (list.Filters.Count >= ItemFilterConstants.MaximumFilters) return $"You can keep at most {ItemFilterConstants.MaximumFilters} filters.";
        if (NameTaken(list, name, 0)) return $"A filter named {name} already exists.";
        var source = list.Filters.FirstOrDefault(filter => filter.Id == sourceId);
        if (sourceId != 0 && source is null) return "That filter no longer exists.";
        var created = new ItemFilter(list.Filters.Max(filter => filter.Id) + 1, name, false);
        foreach (var rule in source?.Rules ?? []) created.Rules[rule.Key] = rule.Value;
        list.Filters.Add(created);
        list.ActiveId = created.Id;
        return null;
    }

    private static string? RenameFilter(ItemFilterList list, long id, string name)
    {
        name = name.Trim();
        if (list.Filters.FirstOrDefault(filter => filter.Id == id) is not { } filter) return "That filter no longer exists.";
        if (NameTaken(list, name, id)) return $"A filter named {name} already exists.";
        filter.Name = name;
        return null;
    }

    private static string? SelectFilter(ItemFilterList list, long id)
    {
        if (list.Filters.All(filter => filter.Id != id)) return "That filter no longer exists.";
        list.ActiveId = id;
        return null;
    }

    private static string? DeleteFilter(ItemFilterList list, long id)
    {
        if (list.Filters.FirstOrDefault(filter => filter.Id == id) is not { } filter) return "That filter no longer exists.";
        if (filter.IsDefault) return "The default filter cannot be deleted.";
        list.Filters.Remove(filter);
        if (list.ActiveId == id) list.ActiveId = list.Filters.Single(value => value.IsDefault).Id;
        return null;
    }

    /// <summary>Sets one item's rule in a filter; `valid` says whether the rule suits the item's type.</summary>
    private static string? ChangeFilterRule(ItemFilterList list, long id, long itemId, byte rule, Func<ItemType, bool> valid)
    {
        if (list.Filters.FirstOrDefault(filter => filter.Id == id) is not { } filter) return "That filter no longer exists.";
        if (Content.Items.Where(item => item.Id == itemId && item.SubType != ItemSubType.Gold).Select(item => (ItemDefinition?)item).FirstOrDefault() is not { } item) return "That item has no filter rule.";
        if (!valid(item.Type)) return $"That rule does not suit {item.Name}.";
        if (rule == 0) filter.Rules.Remove(itemId);
        else filter.Rules[itemId] = rule;
        return null;
    }

    /// <summary>Names are unique without regard to case, as ItemFilterStateMessage reads them.</summary>
    private static bool NameTaken(ItemFilterList list, string name, long exceptId) =>
        list.Filters.Any(filter => filter.Id != exceptId && string.Equals(filter.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>From combat's kill: the killer's account counts the kill and its experience, and its client is told.</summary>
    private void CountKill(Session killer, MonsterDefinition monster, long experience)
    {
        var bestiary = _bestiaries.TryGetValue(killer.Account!, out var rows) ? rows : _bestiaries[killer.Account!] = [];
        var row = bestiary.TryGetValue(monster.Id, out var known) ? known : new AccountBestiary(0, monster.Id, KnowledgeGrade.Basic, 0, 0, 0, 0, 0, 0);
        bestiary[monster.Id] = row with { KillCount = row.KillCount + 1, DamageDealt = row.DamageDealt + monster.Health, ExperienceGained = row.ExperienceGained + experience };
        SendBestiary(killer, [bestiary[monster.Id]]);
    }

    /// <summary>Rows of the bestiary as one monster-knowledge update (Begin, AccountBestiaryBatch, Ready) on the client's next revision.</summary>
    private void SendBestiary(Session session, IReadOnlyList<AccountBestiary> rows)
    {
        if (rows.Count == 0) return;
        var revision = _monsterKnowledgeRevisions[session] = _monsterKnowledgeRevisions.GetValueOrDefault(session, 1) + 1;
        session.Send(NetworkMessageId.MonsterKnowledgeBegin, new MonsterKnowledgeBeginMessage(revision, false).Write);
        foreach (var batch in rows.Chunk(64))
            session.Send(NetworkMessageId.AccountBestiaryBatch, new AccountBestiaryBatchMessage(revision,
                [.. batch.Select(row => new AccountBestiaryChange(false, row))]).Write);
        session.Send(NetworkMessageId.MonsterKnowledgeReady, new MonsterKnowledgeReadyMessage(revision).Write);
    }
}
