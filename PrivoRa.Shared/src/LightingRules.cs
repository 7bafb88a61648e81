/*
 * Produces ambient light values for maps: a daylight value from the time of day, or fixed full or
 * dark light chosen by a map's setting. It also clamps light levels to their ranges.
 */
using System;

namespace PrivoRa.Shared;

public static class LightingRules
{
    public const int MaximumLevel = 30;
    public const int MaximumMir2MapLevel = 9;
    public const int MaximumMir3MapLevel = 30;

    public const byte FullAmbientLight = 255;
    public const byte DarkAmbientLight = 15;
    public const int DayCycleCount = 3;

    public static byte CalculateDaylightAmbient(TimeSpan timeOfDay)
    {
        TimeSpan day = TimeSpan.FromDays(1);
        // The light cycle repeats DayCycleCount times per day. For example, at 4:00 the progress
        // is 240·3 % 1440 / 1440 = 0.5, which gives a ratio of 0.05 and a light of 12. At 0:00 the
        // progress is 0, which gives a ratio of 1 and a light of 255.
        double progress = timeOfDay.TotalMinutes * DayCycleCount % day.TotalMinutes /
            day.TotalMinutes;
        // The light is brightest at the start and end of each cycle and darkest at mid-cycle,
        // where the 0.05 floor keeps it from reaching zero.
        double ratio = Math.Max(0.05, Math.Abs(Math.Round(progress * 2 - 1, 2)));

        return (byte)(FullAmbientLight * ratio);
    }

    public static byte SelectAmbientLight(
        MapLightSetting setting,
        byte daylightAmbient) =>
        setting switch
        {
            MapLightSetting.None => daylightAmbient,
            MapLightSetting.AlwaysLight => FullAmbientLight,
            MapLightSetting.AlwaysDark => DarkAmbientLight,
            _ => throw new ArgumentOutOfRangeException(nameof(setting))
        };

    public static int ClampLevel(int level) => Math.Clamp(level, 0, MaximumLevel);

    public static int ClampMapLevel(int level, int maximumLevel) =>
        Math.Clamp(level, 0, maximumLevel);
}
