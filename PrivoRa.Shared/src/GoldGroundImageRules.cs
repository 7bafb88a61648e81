/*
 * Maps a gold amount to an image index by amount band, with a five-band table for Mir2 and an
 * eight-band table for every other profile.
 */
namespace PrivoRa.Shared;

public static class GoldGroundImageRules
{
    public static int GetImageIndex(MirProfile profile, int amount)
    {
        if (profile == MirProfile.Mir2)
        {
            // Bands are upper-exclusive. For example, 750 falls in the fourth band and gives 115,
            // and negative amounts land in the first band.
            return amount switch
            {
                < 100 => 112,
                < 200 => 113,
                < 500 => 114,
                < 1_000 => 115,
                _ => 116
            };
        }

        return amount switch
        {
            < 100 => 120,
            < 200 => 121,
            < 500 => 122,
            < 1_000 => 123,
            < 1_000_000 => 124,
            < 5_000_000 => 125,
            < 10_000_000 => 126,
            _ => 127
        };
    }
}
