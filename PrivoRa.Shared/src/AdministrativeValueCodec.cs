/*
 * Converts values to culture-invariant strings, either directly or by reading a named public
 * property through reflection. Cases match in order, so null and a default DateTime become empty,
 * other DateTimes become UTC round-trip text, MountPresentation becomes JSON, MovementPoint
 * sequences go to MovementPointCodec, and remaining IFormattable values use the invariant culture.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace PrivoRa.Shared;

public static class AdministrativeValueCodec
{
    public static string Format(object? value) => value switch
    {
        null => string.Empty,
        DateTime moment => moment == default ? string.Empty : moment.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        MountPresentation presentation => System.Text.Json.JsonSerializer.Serialize(presentation),
        System.Collections.Generic.IEnumerable<MovementPoint> points => MovementPointCodec.Format(points.ToArray()),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    public static string ReadProperty(object value, string propertyName)
    {
        PropertyInfo? property = value.GetType().GetProperty(propertyName);
        // Indexers and write-only properties are rejected because GetValue here supplies no index
        // arguments.
        if (property is null || property.GetIndexParameters().Length != 0 || !property.CanRead)
            throw new InvalidDataException($"Property '{propertyName}' is not readable on {value.GetType().Name}.");
        return Format(property.GetValue(value));
    }
}
