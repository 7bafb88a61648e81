/*
 * Turns numeric map image library IDs into .maim file names, and source library indexes into those
 * IDs. IDs 0 to 2 are fixed names, 3 to 30 are the 28 Mir 2 object libraries, and 100 upward carry
 * a Mir 3 source index equal to the ID minus 100; any other ID throws. Mir 3 indexes from 15 up
 * resolve to a region folder joined to a base name by Path.Combine. Index 17 becomes ID 117, which
 * names Wood/Tiles5c.maim with the platform's separator.
 */
using System;
using System.IO;

namespace PrivoRa.Shared.World;

/// <summary>Canonical MAIM image libraries, independent of Mir2 and Mir3 source paths.</summary>
public static class MapImageLibrary
{
    public const int WorldId = 0;
    public const int TilesId = 1;
    public const int SmallTilesId = 2;
    public const int FirstObjectsId = 3;
    public const int Mir2ObjectLibraryCount = 28;
    public const int Mir3FirstId = 100;

    public static int GetMir2ObjectsId(int objectLibrary)
    {
        // The uint cast turns negatives into large values, so one comparison rejects both ends of
        // the range.
        if ((uint)objectLibrary >= Mir2ObjectLibraryCount)
        {
            throw new ArgumentOutOfRangeException(nameof(objectLibrary));
        }
        // Index 0 gives ID 3 and index 27 gives ID 30.
        return FirstObjectsId + objectLibrary;
    }

    public static int GetMir3Id(int sourceLibrary)
    {
        // Called only so that undefined indexes such as 14 or 27 throw here; the returned name is
        // discarded.
        GetMir3Name(sourceLibrary);
        return Mir3FirstId + sourceLibrary;
    }

    public static string GetFileName(int libraryId)
    {
        // The Mir 3 arm is tested before the object range, and IDs 31 to 99 or below 0 match
        // nothing and throw. Object ID 3 is plain Objects, while ID 5 becomes Objects3 because the
        // suffix is the ID minus 2.
        string stem = libraryId switch
        {
            WorldId => "World",
            TilesId => "Tiles",
            SmallTilesId => "SmTiles",
            >= Mir3FirstId => GetMir3Name(libraryId - Mir3FirstId),
            >= FirstObjectsId and < FirstObjectsId + Mir2ObjectLibraryCount =>
                libraryId == FirstObjectsId ? "Objects" : $"Objects{libraryId - FirstObjectsId + 1}",
            _ => throw new InvalidDataException($"Map image library {libraryId} is not defined.")
        };
        return stem + ".maim";
    }

    /// <summary>
    /// Indexes 14, 27 to 29, 42 to 44, 57 to 59 and anything above 71 have no name and throw; each
    /// regional band of twelve maps onto base names 0 to 11.
    /// </summary>
    private static string GetMir3Name(int sourceLibrary) => sourceLibrary switch
    {
        0 => "Tilesc",
        1 => "Tiles30c",
        2 => "Tiles5c",
        3 => "SmTilesc",
        4 => "Housesc",
        5 => "Cliffsc",
        6 => "Dungeonsc",
        7 => "Innersc",
        8 => "Furnituresc",
        9 => "Wallsc",
        10 => "SmObjectsc",
        11 => "Animationsc",
        12 => "Object1c",
        13 => "Object2c",
        >= 15 and <= 26 => GetRegionalName("Wood", sourceLibrary - 15),
        >= 30 and <= 41 => GetRegionalName("Sand", sourceLibrary - 30),
        >= 45 and <= 56 => GetRegionalName("Snow", sourceLibrary - 45),
        >= 60 and <= 71 => GetRegionalName("Forest", sourceLibrary - 60),
        _ => throw new InvalidDataException($"Mir 3 map image library {sourceLibrary} is not defined.")
    };

    /// <summary>
    /// The index is the position inside a band, 0 to 11, and the region becomes a subfolder.
    /// </summary>
    private static string GetRegionalName(string region, int index) =>
        Path.Combine(region, index switch
        {
            0 => "Tilesc",
            1 => "Tiles30c",
            2 => "Tiles5c",
            3 => "SmTilesc",
            4 => "Housesc",
            5 => "Cliffsc",
            6 => "Dungeonsc",
            7 => "Innersc",
            8 => "Furnituresc",
            9 => "Wallsc",
            10 => "SmObjectsc",
            11 => "Animationsc",
            _ => throw new ArgumentOutOfRangeException(nameof(index))
        });
}
