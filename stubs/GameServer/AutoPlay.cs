// Stand-in for the PrivoRa game server: automatic play's side. Each character keeps its automatic
// potion, return and town settings and its monster target preferences, sent on entering the game
// and answered with a snapshot after each change; the town snapshot also names the recognised town
// (the Town's safe zone) and whether the character stands in it, sent again as it steps in or out.
// Town work (NpcTownWorkAction) sells what the quick-sell filter marks, repairs and quick-buys at
// an NPC in range through the NPC jobs' code (Npcs.cs), as the town settings allow.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

/// <summary>A character's automatic-play settings and target preferences.</summary>
internal sealed class AutoPlaySettings
{
    public AutoPotionSettings Potion { get; set; } = AutoPotionSettings.Default;
    public AutoReturnSettings Return { get; set; } = AutoReturnSettings.Default;
    /// <summary>The stand-in's content has no poison or amulets, so their shortage does not send a new character to town.</summary>
    public AutoTownSettings Town { get; set; } = AutoTownSettings.Default with { ReturnWhenNoPoison = false, ReturnWhenNoAmulets = false };
    /// <summary>Avoid or Ignore per monster definition; Normal is not kept.</summary>
    public Dictionary<long, MonsterAutoTargetMode> Targets { get; } = [];
}

internal sealed partial class GameServer
{
    private readonly Dictionary<Character, AutoPlaySettings> _autoPlay = [];

    private AutoPlaySettings AutoPlay(Character character) =>
        _autoPlay.TryGetValue(character, out var settings) ? settings : _autoPlay[character] = new();

    /// <summary>On entering: the settings snapshots, the target preferences and this account's bestiary.</summary>
    private void SendAutoPlaySettings(Session session)
    {
        var character = session.Character!;
        var settings = AutoPlay(character);
        session.Send(NetworkMessageId.AutoPotionSettingsSnapshot, new AutoPotionSettingsSnapshotMessage(character.Id, settings.Potion).Write);
        session.Send(NetworkMessageId.AutoReturnSettingsSnapshot, new AutoReturnSettingsSnapshotMessage(character.Id, settings.Return).Write);
        SendTargetPreferences(session);
        if (!_monsterKnowledgeRevisions.ContainsKey(session))
            SendBestiary(session, [.. _bestiaries.GetValueOrDefault(character.Account)?.Values.AsEnumerable() ?? []]);
    }

    /// <summary>The town settings with the Town's safe zone as the recognised town; sent on entering a map and on stepping in or out of a zone.</summary>
    private void SendAutoTownSettings(Session session)
    {
        var character = session.Character!;
        var zone = Content.SafeZones.First(value => value.Type == SafeZoneType.Town);
        // The town is reached at the start point, inside the zone.
        var town = new RecognizedTown(zone.Id, zone.MapId, Content.StartX, Content.StartY);
        session.Send(NetworkMessageId.AutoTownSettingsSnapshot, new AutoTownSettingsSnapshotMessage(character.Id, AutoPlay(character).Town, town,
            SafeZoneAt(character.MapId, character.X, character.Y)?.Id == zone.Id).Write);
    }

    private void SendTargetPreferences(Session session) =>
        session.Send(NetworkMessageId.MonsterTargetPreferencesSnapshot, new MonsterTargetPreferencesSnapshotMessage(session.Character!.Id,
            [.. AutoPlay(session.Character!).Targets.Select(target => new MonsterTargetPreference(target.Key, target.Value))]).Write);

    private void ChangeAutoPotion(Session session, AutoPotionSettingsChangeMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        AutoPlay(character).Potion = request.Settings;
        session.Log($"auto potion: {request.Settings}");
        session.Send(NetworkMessageId.AutoPotionSettingsSnapshot, new AutoPotionSettingsSnapshotMessage(character.Id, request.Settings).Write);
    }

    private void ChangeAutoReturn(Session session, AutoReturnSettingsChangeMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        AutoPlay(character).Return = request.Settings;
        session.Log($"auto return: {request.Settings}");
        session.Send(NetworkMessageId.AutoReturnSettingsSnapshot, new AutoReturnSettingsSnapshotMessage(character.Id, request.Settings).Write);
    }

    private void ChangeAutoTown(Session session, AutoTownSettingsChangeMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        AutoPlay(session.Character!).Town = request.Settings;
        session.Log($"auto town: {request.Settings}");
        SendAutoTownSettings(session);
    }

    private void ChangeTargetPreference(Session session, MonsterTargetPreferenceChangeMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var targets = AutoPlay(session.Character!).Targets;
        if (Content.Monsters.All(monster => monster.Id != request.MonsterId))
            Notice(session, "That monster is not known.");
        else if (MonsterAutoTargetRules.IsPersisted(request.Mode))
            targets[request.MonsterId] = request.Mode;
        else
            targets.Remove(request.MonsterId);
        session.Log($"target preference {request.MonsterId}: {request.Mode}");
        SendTargetPreferences(session);
    }

    /// <summary>
    /// One step of town work at an NPC in range: sell, repair or quick-buy, as the town settings
    /// allow. A refusal is told as a notice; the result follows the new bag either way, as the
    /// client waits for it before its next step.
    /// </summary>
    private void TownWork(Session session, NpcTownWorkActionMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        var town = AutoPlay(character).Town;
        string? refusal;
        if (_npcs.GetValueOrDefault(request.ObjectId) is not { } npc || !InNpcRange(character, npc))
            refusal = "You are too far away to talk to them.";
        else
            refusal = request.Action switch
            {
                NpcTownWorkAction.Sell when town.CanAutoSell => SellItems(character, QuickSellSelections(character)),
                NpcTownWorkAction.Repair when town.CanAutoRepair =>
                    RepairItems(character, [.. RepairableItems(character).Select(item => new NpcRepairSelection(item.Id, item.Owner))]),
                NpcTownWorkAction.Buy when town.CanAutoBuy =>
                    QuickBuy(character, [.. QuickBuyPreview(character).Select(item => new NpcQuickBuyConfirmEntry(item.ItemId, item.Amount, item.UnitPrice))]),
                _ => "Your town settings do not allow that.",
            };
        session.Log($"town work {request.Action}: {refusal ?? "done"}");
        if (refusal is null) SendInventory(session);
        else Notice(session, refusal);
        session.Send(NetworkMessageId.NpcTownWorkActionResult, new NpcTownWorkActionResultMessage(request.Action).Write);
    }

    /// <summary>What the quick-sell filter marks of the bag, less what the Quick Buy targets keep (LootPreferenceRules).</summary>
    private List<NpcSellSelection> QuickSellSelections(Character character)
    {
        var sellable = SellableItems(character).ToHashSet();
        var stacks = Bag(character).OrderBy(item => item.Id).Select(item => new QuickSellStack(item.Id, item.DefinitionId, item.Amount,
            sellable.Contains(item) && !item.IsLocked && LootPreferenceRules.QuickSells(QuickSellModeOf(character, item.DefinitionId), item.AddedStats))).ToArray();
        return [.. LootPreferenceRules.GetQuickSellAmounts(stacks, QuickBuyTargets(character)).Select(sale => new NpcSellSelection(sale.Key, sale.Value))];
    }
}
