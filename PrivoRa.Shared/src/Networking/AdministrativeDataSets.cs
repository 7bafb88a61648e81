/*
 * Defines which administrative datasets a selection may name and checks messages against a
 * selection. Validate rejects unknown bits and, unless allowed, an empty selection. ForObjectKind
 * maps an object kind to the one dataset flag that governs it. ValidatePayload uses these rules to
 * reject snapshot collections or deletions whose dataset was not selected. The request reader
 * calls Validate with the default argument, so a request that selects nothing fails there.
 */
using System.IO;

namespace PrivoRa.Shared.Networking
{
    public static class AdministrativeDataSets
    {
        /// <summary>
        /// Throws InvalidDataException instead of returning a result, so callers use it as a guard.
        /// With allowNone left false, an empty selection is rejected; a caller that may select
        /// nothing passes true.
        /// </summary>
        public static void Validate(AdministrativeDataSet dataSets, bool allowNone = false)
        {
            // Union of every flag accepted here. A new AdministrativeDataSet member must also be
            // added to this union, or any selection containing it is rejected as unknown.
            const AdministrativeDataSet known =
                AdministrativeDataSet.Maps |
                AdministrativeDataSet.SafeZones |
                AdministrativeDataSet.Items |
                AdministrativeDataSet.Magic |
                AdministrativeDataSet.Mounts |
                AdministrativeDataSet.Companions |
                AdministrativeDataSet.LevelExperience |
                AdministrativeDataSet.LevelRewards |
                AdministrativeDataSet.Drops |
                AdministrativeDataSet.Monsters |
                AdministrativeDataSet.Respawns |
                AdministrativeDataSet.RespawnExclusions |
                AdministrativeDataSet.MonsterEvents |
                AdministrativeDataSet.MonsterEventMaps |
                AdministrativeDataSet.MonsterEventContributions |
                AdministrativeDataSet.MonsterEventActions |
                AdministrativeDataSet.Movements |
                AdministrativeDataSet.Npcs |
                AdministrativeDataSet.NpcPlacements |
                AdministrativeDataSet.Shops |
                AdministrativeDataSet.ShopStock |
                AdministrativeDataSet.Accounts |
                AdministrativeDataSet.Characters |
                AdministrativeDataSet.ItemInstances |
                AdministrativeDataSet.LearnedMagic |
                AdministrativeDataSet.MapStatistics |
                AdministrativeDataSet.Bestiary;
            // Masking with the complement leaves only unknown bits. Maps plus one bit outside
            // known leaves a nonzero remainder and throws, while Maps alone passes. When allowNone
            // is true, the None comparison never triggers.
            if ((dataSets & ~known) != 0 || (!allowNone && dataSets == AdministrativeDataSet.None))
                throw new InvalidDataException("The administrative dataset selection is invalid.");
        }

        /// <summary>
        /// Returns the dataset flag that must be selected for an object kind to appear in a
        /// message. ItemSet and Item share the Items flag, so one selection covers both. Any
        /// unlisted kind falls to None, which ValidatePayload always rejects for deletions.
        /// </summary>
        public static AdministrativeDataSet ForObjectKind(AdministrativeObjectKind kind) => kind switch
        {
            AdministrativeObjectKind.Map => AdministrativeDataSet.Maps,
            AdministrativeObjectKind.SafeZone => AdministrativeDataSet.SafeZones,
            AdministrativeObjectKind.ItemSet or AdministrativeObjectKind.Item => AdministrativeDataSet.Items,
            AdministrativeObjectKind.Magic => AdministrativeDataSet.Magic,
            AdministrativeObjectKind.Mount => AdministrativeDataSet.Mounts,
            AdministrativeObjectKind.Companion => AdministrativeDataSet.Companions,
            AdministrativeObjectKind.LevelExperience => AdministrativeDataSet.LevelExperience,
            AdministrativeObjectKind.LevelReward => AdministrativeDataSet.LevelRewards,
            AdministrativeObjectKind.Drop => AdministrativeDataSet.Drops,
            AdministrativeObjectKind.Monster => AdministrativeDataSet.Monsters,
            AdministrativeObjectKind.Respawn => AdministrativeDataSet.Respawns,
            AdministrativeObjectKind.RespawnExclusion => AdministrativeDataSet.RespawnExclusions,
            AdministrativeObjectKind.MonsterEvent => AdministrativeDataSet.MonsterEvents,
            AdministrativeObjectKind.MonsterEventMap => AdministrativeDataSet.MonsterEventMaps,
            AdministrativeObjectKind.MonsterEventContribution => AdministrativeDataSet.MonsterEventContributions,
            AdministrativeObjectKind.MonsterEventAction => AdministrativeDataSet.MonsterEventActions,
            AdministrativeObjectKind.Movement => AdministrativeDataSet.Movements,
            AdministrativeObjectKind.Npc => AdministrativeDataSet.Npcs,
            AdministrativeObjectKind.NpcPlacement => AdministrativeDataSet.NpcPlacements,
            AdministrativeObjectKind.Shop => AdministrativeDataSet.Shops,
            AdministrativeObjectKind.ShopStock => AdministrativeDataSet.ShopStock,
            AdministrativeObjectKind.Account => AdministrativeDataSet.Accounts,
            AdministrativeObjectKind.Character => AdministrativeDataSet.Characters,
            AdministrativeObjectKind.ItemInstance => AdministrativeDataSet.ItemInstances,
            AdministrativeObjectKind.LearnedMagic => AdministrativeDataSet.LearnedMagic,
            AdministrativeObjectKind.MapStatistics => AdministrativeDataSet.MapStatistics,
            AdministrativeObjectKind.BestiaryStatistics => AdministrativeDataSet.Bestiary,
            _ => AdministrativeDataSet.None
        };

        /// <summary>
        /// Checks a system and user snapshot pair, plus optional deletions, against the selected
        /// datasets. It only forbids content outside the selection. A selected dataset whose
        /// collection is empty passes, and no collection is required to be present.
        /// </summary>
        public static void ValidatePayload(
            AdministrativeDataSet dataSets,
            SystemSnapshotMessage system,
            UserSnapshotMessage users,
            IReadOnlyList<AdministrativeObjectDeletion>? deletions = null)
        {
            // True when a collection has entries but none of the required bits is in the
            // selection. An empty collection is never unexpected, whatever the selection.
            static bool Unexpected(AdministrativeDataSet selected, AdministrativeDataSet required, int count)
                => count != 0 && (selected & required) == 0;

            // The checks run in order and stop at the first offending collection, all with the
            // same message. For example, a payload with 3 items whose selection lacks the Items
            // flag makes Unexpected return true and throws. System collections are checked first,
            // then user collections.
            if (Unexpected(dataSets, AdministrativeDataSet.Maps, system.Maps.Count)
                || Unexpected(dataSets, AdministrativeDataSet.SafeZones, system.SafeZones.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Items, system.ItemSets.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Items, system.Items.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Magic, system.Magics.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Mounts, system.Mounts.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Companions, system.Companions.Count)
                || Unexpected(dataSets, AdministrativeDataSet.LevelExperience, system.LevelExperiences.Count)
                || Unexpected(dataSets, AdministrativeDataSet.LevelRewards, system.LevelRewards.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Drops, system.Drops.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Monsters, system.Monsters.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Respawns, system.Respawns.Count)
                || Unexpected(dataSets, AdministrativeDataSet.RespawnExclusions, system.RespawnExclusions.Count)
                || Unexpected(dataSets, AdministrativeDataSet.MonsterEvents, system.MonsterEvents.Count)
                || Unexpected(dataSets, AdministrativeDataSet.MonsterEventMaps, system.MonsterEventMaps.Count)
                || Unexpected(dataSets, AdministrativeDataSet.MonsterEventContributions, system.MonsterEventContributions.Count)
                || Unexpected(dataSets, AdministrativeDataSet.MonsterEventActions, system.MonsterEventActions.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Movements, system.Movements.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Npcs, system.Npcs.Count)
                || Unexpected(dataSets, AdministrativeDataSet.NpcPlacements, system.NpcPlacements.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Shops, system.Shops.Count)
                || Unexpected(dataSets, AdministrativeDataSet.ShopStock, system.ShopStock.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Accounts, users.Accounts.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Characters, users.Characters.Count)
                || Unexpected(dataSets, AdministrativeDataSet.ItemInstances, users.ItemInstances.Count)
                || Unexpected(dataSets, AdministrativeDataSet.LearnedMagic, users.LearnedMagics.Count)
                || Unexpected(dataSets, AdministrativeDataSet.MapStatistics, users.MapStatistics.Count)
                || Unexpected(dataSets, AdministrativeDataSet.Bestiary, users.BestiaryStatistics.Count))
            {
                throw new InvalidDataException("The administrative payload contains an unselected collection.");
            }

            // Omitted deletions leave nothing further to check.
            if (deletions == null)
                return;

            foreach (var deletion in deletions)
            {
                var required = ForObjectKind(deletion.ObjectKind);
                // A deletion is rejected if its kind has no dataset mapping or its dataset is not
                // selected. Deleting a Character passes only when the Characters flag is in
                // dataSets.
                if (required == AdministrativeDataSet.None || (dataSets & required) == 0)
                    throw new InvalidDataException("The administrative payload contains an unselected deletion.");
            }
        }
    }
}
