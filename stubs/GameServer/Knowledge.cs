// Stand-in for the PrivoRa game server: what a connection is told of the content before it plays
// or watches: world knowledge (map histories, portals, NPC placements, the monsters of each map),
// monster knowledge (the definitions with their respawns and drops) and the item definitions, all
// made from Content as the client's WorldKnowledgeCache, MonsterKnowledgeCache and inventory read
// them.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>
    /// The knowledge, once per connection: the client's caches start empty on each connection,
    /// with revision 1 next, and the content does not change while the stand-in runs.
    /// </summary>
    private static IEnumerable<(NetworkMessageId MessageId, Action<PacketWriter> Write)> KnowledgeFrames()
    {
        const long revision = 1;
        yield return (NetworkMessageId.WorldKnowledgeBegin, new WorldKnowledgeBeginMessage(revision, true).Write);
        yield return (NetworkMessageId.WorldMapHistoryBatch, new WorldMapHistoryBatchMessage(revision,
            Content.Maps.Select(map => new WorldMapHistoryChange(false, History(map))).ToArray()).Write);
        foreach (var portal in Portals)
            yield return (NetworkMessageId.WorldPortalChunk, new WorldPortalChunkMessage(revision, portal.Key, portal.SourceMapId,
                portal.DestinationMapId, portal.Icon, portal.RequiredLevel, 0, portal.SourcePoints.Length, portal.SourcePoints,
                0, portal.ExitPoints.Length, portal.ExitPoints).Write);
        yield return (NetworkMessageId.WorldNpcPlacementBatch, new WorldNpcPlacementBatchMessage(revision,
            Content.NpcPlacements.Where(placement => placement.Enabled).Select(placement => new WorldNpcPlacementChange(false, Known(placement))).ToArray()).Write);
        yield return (NetworkMessageId.WorldMapMonsterBatch, new WorldMapMonsterBatchMessage(revision,
            Content.Respawns.Where(respawn => respawn.Enabled).Select(respawn => new KnownMapMonster(respawn.MapId, respawn.MonsterId)).Distinct()
                .Select(monster => new WorldMapMonsterChange(false, monster)).ToArray()).Write);
        yield return (NetworkMessageId.WorldKnowledgeReady, new WorldKnowledgeReadyMessage(revision).Write);

        yield return (NetworkMessageId.MonsterKnowledgeBegin, new MonsterKnowledgeBeginMessage(revision, true).Write);
        foreach (var batch in MonsterDefinitionBatchMessage.ChunkForFrames(Content.Monsters.Select(monster => new MonsterDefinitionChange(false, Subscribed(monster)))))
            yield return (NetworkMessageId.MonsterDefinitionBatch, new MonsterDefinitionBatchMessage(revision, batch).Write);
        yield return (NetworkMessageId.MonsterKnowledgeReady, new MonsterKnowledgeReadyMessage(revision).Write);
    }

    /// <summary>The item definitions, sent on each entry: the game scene that keeps them is made anew.</summary>
    private static ItemDefinitionBatchMessage ItemDefinitions() => new([], [], Content.Items, []);

    /// <summary>The account's history of a map; the stand-in counts nothing, so only the map's own fields are filled.</summary>
    private static AccountMapHistory History(MapDefinition map) =>
        new(map.Id, map.Id, map.Profile, map.Name, map.FileName,
            LightingRules.SelectAmbientLight(map.Light, LightingRules.CalculateDaylightAmbient(DateTime.Now.TimeOfDay)),
            TimeSpan.Zero, 0, 0, 0, 0, 0, 0);

    private static KnownNpcPlacement Known(NpcPlacementDefinition placement)
    {
        var npc = Content.Npcs.Single(definition => definition.Id == placement.NpcId);
        return new(placement.Id, placement.MapId, SafeZoneAt(placement.MapId, placement.X, placement.Y)?.Id ?? 0,
            placement.X, placement.Y, npc.Service, placement.EnglishName,
            npc.Service == NpcService.Buy ? [.. ShopGoods.Where(good => good.CanQuickBuy).Select(good => good.ItemDefinitionId).Order()] : []);
    }

    /// <summary>Everything is public: the basics, where it stands and what it drops.</summary>
    private static SubscribedMonsterDefinition Subscribed(MonsterDefinition monster) =>
        new(monster.Id, monster.Profile, monster.Image, monster.AI, monster.IsKnowledgeExempt,
            new MonsterBasicDefinition(monster.Name, monster.Flags, monster.AttackElement, monster.Level, monster.Experience,
                monster.MoveDelayMilliseconds, monster.AttackDelayMilliseconds, monster.CreateCombinedStats()),
            Content.Respawns.Where(respawn => respawn.Enabled && respawn.MonsterId == monster.Id)
                .Select(respawn => new MonsterRespawnLocation(respawn.Id, respawn.MapId, respawn.X, respawn.Y, respawn.Range,
                    respawn.Count, respawn.IntervalMinutes, [])).ToArray(),
            Content.Drops.Where(drop => drop.MonsterId == monster.Id)
                .Select(drop => new MonsterDropKnowledge(drop.Id, drop.ItemId, drop.Chance, drop.Amount)).ToArray());
}
