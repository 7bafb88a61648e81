/*
 * Keeps the client's copy of account world knowledge (map histories, portals, NPC placements and
 * map monsters) and updates it through revision-numbered transactions. Begin opens a staging copy,
 * which is empty on reset and otherwise cloned from the live collections. The Apply overloads edit
 * only that copy, and Complete validates it and swaps it in as the new live state. Portals can
 * arrive split across several chunk messages, and a per-key builder kept inside the staging copy
 * assembles them. Complete also records which maps changed for navigation and whether
 * dashboard-visible content changed, so consumers can react by comparing revisions.
 */
using System.IO;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class WorldKnowledgeCache
{
    private Dictionary<long, AccountMapHistory> _histories = [];
    private Dictionary<MovementPortalKey, MovementPortal> _portals = [];
    private Dictionary<long, KnownNpcPlacement> _npcPlacements = [];
    private HashSet<KnownMapMonster> _mapMonsters = [];
    /// <summary>
    /// Replaced as a whole on each Complete, so it describes only the most recent update and does
    /// not accumulate.
    /// </summary>
    private HashSet<long> _navigationChangedMapIds = [];
    /// <summary>
    /// Non-null only between Begin and Complete, so at most one update is in flight at a time.
    /// </summary>
    private StagingUpdate? _staging;

    /// <summary>
    /// Starts at 0 and advances only in Complete; each Begin must carry exactly the next number,
    /// e.g. live revision 4 accepts only 5.
    /// </summary>
    public long Revision { get; private set; }
    /// <summary>
    /// Incremented only when an update changed navigation data for at least one map, so it can fall
    /// behind Revision.
    /// </summary>
    public long NavigationRevision { get; private set; }
    public IReadOnlySet<long> NavigationChangedMapIds => _navigationChangedMapIds;
    public bool DashboardContentChanged { get; private set; }
    public IEnumerable<AccountMapHistory> Histories => _histories.Values;
    public IEnumerable<MovementPortal> Portals => _portals.Values;
    public IEnumerable<KnownNpcPlacement> NpcPlacements => _npcPlacements.Values;
    public IEnumerable<KnownMapMonster> MapMonsters => _mapMonsters;

    public AccountMapHistory GetHistory(long mapId)
    {
        // Throws instead of returning a default; use TryGetHistory when the map may legitimately
        // be absent.
        if (!_histories.TryGetValue(mapId, out AccountMapHistory history)) throw new InvalidDataException("The selected map is not present in the account world knowledge.");
        return history;
    }

    public bool TryGetHistory(long mapId, out AccountMapHistory history) => _histories.TryGetValue(mapId, out history!);

    public bool TryGetNpcPlacement(long placementId, out KnownNpcPlacement placement)
        => _npcPlacements.TryGetValue(placementId, out placement!);

    public void Begin(WorldKnowledgeBeginMessage message)
    {
        // A second Begin before Complete is rejected even with the right number, because it would
        // replace the pending staging copy.
        if (message.Revision != Revision + 1L || _staging is not null) throw new InvalidDataException("The world-knowledge revision is out of order.");
        // The collections are new instances, so staged edits leave the live state untouched until
        // Complete, and an update that never completes changes nothing visible.
        _staging = message.Reset
            ? new StagingUpdate(message.Revision, [], [], [], [])
            : new StagingUpdate(message.Revision, new Dictionary<long, AccountMapHistory>(_histories), new Dictionary<MovementPortalKey, MovementPortal>(_portals), new Dictionary<long, KnownNpcPlacement>(_npcPlacements), new HashSet<KnownMapMonster>(_mapMonsters));
    }

    public void Apply(WorldMapHistoryBatchMessage message)
    {
        StagingUpdate staging = Require(message.Revision);
        foreach (WorldMapHistoryChange change in message.Changes)
        {
            // Removing an absent map is a no-op; for the same MapId, a later change in the batch
            // overrides an earlier one.
            if (change.Removed) staging.Histories.Remove(change.History.MapId);
            else staging.Histories[change.History.MapId] = change.History;
        }
    }

    public void Apply(WorldPortalRemovalBatchMessage message)
    {
        StagingUpdate staging = Require(message.Revision);
        foreach (MovementPortalKey key in message.Keys)
        {
            staging.Portals.Remove(key);
            // Also drops any partly received portal for the key, so Complete does not reject the
            // update for an unfinished builder.
            staging.Builders.Remove(key);
        }
    }

    public void Apply(WorldPortalChunkMessage message)
    {
        StagingUpdate staging = Require(message.Revision);
        PortalBuilder builder;
        // Both start indexes at zero mark a first chunk; it starts a fresh builder, discarding any
        // earlier partial one for the key.
        if (message.SourceStartIndex == 0 && message.ExitStartIndex == 0)
        {
            builder = new PortalBuilder(message);
            staging.Builders[message.Key] = builder;
            // The old portal is removed so the Add below does not throw on a key that already
            // exists.
            staging.Portals.Remove(message.Key);
        }
        else if (!staging.Builders.TryGetValue(message.Key, out builder!)) throw new InvalidDataException("The portal update is missing its first chunk.");
        // Append enforces continuity: after 3 source points have arrived, the next chunk must
        // start its source points at index 3.
        builder.Append(message);
        if (!builder.IsComplete) return;
        staging.Portals.Add(message.Key, builder.Build());
        staging.Builders.Remove(message.Key);
    }

    public void Apply(WorldNpcPlacementBatchMessage message)
    {
        StagingUpdate staging = Require(message.Revision);
        foreach (WorldNpcPlacementChange change in message.Changes)
        {
            if (change.Removed) staging.NpcPlacements.Remove(change.Placement.PlacementId);
            else staging.NpcPlacements[change.Placement.PlacementId] = change.Placement;
        }
    }

    public void Apply(WorldMapMonsterBatchMessage message)
    {
        StagingUpdate staging = Require(message.Revision);
        foreach (WorldMapMonsterChange change in message.Changes)
        {
            // Set semantics: adding an equal monster twice keeps a single entry.
            if (change.Removed) staging.MapMonsters.Remove(change.Monster);
            else staging.MapMonsters.Add(change.Monster);
        }
    }

    public void Complete(WorldKnowledgeReadyMessage message)
    {
        StagingUpdate staging = Require(message.Revision);
        // Every started portal must be finished before the revision is accepted.
        if (staging.Builders.Count != 0) throw new InvalidDataException("The world-knowledge update contains an incomplete portal.");
        // Every placement, monster and portal source must refer to a map in the staged histories;
        // a portal destination of 0 is not checked.
        if (staging.NpcPlacements.Values.Any(placement => !staging.Histories.ContainsKey(placement.MapId)) ||
            staging.MapMonsters.Any(monster => !staging.Histories.ContainsKey(monster.MapId)) ||
            staging.Portals.Values.Any(portal => !staging.Histories.ContainsKey(portal.SourceMapId) ||
                (portal.DestinationMapId != 0 && !staging.Histories.ContainsKey(portal.DestinationMapId))))
            throw new InvalidDataException("The world knowledge references an undiscovered map.");
        // Must run before the swap below, since it compares the old live collections against the
        // staged ones.
        _navigationChangedMapIds = GetNavigationChangedMapIds(_histories, _portals, staging.Histories, staging.Portals);
        if (_navigationChangedMapIds.Count != 0) NavigationRevision++;
        // Looks only at catalogue fields, placements and monsters, so a portal-only change leaves
        // this false.
        DashboardContentChanged = !MapCatalogueEqual(_histories, staging.Histories) ||
            !NpcPlacementsEqual(_npcPlacements, staging.NpcPlacements) ||
            !_mapMonsters.SetEquals(staging.MapMonsters);
        // The staged collections become the live ones directly, without a further copy.
        _histories = staging.Histories;
        _portals = staging.Portals;
        _npcPlacements = staging.NpcPlacements;
        _mapMonsters = staging.MapMonsters;
        Revision = staging.Revision;
        _staging = null;
    }

    /// <summary>
    /// Also discards any update in progress, so the next Begin must carry revision 1.
    /// </summary>
    public void Reset()
    {
        _histories = [];
        _portals = [];
        _npcPlacements = [];
        _mapMonsters = [];
        _navigationChangedMapIds = [];
        _staging = null;
        Revision = 0L;
        NavigationRevision = 0L;
        DashboardContentChanged = false;
    }

    /// <summary>
    /// Only Profile, Name and FileName count; other history fields do not affect this comparison.
    /// </summary>
    private static bool MapCatalogueEqual(
        IReadOnlyDictionary<long, AccountMapHistory> left,
        IReadOnlyDictionary<long, AccountMapHistory> right)
    {
        // Equal counts plus every left key being found on the right means both sides have the same
        // key set.
        if (left.Count != right.Count) return false;
        foreach ((long mapId, AccountMapHistory oldMap) in left)
        {
            if (!right.TryGetValue(mapId, out AccountMapHistory newMap) ||
                oldMap.Profile != newMap.Profile || oldMap.Name != newMap.Name ||
                oldMap.FileName != newMap.FileName) return false;
        }
        return true;
    }

    private static bool NpcPlacementsEqual(
        IReadOnlyDictionary<long, KnownNpcPlacement> left,
        IReadOnlyDictionary<long, KnownNpcPlacement> right)
    {
        if (left.Count != right.Count) return false;
        foreach ((long placementId, KnownNpcPlacement oldPlacement) in left)
        {
            // Compares field by field; quick-buy item ids must match in the same order, e.g. [2,
            // 1] differs from [1, 2].
            if (!right.TryGetValue(placementId, out KnownNpcPlacement? newPlacement) ||
                oldPlacement.PlacementId != newPlacement.PlacementId ||
                oldPlacement.MapId != newPlacement.MapId ||
                oldPlacement.TownSafeZoneId != newPlacement.TownSafeZoneId ||
                oldPlacement.X != newPlacement.X || oldPlacement.Y != newPlacement.Y ||
                oldPlacement.Service != newPlacement.Service ||
                oldPlacement.Name != newPlacement.Name ||
                !oldPlacement.QuickBuyItemIds.AsSpan().SequenceEqual(
                    newPlacement.QuickBuyItemIds.AsSpan()))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A map counts as changed if it appeared, disappeared, or its Profile or FileName differs;
    /// Name is ignored here, unlike the dashboard check. An added, removed or altered portal marks
    /// the source and nonzero destination maps of both its old and new forms, e.g. a portal changed
    /// from 3→5 to 3→7 marks maps 3, 5 and 7.
    /// </summary>
    private static HashSet<long> GetNavigationChangedMapIds(
        IReadOnlyDictionary<long, AccountMapHistory> leftHistories,
        IReadOnlyDictionary<MovementPortalKey, MovementPortal> leftPortals,
        IReadOnlyDictionary<long, AccountMapHistory> rightHistories,
        IReadOnlyDictionary<MovementPortalKey, MovementPortal> rightPortals)
    {
        var changedMapIds = new HashSet<long>();
        // The union of both key sets makes additions and removals visible alike.
        foreach (long mapId in leftHistories.Keys.Concat(rightHistories.Keys).Distinct())
        {
            if (!leftHistories.TryGetValue(mapId, out AccountMapHistory left) ||
                !rightHistories.TryGetValue(mapId, out AccountMapHistory right) ||
                left.Profile != right.Profile || left.FileName != right.FileName)
                changedMapIds.Add(mapId);
        }
        foreach (MovementPortalKey key in leftPortals.Keys.Concat(rightPortals.Keys).Distinct())
        {
            bool hasLeft = leftPortals.TryGetValue(key, out MovementPortal left);
            bool hasRight = rightPortals.TryGetValue(key, out MovementPortal right);
            // A portal present on both sides with identical navigation data contributes nothing.
            if (hasLeft && hasRight && PortalNavigationEqual(left, right)) continue;
            if (hasLeft) AddPortalMaps(changedMapIds, left);
            if (hasRight) AddPortalMaps(changedMapIds, right);
        }
        return changedMapIds;
    }

    private static bool PortalNavigationEqual(MovementPortal left, MovementPortal right)
        => left.SourceMapId == right.SourceMapId && left.DestinationMapId == right.DestinationMapId &&
           left.Icon == right.Icon && left.RequiredLevel == right.RequiredLevel &&
           left.SourcePoints.AsSpan().SequenceEqual(right.SourcePoints.AsSpan()) &&
           left.ExitPoints.AsSpan().SequenceEqual(right.ExitPoints.AsSpan());

    /// <summary>
    /// A destination of 0 is not added as a map id.
    /// </summary>
    private static void AddPortalMaps(HashSet<long> changedMapIds, MovementPortal portal)
    {
        changedMapIds.Add(portal.SourceMapId);
        if (portal.DestinationMapId != 0) changedMapIds.Add(portal.DestinationMapId);
    }

    private StagingUpdate Require(long revision)
    {
        // Also rejects messages whose revision differs from the one that was begun.
        if (_staging is null || _staging.Revision != revision) throw new InvalidDataException("The world-knowledge update has no matching begin message.");
        return _staging;
    }

    /// <summary>
    /// Holds the in-flight copy of all collections plus the builders for portals still arriving in
    /// chunks; it starts with no builders.
    /// </summary>
    private sealed class StagingUpdate
    {
        public StagingUpdate(long revision, Dictionary<long, AccountMapHistory> histories, Dictionary<MovementPortalKey, MovementPortal> portals, Dictionary<long, KnownNpcPlacement> npcPlacements, HashSet<KnownMapMonster> mapMonsters)
        {
            Revision = revision;
            Histories = histories;
            Portals = portals;
            NpcPlacements = npcPlacements;
            MapMonsters = mapMonsters;
        }

        public long Revision { get; }
        public Dictionary<long, AccountMapHistory> Histories { get; }
        public Dictionary<MovementPortalKey, MovementPortal> Portals { get; }
        public Dictionary<long, KnownNpcPlacement> NpcPlacements { get; }
        public HashSet<KnownMapMonster> MapMonsters { get; }
        public Dictionary<MovementPortalKey, PortalBuilder> Builders { get; } = [];
    }

    /// <summary>
    /// Assembles one portal from ordered chunks into arrays whose sizes come from the totals in the
    /// first chunk.
    /// </summary>
    private sealed class PortalBuilder
    {
        private readonly MovementPortalKey _key;
        private readonly long _sourceMapId;
        private readonly long _destinationMapId;
        private readonly MapIcon _icon;
        private readonly int _requiredLevel;
        private readonly MovementPoint[] _sourcePoints;
        private readonly MovementPoint[] _exitPoints;
        private int _sourceCount;
        private int _exitCount;

        public PortalBuilder(WorldPortalChunkMessage first)
        {
            _key = first.Key;
            _sourceMapId = first.SourceMapId;
            _destinationMapId = first.DestinationMapId;
            _icon = first.Icon;
            _requiredLevel = first.RequiredLevel;
            _sourcePoints = new MovementPoint[first.TotalSourcePointCount];
            _exitPoints = new MovementPoint[first.TotalExitPointCount];
        }

        /// <summary>
        /// With both totals zero, a portal is complete as soon as its first chunk is appended.
        /// </summary>
        public bool IsComplete => _sourceCount == _sourcePoints.Length && _exitCount == _exitPoints.Length;

        public void Append(WorldPortalChunkMessage chunk)
        {
            // Each chunk must repeat the first chunk's header fields and start exactly where the
            // previous one ended, so chunks that are reordered or repeated are rejected.
            if (chunk.Key != _key || chunk.SourceMapId != _sourceMapId ||
                chunk.DestinationMapId != _destinationMapId || chunk.Icon != _icon ||
                chunk.RequiredLevel != _requiredLevel || chunk.TotalSourcePointCount != _sourcePoints.Length ||
                chunk.TotalExitPointCount != _exitPoints.Length || chunk.SourceStartIndex != _sourceCount ||
                chunk.ExitStartIndex != _exitCount) throw new InvalidDataException("The portal chunks are inconsistent.");
            // Points beyond the declared total would write past the array end and raise
            // IndexOutOfRangeException, e.g. total 4 with chunks of 3 and 2.
            for (int i = 0; i < chunk.SourcePoints.Count; i++) _sourcePoints[_sourceCount + i] = chunk.SourcePoints[i];
            for (int i = 0; i < chunk.ExitPoints.Count; i++) _exitPoints[_exitCount + i] = chunk.ExitPoints[i];
            _sourceCount += chunk.SourcePoints.Count;
            _exitCount += chunk.ExitPoints.Count;
        }

        /// <summary>
        /// Hands over the builder's own arrays without copying them.
        /// </summary>
        public MovementPortal Build() => new(
            _key,
            _sourceMapId,
            _destinationMapId,
            _icon,
            _requiredLevel,
            _sourcePoints,
            _exitPoints);
    }
}
