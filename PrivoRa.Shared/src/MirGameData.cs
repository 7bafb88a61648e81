/*
 * Holds immutable game data records for mounts, map movements and NPCs, plus a text codec for
 * movement point lists. A mount carries one presentation per profile, chosen by PresentationFor.
 * Movement definitions keep point arrays per map, which MovementPointCodec converts to and from
 * "x,y;x,y" text in invariant culture.
 */
namespace PrivoRa.Shared;

public readonly record struct MountPresentation(
	string Name,
	string Description,
	int IconIndex,
	int Shape);

public readonly record struct MountDefinition(
	long Id,
	long PreviousMountId,
	long Price,
	Stats EquippedStats,
	MountPresentation Mir2Presentation,
	MountPresentation Mir3Presentation)
{
	/// <summary>
	/// Any profile other than Mir2 or Mir3 throws instead of falling back.
	/// </summary>
	public MountPresentation PresentationFor(MirProfile profile) => profile switch
	{
		MirProfile.Mir2 => Mir2Presentation,
		MirProfile.Mir3 => Mir3Presentation,
		_ => throw new ArgumentOutOfRangeException(nameof(profile)),
	};
}

public readonly record struct MovementPoint(int X, int Y);

public static class MovementPointCodec
{
	/// <summary>
	/// Invariant culture keeps output parseable by Parse on any locale; points (3,-4) and (10,2)
	/// give "3,-4;10,2", and no points give "".
	/// </summary>
	public static string Format(IEnumerable<MovementPoint> points) =>
		string.Join(';', points.Select(point =>
			point.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ','
			+ point.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)));

	public static MovementPoint[] Parse(string value)
	{
		// Null or empty text yields an empty array rather than an error.
		if (string.IsNullOrEmpty(value))
			return [];

		// Empty entries, as in "1,2;;3,4", are dropped before the 256 limit is checked.
		var entries = value.Split(';', StringSplitOptions.RemoveEmptyEntries);
		if (entries.Length > 256)
			throw new InvalidDataException($"A movement point collection cannot contain more than {256} points.");

		var result = new MovementPoint[entries.Length];
		for (var i = 0; i < entries.Length; i++)
		{
			// The split limit of 2 leaves extra commas in the second field, so "1,2,3" fails on
			// "2,3" and throws.
			var fields = entries[i].Split(',', 2);
			if (fields.Length != 2
				|| !int.TryParse(fields[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x)
				|| !int.TryParse(fields[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var y))
			{
				throw new InvalidDataException("The movement points are invalid.");
			}

			result[i] = new MovementPoint(x, y);
		}

		return result;
	}
}

public readonly record struct MovementDefinition(
	long Id,
	long Map1Id,
	MovementPoint[] Map1Points,
	long Map2Id,
	MovementPoint[] Map2Points,
	bool OneWay,
	MapIcon Map1Icon,
	MapIcon Map2Icon,
	int RequiredLevel,
	MovementDestinationMode DestinationMode = MovementDestinationMode.Perimeter,
	long ConsumedItemId = 0,
	long RequiredRespawnId = 0,
	MovementArrivalEffect ArrivalEffect = MovementArrivalEffect.None);

public readonly record struct NpcDefinition(
	long Id,
	string Description,
	NpcService Service,
	string EnglishScript);
