/*
 * Attaches element lights to loaded magic animations, and supplies the geometry and timing helpers
 * used when effects are placed. It also loads mining impacts and rubble, and registers Mir 3 and
 * Mir 2 monster animations in the catalog's dictionaries. Lights are applied after loading by
 * rewriting each stored Animation record with a new Light. Mining keeps one rubble entry per
 * profile and location; each swing adds a short impact and either starts a rubble pile or advances
 * the existing pile's stage. Durations are in milliseconds and are turned into Stopwatch ticks, so
 * timestamps passed in must come from Stopwatch.GetTimestamp.
 */
using System.Drawing;
using System.Diagnostics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
	/// <summary>
	/// Only rewrites entries that already exist, so it must run after the dictionaries are filled.
	/// Each collection picks its own light role: self animations use Cast, target animations use
	/// the impact rule, loop effects use the loop rule, and SpiritSword's directional effect uses
	/// Cast instead of the melee-art rule.
	/// </summary>
	void ApplyMir2MagicLights()
	{
		ApplyMir2Light(_selfAnimations, magic => magic, _ => Mir2MagicLightRole.Cast);
		ApplyMir2Light(_targetAnimations, static magic => magic, Mir2MagicLightRules.GetImpactRole);
		ApplyMir2Light(_effects, static key => key.Magic, static key =>
			key.Role == EffectRole.Loop
				? Mir2MagicLightRules.GetLoopRole(key.Magic)
				: Mir2MagicLightRules.GetImpactRole(key.Magic));
		ApplyMir2Light(_projectiles, static key => key.Magic, _ => Mir2MagicLightRole.Projectile);
		ApplyMir2Light(_projectiles16, static key => key.Magic, _ => Mir2MagicLightRole.Projectile);
		ApplyMir2Light(_directionalEffects, static key => key.Magic, static key =>
			key.Magic == MagicType.SpiritSword
				? Mir2MagicLightRole.Cast
				: Mir2MagicLightRules.GetMeleeArtRole(key.Magic));
		ApplyMir2Light(_attackAnimations, static key => key.Magic, static key =>
			Mir2MagicLightRules.GetMeleeArtRole(key.Magic));
		ApplyMir2Light(_secondaryAttackAnimations, static key => key.Magic, static key =>
			Mir2MagicLightRules.GetMeleeArtRole(key.Magic));
		// Unlike ApplyMir2Light, these single animations skip the profile check and overwrite
		// Light even when Mir2Light returns null.
		if (_hellFireEffect is { } hellFire)
		{
			_hellFireEffect = hellFire with
			{
				Light = Mir2Light(MagicType.Hellfire, Mir2MagicLightRole.Sustained)
			};
		}
		if (_entrapmentImpact is { } entrapment)
		{
			_entrapmentImpact = entrapment with
			{
				Light = Mir2Light(
					MagicType.EntrapmentOrBladeAvalanche,
					Mir2MagicLightRules.GetImpactRole(MagicType.EntrapmentOrBladeAvalanche))
			};
		}
		// Keys are copied first so the loop walks a fixed list while values are replaced through
		// the indexer.
		foreach (MapDirection direction in _bladeAvalancheAnimations.Keys.ToArray())
		{
			_bladeAvalancheAnimations[direction] = _bladeAvalancheAnimations[direction] with
			{
				Light = Mir2Light(
					MagicType.BladeAvalanche,
					Mir2MagicLightRules.GetMeleeArtRole(MagicType.BladeAvalanche))
			};
		}
	}
	/// <summary>
	/// Entries whose magic is not a Mir 2 profile, or whose role has no light rule, keep whatever
	/// Light they already had.
	/// </summary>
	static void ApplyMir2Light<TKey>(
		Dictionary<TKey, Animation> animations,
		Func<TKey, MagicType> getMagic,
		Func<TKey, Mir2MagicLightRole> getRole) where TKey : notnull
	{
		foreach (TKey key in animations.Keys.ToArray())
		{
			MagicType magic = getMagic(key);
			if (MagicTypeRules.GetProfile(magic) == MirProfile.Mir2 &&
				Mir2Light(magic, getRole(key)) is { } light)
			{
				animations[key] = animations[key] with { Light = light };
			}
		}
	}
	/// <summary>
	/// When the rule yields a level range and an element, they become a light; otherwise the result
	/// is null.
	/// </summary>
	static AnimationLight? Mir2Light(MagicType magic, Mir2MagicLightRole role) =>
		Mir2MagicLightRules.GetLight(magic, role) is var (startLevel, endLevel, element)
			? ElementLight(startLevel, endLevel, element)
			: null;
	static AnimationLight ElementLight(
		int startLevel,
		int endLevel,
		CombatElement element)
	{
		// The element colour is passed for both colour arguments, so only the levels differ across
		// the animation.
		Color4 colour = CombatEffectCatalog.GetElementLightColour(element);
		return new AnimationLight(startLevel, endLevel, colour, colour);
	}
	/// <summary>
	/// True when any frame's rectangle overlaps the viewport. A mirrored frame has its offset
	/// reflected about the anchor. For example, at location.X 100 a frame with X 10 and width 30
	/// spans 110 to 140 normally, and 60 to 90 when mirrored; the computed value is that left edge.
	/// </summary>
	static bool IsAnimationVisible(
		Animation animation,
		PointF location,
		UiViewport viewport) =>
		animation.FrameSource.Frames().Any(texture =>
		{
			float centerX = animation.MirrorHorizontal
				? location.X - texture.X - texture.Width
				: location.X + texture.X;
			RectangleF bounds = new(
				centerX,
				location.Y + texture.Y,
				texture.Width,
				texture.Height);
			return bounds.IntersectsWith(viewport.Bounds);
		});
	/// <summary>
	/// The release point is a fixed 600 ms after the cast starts.
	/// </summary>
	static long GetCastReleaseAt(long startedAt) =>
		startedAt + ToStopwatchTicks(600);
	/// <summary>
	/// Delays run from the start but never end before release: with release at 600 ms, a 200 ms
	/// delay gives 600 ms and a 900 ms delay gives 900 ms.
	/// </summary>
	static long Later(long startedAt, int delayMilliseconds, long releaseAt) =>
		Math.Max(startedAt + ToStopwatchTicks(delayMilliseconds), releaseAt);
	/// <summary>
	/// Tile offsets are scaled to 48 by 32 pixels. Atan2(x, -y) measures clockwise from straight
	/// up, since screen Y grows downward. Adding half a sector (π/16) before dividing by π/8 rounds
	/// to the nearest of 16 sectors, and % 16 folds angles near 2π back to 0. One tile right: π/2
	/// gives 4.5, so 4. One tile up and right gives about 3.0, so 3.
	/// </summary>
	static int GetProjectileDirection16(Point origin, Point target)
	{
		double offsetX = (target.X - origin.X) * 48d;
		double offsetY = (target.Y - origin.Y) * 32d;
		double facing = Math.Atan2(offsetX, -offsetY);
		if (facing < 0d)
			facing += 2d * Math.PI;
		return (int)Math.Floor((facing + Math.PI / 16d) / (Math.PI / 8d)) % 16;
	}
	/// <summary>
	/// Travel time is the pixel distance at one pixel per millisecond, with at least 1 ms when both
	/// points are the same tile. Offsets (3, 4) give 144 and 128 pixels, distance about 192.7, so
	/// 193 ms.
	/// </summary>
	static int GetMir2ProjectileTravelMilliseconds(Point origin, Point target)
	{
		double offsetX = (target.X - origin.X) * 48d;
		double offsetY = (target.Y - origin.Y) * 32d;
		double distance = Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
		return Math.Max(1, (int)Math.Round(distance));
	}
	static double GetElapsedMilliseconds(long startedAt, long timestamp) =>
		Stopwatch.GetElapsedTime(startedAt, timestamp).TotalMilliseconds;
	/// <summary>
	/// Overflow throws OverflowException instead of wrapping.
	/// </summary>
	static long ToStopwatchTicks(int milliseconds) =>
		checked((long)(milliseconds / 1000d * Stopwatch.Frequency));
	void LoadMiningPresentation(string dataDirectory)
	{
		MiningLoadScope scope = new() { catalog = this, dataDirectory = dataDirectory };
		// Impacts start at the first index and step by the direction stride. The five rubble stages
		// end at the last index given, so for 64 they are 60 to 64, with the heaviest rubble last.
		scope.LoadMining(MirProfile.Mir2, "Effect.maim", 0, 8, "Effect.maim", 64 - 4);
		// Mir 3 impacts start at 3470 with a stride of 10, and its rubble comes from a different
		// library than its impacts, stages 226 to 230.
		scope.LoadMining(MirProfile.Mir3, "Magic.maim", 3470, 10, "ProgUse.maim", 230 - 4);
	}
	/// <summary>
	/// Each swing shows a 300 ms impact for the direction, then updates the rubble pile at that
	/// location.
	/// </summary>
	public void BeginMining(
		MirProfile profile,
		Point location,
		MapDirection direction,
		long timestamp)
	{
		Add(
			_miningImpacts[(profile, direction)],
			EffectAnchor.Location,
			0,
			location,
			location,
			timestamp + ToStopwatchTicks(300));
		// Expired piles are dropped before the lookup, so a pile that has lapsed at this location
		// starts again from stage 0.
		foreach (var key in _miningRubble
			.Where(pair => pair.Value.Effect.ExpiresAt <= timestamp)
			.Select(pair => pair.Key)
			.ToArray())
		{
			_miningRubble.Remove(key);
		}
		Animation[] stages = _miningRubbleStages[profile];
		int swings = 1;
		ActiveEffect effect;
		// A repeat swing on a live pile raises the count (capped at 40), picks the matching stage
		// and extends the pile to 300 seconds from now. The new record goes back into the old
		// record's slot in _activeEffects rather than being appended.
		if (_miningRubble.TryGetValue((profile, location), out var existing))
		{
			swings = Math.Min(40, existing.Swings + 1);
			effect = existing.Effect with
			{
				Animation = stages[GetMiningRubbleStage(swings)],
				ExpiresAt = timestamp + ToStopwatchTicks(300_000)
			};
			_activeEffects[_activeEffects.IndexOf(existing.Effect)] = effect;
		}
		else
		{
			// A new pile asks every stage's frame source up front, so later stage changes do not
			// wait on frames.
			foreach (Animation stage in stages)
				stage.FrameSource.Request();
			effect = Add(
				stages[0],
				EffectAnchor.Location,
				0,
				location,
				location,
				timestamp,
				300_000,
				true,
				true);
		}
		// The stored effect record is the one found by IndexOf on the next swing, so it has to
		// match the record in _activeEffects.
		_miningRubble[(profile, location)] = (swings, effect);
	}
	/// <summary>
	/// Every ten swings move up one stage: 1 to 9 give stage 0, 10 to 19 give stage 1, and 40 or
	/// more give the last stage, 4.
	/// </summary>
	static int GetMiningRubbleStage(int swings) => Math.Min(4, swings / 10);
	internal static readonly Mir2MonsterImage[] Mir2CastingMonsters =
	[
		Mir2MonsterImage.FlameSpider,
		Mir2MonsterImage.CrystalSpider
	];
	internal static readonly Mir2MonsterImage[] Mir2ProjectileMonsters =
	[
		Mir2MonsterImage.Ghoul,
		Mir2MonsterImage.GreenKostom,
		Mir2MonsterImage.PinkGhoul,
		Mir2MonsterImage.BlueMaggot,
		Mir2MonsterImage.Yimoogi,
		Mir2MonsterImage.Guard,
		Mir2MonsterImage.Archer
	];
	/// <summary>
	/// Dictionary.Add throws if the same magic is loaded twice.
	/// </summary>
	private void Load(
		GraphicsDevice graphicsDevice,
		Mir3ImageLibraries libraries,
		MagicType type,
		Mir3MagicPresentationSection section,
		int effectId)
	{
		_selfAnimations.Add(type, LoadMir3(graphicsDevice, libraries, section, effectId, false));
	}
	/// <summary>
	/// Loads one animation per direction from the Spell section, 10 image indices apart, into
	/// _directionalEffects.
	/// </summary>
	private void LoadDirectional(
		GraphicsDevice graphicsDevice,
		Mir3ImageLibraries libraries,
		MagicType type,
		int effectId) =>
		LoadMir3Directional(
			graphicsDevice,
			libraries,
			type,
			Mir3MagicPresentationSection.Spell,
			effectId,
			10,
			_directionalEffects);
	/// <summary>
	/// Same per-direction loading as LoadDirectional but from the Magic section, and into the
	/// 16-direction projectile table.
	/// </summary>
	private void LoadProjectile(
		GraphicsDevice graphicsDevice,
		Mir3ImageLibraries libraries,
		MagicType type,
		int effectId) =>
		LoadMir3Directional(
			graphicsDevice,
			libraries,
			type,
			Mir3MagicPresentationSection.Magic,
			effectId,
			10,
			_projectiles16);
	/// <summary>
	/// One animation is shared by every direction key, for projectiles that look the same whichever
	/// way they fly.
	/// </summary>
	private void LoadDirectionalProjectile(
		GraphicsDevice graphicsDevice,
		Mir3ImageLibraries libraries,
		MagicType type,
		int effectId)
	{
		Animation animation = LoadMir3(
			graphicsDevice,
			libraries,
			Mir3MagicPresentationSection.Magic,
			effectId,
			false);
		foreach (MapDirection direction in Enum.GetValues<MapDirection>())
			_projectiles.Add((type, direction), animation);
	}
	/// <summary>
	/// Unlike LoadDirectionalProjectile, each direction gets its own frames, 10 indices apart.
	/// </summary>
	private void LoadDirectionalProjectileIndices(
		GraphicsDevice graphicsDevice,
		Mir3ImageLibraries libraries,
		MagicType type,
		int effectId) =>
		LoadMir3Directional(
			graphicsDevice,
			libraries,
			type,
			Mir3MagicPresentationSection.Magic,
			effectId,
			10,
			_projectiles);
	/// <summary>
	/// The same Animation instance serves both the Target and World roles.
	/// </summary>
	private void LoadEffect(
		GraphicsDevice graphicsDevice,
		Mir3ImageLibraries libraries,
		MagicType type,
		Mir3MagicPresentationSection section,
		int effectId,
		bool additive = false)
	{
		Animation animation = LoadMir3(graphicsDevice, libraries, section, effectId, false);
		if (additive)
			animation = PromoteAlphaToAdditive(animation);
		_effects.Add((type, EffectRole.Target), animation);
		_effects.Add((type, EffectRole.World), animation);
	}
	/// <summary>
	/// Registers the animation under a single role only, unlike LoadEffect.
	/// </summary>
	private void LoadAuxiliaryEffect(
		GraphicsDevice graphicsDevice,
		Mir3ImageLibraries libraries,
		MagicType type,
		EffectRole role,
		Mir3MagicPresentationSection section,
		int effectId) =>
		_effects.Add(
			(type, role),
			LoadMir3(graphicsDevice, libraries, section, effectId, false));
	/// <summary>
	/// Replaces the monster light set by the inner overload with the magic's impact light; if no
	/// rule matches, Light becomes null.
	/// </summary>
	private Animation Load(
		GraphicsDevice graphicsDevice,
		EffectImageLibrary magic,
		EffectImageLibrary magic2,
		EffectImageLibrary mon3,
		EffectImageLibrary mon5,
		EffectImageLibrary mon7,
		EffectImageLibrary mon8,
		EffectImageLibrary mon12,
		EffectImageLibrary mon14,
		EffectImageLibrary mon15,
		EffectImageLibrary mon19,
		EffectImageLibrary mon20,
		EffectImageLibrary mon21,
		EffectImageLibrary mon22,
		EffectImageLibrary mon23,
		EffectImageLibrary mon24,
		Mir2MonsterImage image,
		MonsterTriggeredEffectRole role,
		MagicType magicType)
	{
		return Load(
			graphicsDevice,
			magic,
			magic2,
			mon3,
			mon5,
			mon7,
			mon8,
			mon12,
			mon14,
			mon15,
			mon19,
			mon20,
			mon21,
			mon22,
			mon23,
			mon24,
			image,
			role) with
		{
			Light = Mir2Light(magicType, Mir2MagicLightRules.GetImpactRole(magicType))
		};
	}
	private Animation Load(
		GraphicsDevice graphicsDevice,
		EffectImageLibrary magic,
		EffectImageLibrary magic2,
		EffectImageLibrary mon3,
		EffectImageLibrary mon5,
		EffectImageLibrary mon7,
		EffectImageLibrary mon8,
		EffectImageLibrary mon12,
		EffectImageLibrary mon14,
		EffectImageLibrary mon15,
		EffectImageLibrary mon19,
		EffectImageLibrary mon20,
		EffectImageLibrary mon21,
		EffectImageLibrary mon22,
		EffectImageLibrary mon23,
		EffectImageLibrary mon24,
		Mir2MonsterImage image,
		MonsterTriggeredEffectRole role,
		MapDirection direction = default,
		int? bank = null)
	{
		// Single throws unless the monster's normal form has exactly one triggered effect with
		// this role.
		MonsterTriggeredEffectPresentation presentation = MonsterPresentationCatalog.Get(
			MirProfile.Mir2,
			(ushort)image,
			MonsterForm.Normal).TriggeredEffects.Single(candidate =>
				candidate.Role == role);
		(EffectImageLibrary library, string sub) = presentation.Library switch
		{
			MirImageLibrary.Magic => (magic, "Magic"),
			MirImageLibrary.Magic2 => (magic2, "Magic2"),
			MirImageLibrary.Mon3 => (mon3, "Mon3"),
			MirImageLibrary.Mon5 => (mon5, "Mon5"),
			MirImageLibrary.Mon7 => (mon7, "Mon7"),
			MirImageLibrary.Mon8 => (mon8, "Mon8"),
			MirImageLibrary.Mon12 => (mon12, "Mon12"),
			MirImageLibrary.Mon14 => (mon14, "Mon14"),
			MirImageLibrary.Mon15 => (mon15, "Mon15"),
			MirImageLibrary.Mon19 => (mon19, "Mon19"),
			MirImageLibrary.Mon20 => (mon20, "Mon20"),
			MirImageLibrary.Mon21 => (mon21, "Mon21"),
			MirImageLibrary.Mon22 => (mon22, "Mon22"),
			MirImageLibrary.Mon23 => (mon23, "Mon23"),
			MirImageLibrary.Mon24 => (mon24, "Mon24"),
			_ => throw new InvalidDataException(
				$"Mir 2 monster {image} uses unsupported triggered-effect library " +
				$"{presentation.Library}.")
		};
		// With a bank, frames start at StartIndex plus bank times DirectionStride: start 100,
		// stride 10 and bank 2 give 120. Without one, frame 0 of the given direction is used.
		int first = bank is { } selectedBank
			? checked(presentation.Animation.StartIndex +
				selectedBank * presentation.Animation.DirectionStride)
			: presentation.Animation.GetImageIndex(
				0,
				direction,
				0);
		// Duration is frame count times frame length, so 10 frames of 100 ms run 1000 ms; blend,
		// opacity and colour come from the presentation, and the light from the role.
		return Load(
				graphicsDevice,
				library,
				sub,
				first,
				presentation.Animation.FrameCount,
				checked(
					presentation.Animation.FrameCount *
					presentation.Animation.FrameMilliseconds),
				false) with
		{
			Blend = presentation.Blend,
			Opacity = presentation.Opacity,
			Colour = presentation.Colour,
			Light = GetMir2MonsterLight(role)
		};
	}
	private sealed partial record Animation(
		AnimationFrameSource FrameSource,
		int FrameCount,
		int DurationMilliseconds,
		bool MirrorHorizontal = false,
		AnimationLight? Light = null,
		TextureBlend Blend = TextureBlend.Additive,
		float Opacity = 0.7f,
		Color4? Colour = null,
		bool CenterOnAnchor = false);
}
