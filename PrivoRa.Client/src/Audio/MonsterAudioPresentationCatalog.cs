/*
 * Maps each monster, identified by game profile plus image number, to the audio it plays: a
 * relative .maau file path and a table from monster action to cue name. CreatePresentations builds
 * the whole table once, when the static field is first touched. It seeds two hand-built entries,
 * then adds the mixed list, the silent list and the Mir2 cave list, and finally adds a Swing cue
 * to a set of Mir2 images that must already be present. The small internal builders produce the
 * per-monster records. Get only reads the finished table and throws for any pair that was never
 * registered.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PrivoRa.Shared;

namespace PrivoRa.Client.Audio;

/// <summary>
/// Static, read-only catalog after construction; nothing mutates the table once CreatePresentations
/// returns, so lookups through Get need no locking.
/// </summary>
internal static class MonsterAudioPresentationCatalog
{
	/// <summary>
	/// Built by the static initializer; if CreatePresentations throws (a duplicate Add, a missing
	/// swing key), the runtime wraps it in TypeInitializationException and every later use of this
	/// class fails the same way.
	/// </summary>
	private static readonly IReadOnlyDictionary<MonsterAudioPresentationKey, MonsterAudioPresentation> Presentations = CreatePresentations();

	/// <summary>
	/// Lets a caller force the table to be built at a chosen moment, so a construction failure or
	/// the build cost shows up there rather than on the first audio lookup.
	/// </summary>
	public static void Prepare()
	{
		// Reading Count is just a cheap touch of the static field; the discard keeps the read from
		// being flagged as unused.
		_ = Presentations.Count;
	}

	/// <summary>
	/// The key is the (profile, image) pair, so the same numeric image under Mir2 and Mir3 resolves
	/// to different presentations.
	/// </summary>
	public static MonsterAudioPresentation Get(MirProfile profile, ushort image)
	{
		MonsterAudioPresentationKey key = new(profile, image);
		// An unregistered pair is treated as bad data rather than silently playing nothing;
		// monsters meant to be quiet are registered explicitly with a silent presentation instead.
		return Presentations.TryGetValue(key, out MonsterAudioPresentation? presentation) ? presentation : throw new InvalidDataException($"No monster audio presentation exists for {profile} {MonsterImageRules.GetName(profile, image)}.");
	}

	/// <summary>
	/// Build order matters: the seeded entries and the three lists all use Add, so any key listed
	/// twice throws ArgumentException; the swing pass runs last because it reads back entries the
	/// earlier steps created.
	/// </summary>
	private static IReadOnlyDictionary<MonsterAudioPresentationKey, MonsterAudioPresentation> CreatePresentations()
	{
		// Mir2 images that gain an extra Swing cue in the final pass; each one must already be in
		// the table by then, from the mixed list or the cave list.
		Mir2MonsterImage[] GetMir2SwingImages()
		{
			// Guard, for example, comes from the cave list as Attack, Struck and Die, and leaves
			// the swing pass with Swing added as a fourth cue.
			return [
				Mir2MonsterImage.Guard,
				Mir2MonsterImage.ArcherGuard,
				Mir2MonsterImage.DarkGolem,
				Mir2MonsterImage.Darkovinkh,
				Mir2MonsterImage.YellowHairedSpider,
				Mir2MonsterImage.YumYum,
				Mir2MonsterImage.SwordOrc,
				Mir2MonsterImage.AxeSkeleton,
				Mir2MonsterImage.GuardianRock,
				Mir2MonsterImage.PalaceWizard,
				Mir2MonsterImage.HornedArcher,
				Mir2MonsterImage.WebSpider,
				Mir2MonsterImage.LightningSpider,
				Mir2MonsterImage.FinialTiger,
				Mir2MonsterImage.EarthMonster,
				Mir2MonsterImage.TurtleKing,
				Mir2MonsterImage.SnowTiger,
				Mir2MonsterImage.TigerDuke,
				Mir2MonsterImage.SilverWolf,
				Mir2MonsterImage.DarkPhantom,
				Mir2MonsterImage.AssaultWarrior,
				Mir2MonsterImage.Drake,
				Mir2MonsterImage.WindMaster,
				Mir2MonsterImage.FlameSpitter,
				Mir2MonsterImage.Rockblaster,
				Mir2MonsterImage.DarkSoldier,
				Mir2MonsterImage.OmaSlave,
				Mir2MonsterImage.Kingfisher,
				Mir2MonsterImage.Dung,
				Mir2MonsterImage.Warlord,
				Mir2MonsterImage.SandMan
			];
		}

		// Every Mir2 image run through Mir2Cave; none may also appear in the mixed or silent
		// lists, or its Add would hit a duplicate key.
		Mir2MonsterImage[] GetMir2CaveImages()
		{
			// Order here only decides insertion order; each image gets its cue set from the
			// Mir2Cave switch, not from its position.
			return [
				Mir2MonsterImage.CaveMaggot,
				Mir2MonsterImage.Pig,
				Mir2MonsterImage.CaveOma,
				Mir2MonsterImage.EliteCaveOma,
				Mir2MonsterImage.OmaWarrior,
				Mir2MonsterImage.OmaMage,
				Mir2MonsterImage.BoneFighter,
				Mir2MonsterImage.BlackBoar,
				Mir2MonsterImage.TombSpider,
				Mir2MonsterImage.OmaFighter,
				Mir2MonsterImage.ZumaStone,
				Mir2MonsterImage.ScorpionWarrior,
				Mir2MonsterImage.TreeGuardian,
				Mir2MonsterImage.Guard,
				Mir2MonsterImage.ArcherGuard,
				Mir2MonsterImage.DarkGolem,
				Mir2MonsterImage.Darkovinkh,
				Mir2MonsterImage.OmaCaptain,
				Mir2MonsterImage.YumYum,
				Mir2MonsterImage.SwordOrc,
				Mir2MonsterImage.AxeSkeleton,
				Mir2MonsterImage.HornedOrc,
				Mir2MonsterImage.StoningStatue,
				Mir2MonsterImage.RedOmaCaveDweller,
				Mir2MonsterImage.Scarecrow,
				Mir2MonsterImage.Giant,
				Mir2MonsterImage.FleshGolem,
				Mir2MonsterImage.ManyBones,
				Mir2MonsterImage.FireWebBeast,
				Mir2MonsterImage.HollowWarrior,
				Mir2MonsterImage.SpiderBat,
				Mir2MonsterImage.BronzeStatue,
				Mir2MonsterImage.GuardianRock,
				Mir2MonsterImage.HuSukhamankh,
				Mir2MonsterImage.ManectricKing,
				Mir2MonsterImage.PalaceWizard,
				Mir2MonsterImage.RedSnake,
				Mir2MonsterImage.HornedArcher,
				Mir2MonsterImage.BlackHammerer,
				Mir2MonsterImage.WhiteBoar,
				Mir2MonsterImage.BlueSnake,
				Mir2MonsterImage.WebSpider,
				Mir2MonsterImage.SwampWarrior,
				Mir2MonsterImage.GhoulWarrior,
				Mir2MonsterImage.LightningSpider,
				Mir2MonsterImage.ZumaGuardian,
				Mir2MonsterImage.ZumaTaurus,
				Mir2MonsterImage.RedEvilGhoul,
				Mir2MonsterImage.MutantMaggot,
				Mir2MonsterImage.CannibalPlant,
				Mir2MonsterImage.BugBat,
				Mir2MonsterImage.BugBatMaggot,
				Mir2MonsterImage.GreenWorm,
				Mir2MonsterImage.FinialTiger,
				Mir2MonsterImage.RedThunderZuma,
				Mir2MonsterImage.KingScorpion,
				Mir2MonsterImage.EarthMonster,
				Mir2MonsterImage.TurtleKing,
				Mir2MonsterImage.SnowTiger,
				Mir2MonsterImage.TigerDuke,
				Mir2MonsterImage.SilverWolf,
				Mir2MonsterImage.DarkPhantom,
				Mir2MonsterImage.Yob,
				Mir2MonsterImage.VenomShaman,
				Mir2MonsterImage.Drake,
				Mir2MonsterImage.DarkDevil,
				Mir2MonsterImage.BoneLord,
				Mir2MonsterImage.Minotaur,
				Mir2MonsterImage.HornedMage,
				Mir2MonsterImage.IceMinotaur,
				Mir2MonsterImage.WindMaster,
				Mir2MonsterImage.ElectricMinotaur,
				Mir2MonsterImage.WindMinotaur,
				Mir2MonsterImage.FireMinotaur,
				Mir2MonsterImage.Yeti,
				Mir2MonsterImage.Rockblaster,
				Mir2MonsterImage.RightGuard,
				Mir2MonsterImage.DarkSoldier,
				Mir2MonsterImage.LeftGuard,
				Mir2MonsterImage.MinotaurKing,
				Mir2MonsterImage.FrostYeti,
				Mir2MonsterImage.RevivingHollow,
				Mir2MonsterImage.FlamingWooma,
				Mir2MonsterImage.OmaSlave,
				Mir2MonsterImage.Quake,
				Mir2MonsterImage.Kingfisher,
				Mir2MonsterImage.WoomaGuardian,
				Mir2MonsterImage.WoomaWarrior,
				Mir2MonsterImage.RedFrogSpider,
				Mir2MonsterImage.BlackFoxman,
				Mir2MonsterImage.RedFoxman,
				Mir2MonsterImage.NightHollow,
				Mir2MonsterImage.ZumaArcher,
				Mir2MonsterImage.WhiteFoxman,
				Mir2MonsterImage.Dung,
				Mir2MonsterImage.Warlord,
				Mir2MonsterImage.TrapRock,
				Mir2MonsterImage.GuardianStone,
				Mir2MonsterImage.ArmouredAnt,
				Mir2MonsterImage.StoneGolem,
				Mir2MonsterImage.SandMan,
				Mir2MonsterImage.EvilSnake,
				Mir2MonsterImage.CaveEnvoy,
				Mir2MonsterImage.BlueWolf,
				Mir2MonsterImage.WingedTigerLord,
				Mir2MonsterImage.HardenRhino,
				Mir2MonsterImage.FlyingStatue,
				Mir2MonsterImage.EvilMir,
				Mir2MonsterImage.HornedWarrior,
				Mir2MonsterImage.ColdArcher,
				Mir2MonsterImage.TreeQueen
			];
		}

		// A silent presentation has an empty path and an empty action table, so no cue exists for
		// any action.
		static MonsterAudioPresentation Silent(MirProfile profile, ushort image) =>
			new(new(profile, image), string.Empty, new Dictionary<MonsterAudioAction, string>());

		// Casts the Mir2 enum to its ushort image number so the key matches what Get builds from a
		// raw image value.
		MonsterAudioPresentation Mir2Silent(Mir2MonsterImage image) => Silent(MirProfile.Mir2, (ushort)image);

		// Same as Mir2Silent but keyed under the Mir3 profile.
		MonsterAudioPresentation Mir3Silent(Mir3MonsterImage image) => Silent(MirProfile.Mir3, (ushort)image);

		// Arms are checked in order and the default gives the four-cue set with Appear. For
		// example, Giant maps to Attack and Die only, Guard and ArcherGuard to Attack, Struck and
		// Die without Appear, and ZumaArcher to eight named cues whose names need not match the
		// action names.
		MonsterAudioPresentation Mir2Cave(Mir2MonsterImage image) => image switch
		{
			Mir2MonsterImage.ZumaStone or Mir2MonsterImage.EvilSnake => Mir2Silent(image),
			Mir2MonsterImage.YumYum => Entries(image, (MonsterAudioAction.Appear, "Appear"), (MonsterAudioAction.Attack, "Attack"), (MonsterAudioAction.Summon, "Summon"), (MonsterAudioAction.Struck, "Struck"), (MonsterAudioAction.Die, "Die")),
			Mir2MonsterImage.BlackHammerer => Mir2(image, MonsterAudioAction.Appear, MonsterAudioAction.Attack, MonsterAudioAction.Struck, MonsterAudioAction.Die),
			Mir2MonsterImage.ScorpionWarrior => Mir2(image, MonsterAudioAction.Appear, MonsterAudioAction.Struck, MonsterAudioAction.Die),
			Mir2MonsterImage.Giant or Mir2MonsterImage.Yeti => Mir2(image, MonsterAudioAction.Attack, MonsterAudioAction.Die),
			Mir2MonsterImage.Guard or Mir2MonsterImage.ArcherGuard => FullCueSet(image, false),
			Mir2MonsterImage.EvilMir => Mir2(image, MonsterAudioAction.Appear, MonsterAudioAction.Attack, MonsterAudioAction.Struck),
			Mir2MonsterImage.VenomShaman => Mir2(image, MonsterAudioAction.Appear, MonsterAudioAction.Struck, MonsterAudioAction.Die),
			Mir2MonsterImage.CannibalPlant => Mir2(image, MonsterAudioAction.Appear, MonsterAudioAction.Struck, MonsterAudioAction.Die),
			Mir2MonsterImage.BoneFighter => Entries(image, (MonsterAudioAction.Appear, "Appear"), (MonsterAudioAction.Attack, "Attack"), (MonsterAudioAction.SecondaryMagic, "Thrusting"), (MonsterAudioAction.Struck, "Struck"), (MonsterAudioAction.Die, "Die")),
			Mir2MonsterImage.HornedMage => Entries(image, (MonsterAudioAction.Appear, "Appear"), (MonsterAudioAction.PrimaryMagic, "Thunder Bolt"), (MonsterAudioAction.SecondaryMagic, "Fire Bang"), (MonsterAudioAction.Struck, "Struck"), (MonsterAudioAction.Die, "Die")),
			Mir2MonsterImage.ZumaArcher => Entries(image, (MonsterAudioAction.Appear, "Appear"), (MonsterAudioAction.Attack, "Attack"), (MonsterAudioAction.PrimaryMagic, "Soul Fire Ball"), (MonsterAudioAction.RangeImpact, "Soul Fire Ball Explode"), (MonsterAudioAction.SecondaryMagic, "Curse"), (MonsterAudioAction.Summon, "Summon"), (MonsterAudioAction.Struck, "Struck"), (MonsterAudioAction.Die, "Die")),
			Mir2MonsterImage.Quake => Entries(image, (MonsterAudioAction.Appear, "Appear"), (MonsterAudioAction.Attack, "Attack"), (MonsterAudioAction.Struck, "Struck"), (MonsterAudioAction.Die, "Die")),
			Mir2MonsterImage.SpiderBat => Entries(image, (MonsterAudioAction.Appear, "Appear"), (MonsterAudioAction.Attack, "Attack"), (MonsterAudioAction.PrimaryMagic, "Lightning Charge"), (MonsterAudioAction.RangeImpact, "Lightning"), (MonsterAudioAction.Struck, "Struck"), (MonsterAudioAction.Die, "Die")),
			Mir2MonsterImage.CaveEnvoy => Mir2(image, MonsterAudioAction.Appear, MonsterAudioAction.Struck, MonsterAudioAction.Die),
			Mir2MonsterImage.CaveMaggot or Mir2MonsterImage.HollowWarrior or Mir2MonsterImage.SwampWarrior or Mir2MonsterImage.Yob or Mir2MonsterImage.RevivingHollow or Mir2MonsterImage.NightHollow => Mir2(image, MonsterAudioAction.Appear, MonsterAudioAction.Struck, MonsterAudioAction.Die),
			_ => FullCueSet(image)
		};

		// Hand-built because it needs RangeTravel and RangeImpact cues that neither CueSet nor the
		// cave switch produces, and its path is written out literally rather than derived from
		// MonsterImageRules.
		MonsterAudioPresentation FrostTiger() =>
			new(new(MirProfile.Mir2, (ushort)Mir2MonsterImage.FrostTiger),
				Path.Combine("Mir2", "Monsters", "FrostTiger.maau"),
				new Dictionary<MonsterAudioAction, string>
				{
					[MonsterAudioAction.Appear] = "Appear",
					[MonsterAudioAction.Attack] = "Attack",
					[MonsterAudioAction.Struck] = "Struck",
					[MonsterAudioAction.Die] = "Die",
					[MonsterAudioAction.RangeTravel] = "RangeTravel",
					[MonsterAudioAction.RangeImpact] = "RangeImpact"
				});

		// Mir3 entry with no Appear cue and with RangeAttack and SpecialAttack cues, which the
		// shared builders do not offer together.
		MonsterAudioPresentation JinchonDevil() =>
			new(new(MirProfile.Mir3, (ushort)Mir3MonsterImage.JinchonDevil),
				Path.Combine("Mir3", "Monsters", "JinchonDevil.maau"),
				new Dictionary<MonsterAudioAction, string>
				{
					[MonsterAudioAction.Attack] = "Attack",
					[MonsterAudioAction.RangeAttack] = "RangeAttack",
					[MonsterAudioAction.SpecialAttack] = "SpecialAttack",
					[MonsterAudioAction.Struck] = "Struck",
					[MonsterAudioAction.Die] = "Die"
				});

		// Mir2 Hen with the standard four cues; its path is literal rather than derived from
		// MonsterImageRules.
		MonsterAudioPresentation Hen() =>
			new(new(MirProfile.Mir2, (ushort)Mir2MonsterImage.Hen),
				Path.Combine("Mir2", "Monsters", "Hen.maau"),
				new Dictionary<MonsterAudioAction, string>
				{
					[MonsterAudioAction.Appear] = "Appear",
					[MonsterAudioAction.Attack] = "Attack",
					[MonsterAudioAction.Struck] = "Struck",
					[MonsterAudioAction.Die] = "Die"
				});

		// Mir3 Chicken with Attack, Struck and Die but no Appear.
		MonsterAudioPresentation Chicken() =>
			new(new(MirProfile.Mir3, (ushort)Mir3MonsterImage.Chicken),
				Path.Combine("Mir3", "Monsters", "Chicken.maau"),
				new Dictionary<MonsterAudioAction, string>
				{
					[MonsterAudioAction.Attack] = "Attack",
					[MonsterAudioAction.Struck] = "Struck",
					[MonsterAudioAction.Die] = "Die"
				});

		// Seeded with the indexer, which overwrites rather than throws; Hen and Chicken must stay
		// out of every later list, though, because those loops use Add.
		Dictionary<MonsterAudioPresentationKey, MonsterAudioPresentation> presentations = new()
		{
			[Hen().Key] = Hen(),
			[Chicken().Key] = Chicken()
		};

		// Registered explicitly so Get returns an empty presentation for these images instead of
		// throwing InvalidDataException.
		MonsterAudioPresentation[] silent =
		[
			Mir2Silent(Mir2MonsterImage.EvilMaggot),
			Mir2Silent(Mir2MonsterImage.LacewingZombie),
			Mir2Silent(Mir2MonsterImage.ManectricSon),
			Mir2Silent(Mir2MonsterImage.CaveOmaKing),
			Mir2Silent(Mir2MonsterImage.Tree),
			Mir2Silent(Mir2MonsterImage.Bee),
			Mir2Silent(Mir2MonsterImage.Treasure),
			Mir2Silent(Mir2MonsterImage.BeeHive),
			Mir3Silent(Mir3MonsterImage.Tree),
			Mir3Silent(Mir3MonsterImage.Bee),
			Mir3Silent(Mir3MonsterImage.Treasure),
			Mir3Silent(Mir3MonsterImage.BlueChicken),
			Mir3Silent(Mir3MonsterImage.RedThunderZuma)
		];

		// A mixed list: most entries use FullCueSet, but some use Mir2, Entries,
		// ComplexAudioPresentation, Mir3Silent or the hand-built builders. Each Mir3 FullCueSet
		// call here passes false, leaving out Appear, except EliteEvilNecroArcher, BanyaSeed and
		// WoodCutter, which pass true.
		MonsterAudioPresentation[] fullCueSet =
		[
			FullCueSet(Mir2MonsterImage.Skeleton),
			FullCueSet(Mir2MonsterImage.WoomaTaurus),
			FullCueSet(Mir2MonsterImage.WedgeMothMage),
			FullCueSet(Mir2MonsterImage.WedgeMoth),
			FullCueSet(Mir2MonsterImage.CaveBat),
			FullCueSet(Mir2MonsterImage.ManectricClaw),
			Mir2(Mir2MonsterImage.YellowHairedSpider, MonsterAudioAction.Attack, MonsterAudioAction.Die),
			FullCueSet(Mir2MonsterImage.FlameSpitter),
			Mir2(Mir2MonsterImage.RedBoar, MonsterAudioAction.Appear, MonsterAudioAction.Struck, MonsterAudioAction.Die),
			FullCueSet(Mir2MonsterImage.AssaultWarrior),
			FullCueSet(Mir2MonsterImage.YumYumEgg),
			FullCueSet(Mir2MonsterImage.YumYumYellow),
			FullCueSet(Mir2MonsterImage.YumYumSoldier),
			FullCueSet(Mir2MonsterImage.YumYumGeneral),
			FullCueSet(Mir2MonsterImage.RedMoonEvil),
			FullCueSet(Mir2MonsterImage.MoonLight),
			FullCueSet(Mir2MonsterImage.InfernalMachine),
			FullCueSet(Mir2MonsterImage.DragonRepellerLeft),
			FullCueSet(Mir2MonsterImage.DragonRepellerRight),
			Entries(Mir2MonsterImage.FireBoar, (MonsterAudioAction.Appear, "Appear"), (MonsterAudioAction.Disappear, "Disappear"), (MonsterAudioAction.Attack, "Attack"), (MonsterAudioAction.Struck, "Struck"), (MonsterAudioAction.Die, "Die")),
			FullCueSet(Mir2MonsterImage.Deer),
			FullCueSet(Mir2MonsterImage.Wolf),
			FullCueSet(Mir3MonsterImage.FemaleBoneWarrior, false),
			FullCueSet(Mir3MonsterImage.FemaleBoneCaptain, false),
			FullCueSet(Mir3MonsterImage.FemaleBoneShaman, false),
			FullCueSet(Mir3MonsterImage.BoneSlave, false),
			FullCueSet(Mir3MonsterImage.BoneArcher, false),
			FullCueSet(Mir3MonsterImage.BoneGeneral, false),
			Mir3Silent(Mir3MonsterImage.JumaHorn),
			FullCueSet(Mir3MonsterImage.Bat, false),
			FullCueSet(Mir3MonsterImage.BatQueen, false),
			FullCueSet(Mir3MonsterImage.BatMage, false),
			FullCueSet(Mir3MonsterImage.ShellFighter1, false),
			FullCueSet(Mir3MonsterImage.EliteShellFighter, false),
			FullCueSet(Mir3MonsterImage.GuardianBug, false),
			FullCueSet(Mir3MonsterImage.GuardianPhantom, false),
			FullCueSet(Mir3MonsterImage.GuardianBeast, false),
			FullCueSet(Mir3MonsterImage.DevilTree, false),
			FullCueSet(Mir3MonsterImage.MushAxe, false),
			FullCueSet(Mir3MonsterImage.MushSpear, false),
			FullCueSet(Mir3MonsterImage.EvilNecromancer, false),
			FullCueSet(Mir3MonsterImage.EvilNecroSoldier, false),
			FullCueSet(Mir3MonsterImage.EvilNecroWarrior, false),
			FullCueSet(Mir3MonsterImage.EvilNecroCaptain, false),
			FullCueSet(Mir3MonsterImage.EvilNecroShaman, false),
			FullCueSet(Mir3MonsterImage.EvilFemNecroFighter, false),
			FullCueSet(Mir3MonsterImage.EvilFemNecroSoldier, false),
			FullCueSet(Mir3MonsterImage.EvilFemNecroWarrior, false),
			FullCueSet(Mir3MonsterImage.EvilFemNecroCaptain, false),
			FullCueSet(Mir3MonsterImage.EvilFemNecroShaman, false),
			FullCueSet(Mir3MonsterImage.EliteEvilNecroSlave, false),
			FullCueSet(Mir3MonsterImage.EliteEvilNecroArcher, true),
			FullCueSet(Mir3MonsterImage.EliteEvilNecroGeneral, false),
			FullCueSet(Mir3MonsterImage.RedCap, false),
			FullCueSet(Mir3MonsterImage.Musangshi, false),
			FullCueSet(Mir3MonsterImage.FemaleRedCap, false),
			FullCueSet(Mir3MonsterImage.FemaleMusangshi, false),
			FullCueSet(Mir3MonsterImage.MantaRay, false),
			FullCueSet(Mir3MonsterImage.SharkMan, false),
			FullCueSet(Mir3MonsterImage.SickDeer, false),
			FullCueSet(Mir3MonsterImage.Toad, false),
			FullCueSet(Mir3MonsterImage.Deer, false),
			FullCueSet(Mir3MonsterImage.MongolBear, false),
			FullCueSet(Mir3MonsterImage.BlackMagicBook, false),
			FullCueSet(Mir3MonsterImage.MagicBook, false),
			FullCueSet(Mir3MonsterImage.Krailer, false),
			FullCueSet(Mir3MonsterImage.Stoning, false),
			FullCueSet(Mir3MonsterImage.Cerian, false),
			FullCueSet(Mir3MonsterImage.RedMoonEvil, false),
			FullCueSet(Mir3MonsterImage.RedMoonEvilWander, false),
			FullCueSet(Mir3MonsterImage.RedMoonOne, false),
			FullCueSet(Mir3MonsterImage.RedMoonTwo, false),
			FullCueSet(Mir3MonsterImage.RedMoonThree, false),
			FullCueSet(Mir3MonsterImage.RedMoonFour, false),
			FullCueSet(Mir3MonsterImage.PinkGhost, false),
			FullCueSet(Mir3MonsterImage.BanyaGuard, false),
			FullCueSet(Mir3MonsterImage.Zhongwi, false),
			FullCueSet(Mir3MonsterImage.ShinsuSeed, false),
			ComplexAudioPresentation(Mir3MonsterImage.ShinsuRab1, MonsterAudioAction.Struck, MonsterAudioAction.Die),
			ComplexAudioPresentation(Mir3MonsterImage.ShinsuRab2, MonsterAudioAction.Attack, MonsterAudioAction.Struck),
			FullCueSet(Mir3MonsterImage.ArchLichEgg, false),
			FullCueSet(Mir3MonsterImage.ArchLich, false),
			FullCueSet(Mir3MonsterImage.CatTree, false),
			FullCueSet(Mir3MonsterImage.Catapult, false),
			FullCueSet(Mir3MonsterImage.RedFoxman, false),
			FullCueSet(Mir3MonsterImage.Werewolf, false),
			FullCueSet(Mir3MonsterImage.WhiteFoxMan, false),
			FullCueSet(Mir3MonsterImage.ForestYeti, false),
			FullCueSet(Mir3MonsterImage.GreatFoxSpirit, false),
			FullCueSet(Mir3MonsterImage.CatWizard, false),
			Mir3Silent(Mir3MonsterImage.Seeker),
			FullCueSet(Mir3MonsterImage.CatWarrior, false),
			FullCueSet(Mir3MonsterImage.Barbarian, false),
			FullCueSet(Mir3MonsterImage.Scorpion, false),
			FullCueSet(Mir3MonsterImage.BlackBear, false),
			FullCueSet(Mir3MonsterImage.EarthGolem, false),
			FullCueSet(Mir3MonsterImage.EarthPheasant, false),
			FullCueSet(Mir3MonsterImage.EarthSprite, false),
			FullCueSet(Mir3MonsterImage.EarthQueen, false),
			FullCueSet(Mir3MonsterImage.IceMonster, false),
			FullCueSet(Mir3MonsterImage.IceSprite, false),
			FullCueSet(Mir3MonsterImage.HighlandWarrior, false),
			FullCueSet(Mir3MonsterImage.RockSpider, false),
			FullCueSet(Mir3MonsterImage.Firefly, false),
			FullCueSet(Mir3MonsterImage.WoomaWarrior, false),
			FullCueSet(Mir3MonsterImage.WoomaShaman, false),
			FullCueSet(Mir3MonsterImage.WoomaPriest, false),
			FullCueSet(Mir3MonsterImage.WoomaFighter, false),
			FullCueSet(Mir3MonsterImage.StingShaman, false),
			FullCueSet(Mir3MonsterImage.WoomaWarShaman, false),
			FullCueSet(Mir3MonsterImage.WoomaMaster, false),
			FullCueSet(Mir3MonsterImage.SnowWolfKing, false),
			FullCueSet(Mir3MonsterImage.Boar, false),
			FullCueSet(Mir3MonsterImage.BlackBoar, false),
			FullCueSet(Mir3MonsterImage.RedBoar, false),
			FullCueSet(Mir3MonsterImage.Rat, false),
			FullCueSet(Mir3MonsterImage.RatMan, false),
			FullCueSet(Mir3MonsterImage.RatKing, false),
			FullCueSet(Mir3MonsterImage.RatMage, false),
			FullCueSet(Mir3MonsterImage.Skull, false),
			FullCueSet(Mir3MonsterImage.GreenScorpion, false),
			FullCueSet(Mir3MonsterImage.Whale, false),
			FullCueSet(Mir3MonsterImage.Crab, false),
			FullCueSet(Mir3MonsterImage.GM, false),
			FullCueSet(Mir3MonsterImage.Red, false),
			FullCueSet(Mir3MonsterImage.PlaQueen, false),
			FullCueSet(Mir3MonsterImage.PlaGuman, false),
			FullCueSet(Mir3MonsterImage.PlaLich, false),
			FullCueSet(Mir3MonsterImage.PlaDark, false),
			FullCueSet(Mir3MonsterImage.PlaNore, false),
			FullCueSet(Mir3MonsterImage.ManyongZombie, false),
			FullCueSet(Mir3MonsterImage.GongaribZombie, false),
			FullCueSet(Mir3MonsterImage.JangZombie, false),
			FullCueSet(Mir3MonsterImage.ZombiYoung, false),
			FullCueSet(Mir3MonsterImage.ZombiyaPoly1, false),
			FullCueSet(Mir3MonsterImage.ZombiyaPoly2, false),
			FullCueSet(Mir3MonsterImage.ZombiyaPoly3, false),
			FullCueSet(Mir3MonsterImage.PigHead, false),
			FullCueSet(Mir3MonsterImage.EliteJangZombie, false),
			FullCueSet(Mir3MonsterImage.JinchonGhost, false),
			FullCueSet(Mir3MonsterImage.HoBaekFox, false),
			FullCueSet(Mir3MonsterImage.KumIho, false),
			FullCueSet(Mir3MonsterImage.ManyongRock, false),
			FullCueSet(Mir3MonsterImage.BanyaSeed, true),
			JinchonDevil(),
			FullCueSet(Mir3MonsterImage.FireLantern, false),
			FullCueSet(Mir3MonsterImage.Cat, false),
			FullCueSet(Mir3MonsterImage.KorRyong, false),
			FullCueSet(Mir3MonsterImage.BanyaGhost, false),
			FullCueSet(Mir3MonsterImage.BanyaGhost2, false),
			FullCueSet(Mir3MonsterImage.BanyaWillow, false),
			FullCueSet(Mir3MonsterImage.Wolf, false),
			FullCueSet(Mir3MonsterImage.GrassQueen, false),
			ComplexAudioPresentation(Mir3MonsterImage.HighbluePoo, MonsterAudioAction.Attack, MonsterAudioAction.Die),
			FullCueSet(Mir3MonsterImage.BadPoo, false),
			FullCueSet(Mir3MonsterImage.BanyaDragon, false),
			FullCueSet(Mir3MonsterImage.TigerYu, false),
			FullCueSet(Mir3MonsterImage.Farmer, false),
			FullCueSet(Mir3MonsterImage.Monk, false),
			FullCueSet(Mir3MonsterImage.Doctor, false),
			FullCueSet(Mir3MonsterImage.FormerSoldier, false),
			FullCueSet(Mir3MonsterImage.WoodCutter, true),
			FullCueSet(Mir3MonsterImage.Princess, false),
			FullCueSet(Mir3MonsterImage.Butler, false),
			FullCueSet(Mir3MonsterImage.Magician, false),
			FullCueSet(Mir3MonsterImage.Monitor, false),
			FullCueSet(Mir3MonsterImage.Housemaid, false),
			FullCueSet(Mir3MonsterImage.Housemaid2, false),
			FullCueSet(Mir3MonsterImage.KanghoeWarrior, false),
			FullCueSet(Mir3MonsterImage.KanghoeArcher, false),
			FullCueSet(Mir3MonsterImage.KanghoeMonk, false),
			FullCueSet(Mir3MonsterImage.KanghoeBowman, false),
			FullCueSet(Mir3MonsterImage.BlackWolf, false),
			FullCueSet(Mir3MonsterImage.KingBloodyBat, false),
			FullCueSet(Mir3MonsterImage.TombBat, false),
			FrostTiger()
		];

		// Add rather than the indexer, so an image repeated within or across lists fails the build
		// instead of quietly replacing an earlier entry.
		foreach (MonsterAudioPresentation presentation in fullCueSet)
		{
			// The key is taken from the presentation itself, so the key always matches the record
			// that was built.
			presentations.Add(presentation.Key, presentation);
		}
		// Silent entries go in after the mixed list; the same no-duplicate rule applies.
		foreach (MonsterAudioPresentation presentation in silent)
		{
			// A silent image that also appears in the mixed or cave list would throw here or in
			// the cave loop.
			presentations.Add(presentation.Key, presentation);
		}
		// Cave images are added last among the Add loops; each one goes through the Mir2Cave
		// switch.
		foreach (Mir2MonsterImage image in GetMir2CaveImages())
		{
			// The switch chooses the cue set; images without a specific arm get the default four
			// cues.
			MonsterAudioPresentation presentation = Mir2Cave(image);
			// Add throws if this image was already registered by an earlier list.
			presentations.Add(presentation.Key, presentation);
		}
		// Swing is patched in after every other step so that it extends whatever cue set an image
		// ended up with, whichever list it came from.
		foreach (Mir2MonsterImage image in GetMir2SwingImages())
		{
			// Rebuilds the same key Get would use, so the patched entry is found by normal
			// lookups.
			MonsterAudioPresentationKey key = new(MirProfile.Mir2, (ushort)image);
			// The indexer throws KeyNotFoundException if a swing image was never registered, which
			// fails the whole build.
			MonsterAudioPresentation presentation = presentations[key];
			// The with expression yields a new record whose Entries is a fresh dictionary copied
			// from the old one plus Swing. The record already stored is not modified. The indexer
			// set means a Swing cue already present would be overwritten, not duplicated.
			presentations[key] = presentation with { Entries = new Dictionary<MonsterAudioAction, string>(presentation.Entries.ToDictionary(entry => entry.Key, entry => entry.Value)) { [MonsterAudioAction.Swing] = "Swing" } };
		}
		// The mutable dictionary is handed out only as IReadOnlyDictionary, so callers of Get
		// cannot change it.
		return presentations;
	}

	/// <summary>
	/// Builds the same empty-path, no-cue record as the local Silent helper, for use from
	/// elsewhere.
	/// </summary>
	internal static MonsterAudioPresentation SilentPresentation(MirProfile profile, ushort image) =>
		new(new(profile, image), string.Empty, new Dictionary<MonsterAudioAction, string>());

	/// <summary>
	/// Mir2 overload; includeAppear defaults to true, so a bare FullCueSet(image) yields Appear,
	/// Attack, Struck and Die.
	/// </summary>
	internal static MonsterAudioPresentation FullCueSet(Mir2MonsterImage image, bool includeAppear = true) => CueSet(MirProfile.Mir2, (ushort)image, includeAppear);

	/// <summary>
	/// Mir3 overload. Calls in this file mostly pass false explicitly, because the default also
	/// includes Appear.
	/// </summary>
	internal static MonsterAudioPresentation FullCueSet(Mir3MonsterImage image, bool includeAppear = true) => CueSet(MirProfile.Mir3, (ushort)image, includeAppear);

	/// <summary>
	/// Each listed action becomes a cue named by that action's ToString text, for Mir2 images.
	/// </summary>
	internal static MonsterAudioPresentation Mir2(Mir2MonsterImage image, params MonsterAudioAction[] actions) => ActionSet(MirProfile.Mir2, (ushort)image, actions);

	/// <summary>
	/// Mir3 counterpart of Mir2: the same ActionSet path, with each cue named by the action's own
	/// text.
	/// </summary>
	internal static MonsterAudioPresentation ComplexAudioPresentation(Mir3MonsterImage image, params MonsterAudioAction[] actions) => ActionSet(MirProfile.Mir3, (ushort)image, actions);

	/// <summary>
	/// Derives the file path from the profile's text, a fixed Monsters folder and the name
	/// MonsterImageRules gives the image. It always includes Attack, Struck and Die. For example,
	/// includeAppear false yields three cues and true yields four.
	/// </summary>
	internal static MonsterAudioPresentation CueSet(MirProfile profile, ushort image, bool includeAppear = true)
	{
		// Cue names equal the action names here, so the .maau file is expected to hold cues with
		// these exact labels.
		Dictionary<MonsterAudioAction, string> entries = new()
		{
			[MonsterAudioAction.Attack] = "Attack",
			[MonsterAudioAction.Struck] = "Struck",
			[MonsterAudioAction.Die] = "Die"
		};
		// Appear is the only optional cue in this set; callers turn it off for monsters whose
		// audio file has no appear sound.
		if (includeAppear)
		{
			// Added after the other three, so it comes last in the table's insertion order.
			entries.Add(MonsterAudioAction.Appear, "Appear");
		}
		// Path.Combine uses the platform's directory separator, so the path is relative and
		// OS-specific, not a fixed string.
		return new(new(profile, image),
			Path.Combine(profile.ToString(), "Monsters", MonsterImageRules.GetName(profile, image) + ".maau"),
			entries);
	}

	/// <summary>
	/// Uses the same path rule as CueSet, but the cue set is exactly the given actions. Passing the
	/// same action twice makes ToDictionary throw ArgumentException, and an empty list gives a path
	/// with no cues.
	/// </summary>
	internal static MonsterAudioPresentation ActionSet(MirProfile profile, ushort image, params MonsterAudioAction[] actions) => new(new(profile, image),
		Path.Combine(profile.ToString(), "Monsters", MonsterImageRules.GetName(profile, image) + ".maau"),
		actions.ToDictionary(action => action, action => action.ToString()));

	/// <summary>
	/// Unlike CueSet and ActionSet, the file name comes from the enum member's name through
	/// interpolation, not from MonsterImageRules. The profile folder is fixed to Mir2. Cue names
	/// can differ from action names, as in (SecondaryMagic, "Thrusting"), and a repeated action
	/// throws in ToDictionary.
	/// </summary>
	internal static MonsterAudioPresentation Entries(Mir2MonsterImage image, params (MonsterAudioAction Action, string Name)[] entries) => new(new(MirProfile.Mir2, (ushort)image),
		Path.Combine("Mir2", "Monsters", $"{image}.maau"),
		entries.ToDictionary(entry => entry.Action, entry => entry.Name));
}
