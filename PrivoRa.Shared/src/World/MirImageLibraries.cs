/*
 * Holds the fixed mapping from each MirImageLibrary value to its .maim file name and answers
 * lookups in both directions. GetFileName and GetPath index the table directly, All exposes its
 * keys, and FromName searches the file names by stem. Some names differ only in case or
 * punctuation, such as npc and NPC for the Mir 2 and Mir 3 NPC libraries, or Mon-1 and Mon1.
 * Because of those pairs, every lookup by name has to stay exact.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.World;

public static class MirImageLibraries
{
    /// <summary>
    /// The table is read-only once built, and each key maps to one file name. The stems shown, the
    /// names without .maim, all differ under ordinal comparison, which FromName relies on to land
    /// on a single entry. A library is only usable by the methods below once it has an entry here;
    /// an enum value without one makes them throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<MirImageLibrary, string> FileNames =
        new Dictionary<MirImageLibrary, string>
        {
            [MirImageLibrary.DnItems] = "dnitems.maim",
            [MirImageLibrary.Dragon] = "Dragon.maim",
            [MirImageLibrary.Equip] = "Equip.maim",
            [MirImageLibrary.GameInter] = "GameInter.maim",
            [MirImageLibrary.Ground] = "Ground.maim",
            [MirImageLibrary.Interface] = "Interface.maim",
            [MirImageLibrary.Items] = "Items.maim",
            [MirImageLibrary.Magic] = "Magic.maim",
            [MirImageLibrary.Magic2] = "Magic2.maim",
            [MirImageLibrary.Magic3] = "Magic3.maim",
            [MirImageLibrary.MagicEx] = "MagicEx.maim",
            [MirImageLibrary.MagicEx2] = "MagicEx2.maim",
            [MirImageLibrary.MagicEx3] = "MagicEx3.maim",
            [MirImageLibrary.MagicEx4] = "MagicEx4.maim",
            [MirImageLibrary.MiniMaps] = "MiniMaps.maim",
            [MirImageLibrary.Mon_1] = "Mon-1.maim",
            [MirImageLibrary.Mon_10] = "Mon-10.maim",
            [MirImageLibrary.Mon_11] = "Mon-11.maim",
            [MirImageLibrary.Mon_12] = "Mon-12.maim",
            [MirImageLibrary.Mon_13] = "Mon-13.maim",
            [MirImageLibrary.Mon_14] = "Mon-14.maim",
            [MirImageLibrary.Mon_15] = "Mon-15.maim",
            [MirImageLibrary.Mon_16] = "Mon-16.maim",
            [MirImageLibrary.Mon_17] = "Mon-17.maim",
            [MirImageLibrary.Mon_18] = "Mon-18.maim",
            [MirImageLibrary.Mon_19] = "Mon-19.maim",
            [MirImageLibrary.Mon_2] = "Mon-2.maim",
            [MirImageLibrary.Mon_20] = "Mon-20.maim",
            [MirImageLibrary.Mon_21] = "Mon-21.maim",
            [MirImageLibrary.Mon_22] = "Mon-22.maim",
            [MirImageLibrary.Mon_23] = "Mon-23.maim",
            [MirImageLibrary.Mon_26] = "Mon-26.maim",
            [MirImageLibrary.Mon_34] = "Mon-34.maim",
            [MirImageLibrary.Mon_3] = "Mon-3.maim",
            [MirImageLibrary.Mon_4] = "Mon-4.maim",
            [MirImageLibrary.Mon_5] = "Mon-5.maim",
            [MirImageLibrary.Mon_6] = "Mon-6.maim",
            [MirImageLibrary.Mon_7] = "Mon-7.maim",
            [MirImageLibrary.Mon_8] = "Mon-8.maim",
            [MirImageLibrary.Mon_9] = "Mon-9.maim",
            [MirImageLibrary.Mon1] = "Mon1.maim",
            [MirImageLibrary.Mon10] = "Mon10.maim",
            [MirImageLibrary.Mon11] = "Mon11.maim",
            [MirImageLibrary.Mon12] = "Mon12.maim",
            [MirImageLibrary.Mon13] = "Mon13.maim",
            [MirImageLibrary.Mon14] = "Mon14.maim",
            [MirImageLibrary.Mon15] = "Mon15.maim",
            [MirImageLibrary.Mon16] = "Mon16.maim",
            [MirImageLibrary.Mon17] = "Mon17.maim",
            [MirImageLibrary.Mon18] = "Mon18.maim",
            [MirImageLibrary.Mon19] = "Mon19.maim",
            [MirImageLibrary.Mon2] = "Mon2.maim",
            [MirImageLibrary.Mon20] = "Mon20.maim",
            [MirImageLibrary.Mon21] = "Mon21.maim",
            [MirImageLibrary.Mon22] = "Mon22.maim",
            [MirImageLibrary.Mon23] = "Mon23.maim",
            [MirImageLibrary.Mon24] = "Mon24.maim",
            [MirImageLibrary.Mon25] = "Mon25.maim",
            [MirImageLibrary.Mon3] = "Mon3.maim",
            [MirImageLibrary.Mon32] = "Mon32.maim",
            [MirImageLibrary.Mon4] = "Mon4.maim",
            [MirImageLibrary.Mon5] = "Mon5.maim",
            [MirImageLibrary.Mon6] = "Mon6.maim",
            [MirImageLibrary.Mon7] = "Mon7.maim",
            [MirImageLibrary.Mon8] = "Mon8.maim",
            [MirImageLibrary.Mon9] = "Mon9.maim",
            [MirImageLibrary.MonMagic] = "MonMagic.maim",
            [MirImageLibrary.MonMagicEx] = "MonMagicEx.maim",
            [MirImageLibrary.MonMagicEx2] = "MonMagicEx2.maim",
            [MirImageLibrary.MonMagicEx3] = "MonMagicEx3.maim",
            [MirImageLibrary.MonMagicEx4] = "MonMagicEx4.maim",
            [MirImageLibrary.MonMagicEx5] = "MonMagicEx5.maim",
            [MirImageLibrary.MonMagicEx6] = "MonMagicEx6.maim",
            [MirImageLibrary.MonMagicEx7] = "MonMagicEx7.maim",
            [MirImageLibrary.MonMagicEx8] = "MonMagicEx8.maim",
            [MirImageLibrary.Mir2Npc] = "npc.maim",
            [MirImageLibrary.Mir3Npc] = "NPC.maim",
            [MirImageLibrary.Pet] = "Pet.maim",
            [MirImageLibrary.PrgUse] = "Prguse.maim",
            [MirImageLibrary.ProgUse] = "ProgUse.maim",
            [MirImageLibrary.StateItem] = "Stateitem.maim",
            [MirImageLibrary.StoreItem] = "Storeitem.maim",
            [MirImageLibrary.World] = "World.maim",
            [MirImageLibrary.Effect] = "Effect.maim",
            [MirImageLibrary.Magic5] = "Magic5.maim",
            [MirImageLibrary.Magic6] = "Magic6.maim",
            [MirImageLibrary.Magic7] = "Magic7.maim",
            [MirImageLibrary.Mon26] = "Mon26.maim",
            [MirImageLibrary.Mon_24] = "Mon-24.maim",
            [MirImageLibrary.Mon_25] = "Mon-25.maim",
            [MirImageLibrary.MonMagicEx13] = "MonMagicEx13.maim",
            [MirImageLibrary.Objects] = "Objects.maim",
            [MirImageLibrary.Prguse2] = "Prguse2.maim",
            [MirImageLibrary.SmTiles] = "SmTiles.maim",
            [MirImageLibrary.Tiles] = "Tiles.maim"
        };

    /// <summary>
    /// Lists only the libraries that have a file name entry, taken straight from the dictionary's
    /// keys.
    /// </summary>
    public static IEnumerable<MirImageLibrary> All => FileNames.Keys;

    /// <summary>
    /// A library with no entry makes the indexer throw KeyNotFoundException.
    /// </summary>
    public static string GetFileName(MirImageLibrary library) => FileNames[library];

    /// <summary>
    /// Searches every entry in turn and compares each stem without its extension, ordinal and
    /// case-sensitive. "Mon-1" gives Mon_1 and "npc" gives Mir2Npc, while "NPC" gives Mir3Npc. A
    /// name passed with its .maim extension, or any unknown name, matches nothing, and First then
    /// throws InvalidOperationException.
    /// </summary>
    public static MirImageLibrary FromName(string name) =>
        FileNames.First(pair =>
            string.Equals(Path.GetFileNameWithoutExtension(pair.Value), name, System.StringComparison.Ordinal)).Key;

    /// <summary>
    /// Joins the profile's library directory from MapAssetPaths with the file name; a library with
    /// no entry throws as it does in GetFileName.
    /// </summary>
    public static string GetPath(string dataDirectory, MirProfile profile, MirImageLibrary library) =>
        Path.Combine(MapAssetPaths.GetLibraryDirectory(dataDirectory, profile), FileNames[library]);
}
