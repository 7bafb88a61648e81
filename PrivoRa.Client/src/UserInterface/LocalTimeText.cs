/*
 * Replaces UTC timestamps written as date, time and Z inside free text with the same moment in a
 * given time zone, followed by " (local time)". The public overload uses the machine's local zone.
 * Matches that fail exact parsing, such as a month of 13, are left unchanged.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PrivoRa.Client.UserInterface;

internal static partial class LocalTimeText
{
    public static string Format(string text) => Format(text, TimeZoneInfo.Local);

    internal static string Format(string text, TimeZoneInfo timeZone)
    {
        return UtcTimestamp().Replace(text, match =>
        {
            if (!DateTimeOffset.TryParseExact(match.Value, "yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var utc))
                return match.Value;
            var local = TimeZoneInfo.ConvertTime(utc, timeZone);
            return local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " (local time)";
        });
    }

    /// <summary>
    /// Word boundaries stop matches inside longer runs of digits or letters.
    /// </summary>
    private static readonly Regex UtcTimestampPattern = new(@"\b[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}Z\b", RegexOptions.CultureInvariant);

    private static Regex UtcTimestamp() => UtcTimestampPattern;
}
