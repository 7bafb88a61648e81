/*
 * Builds the client's lookup table from a monster presentation key (profile, image id and form) to
 * everything needed to draw that monster: sprite sheet, frame offset, shading, shadow style,
 * per-action animation layouts and optional death, ambient, action and impact overlays.
 * CreatePresentations declares local factory functions for layout shapes that several monsters
 * share, then the death overlays that several entries reuse, and then one array listing the Mir2
 * and Mir3 entries. That array is written into a dictionary with the indexer, so a later entry
 * with the same key replaces an earlier one. The Mir2 cave table is appended last with Add, so a
 * cave row whose key is already present throws. Some Mir3 overlays are checked against the shared
 * magic definition table while the catalog is being built, and a mismatch throws and stops the
 * whole build.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using PrivoRa.Client.Graphics;
using Vortice.Mathematics;
using Point = System.Drawing.Point;

namespace PrivoRa.Client.World;

internal static partial class MonsterPresentationCatalog
{
    /// <summary>
    /// The method returns the mutable Dictionary built here, typed as read-only. C# lets local
    /// functions be called from anywhere in the enclosing method, so the order in which the
    /// factories below are declared does not matter. What does matter is the order of the final
    /// steps: the shared death overlays are ordinary locals and must be assigned before the array
    /// that reads them. The main array is then written with the indexer, and only after that are
    /// the cave rows added with Add.
    /// </summary>
    private static IReadOnlyDictionary<MonsterPresentationKey, MonsterPresentation> CreatePresentations()
    {
        // Turns the cave table into presentations and stores them in the dictionary passed in,
        // which is the one the main array has already filled. Each row's pattern string picks a
        // factory through the switch below, and the factory's result supplies its own Key. Rows go
        // in one at a time in table order, so a duplicate is reported at the second occurrence,
        // after every earlier row has already been stored.
        void AddMir2CavePresentations(Dictionary<MonsterPresentationKey, MonsterPresentation> presentations)
        {
            // Each row is image, sheet, first frame in that sheet, and layout pattern. The offset
            // is passed on unchanged, so every frame number in the chosen layout is relative to
            // it. For example, Scorpion's Walking block begins 360 + 80 = 440 frames into
            // Monsters19.
            foreach ((Mir2MonsterImage NormalImage, MirImageLibrary ImageLibrary, int ImageOffset, string Pattern) definition in new[]
            {
                (Mir2MonsterImage.CaveMaggot, MirImageLibrary.Mon15, 1_540, "Standard"),
                (Mir2MonsterImage.Scorpion, MirImageLibrary.Mon19, 360, "Standard"),
                (Mir2MonsterImage.BlueCaveBeetle, MirImageLibrary.Mon4, 1_800, "Standard"),
                (Mir2MonsterImage.GrayScorpion, MirImageLibrary.Mon17, 2_700, "Standard"),
                (Mir2MonsterImage.RedCaveBeetle, MirImageLibrary.Mon22, 2_160, "Standard"),
                (Mir2MonsterImage.ScorpionHighlight, MirImageLibrary.Mon4, 360, "Standard"),
                (Mir2MonsterImage.GrayFirecat, MirImageLibrary.Mon17, 0, "Standard"),
                (Mir2MonsterImage.WarpingRat, MirImageLibrary.Mon25, 1_440, "Standard"),
                (Mir2MonsterImage.WarpWererat, MirImageLibrary.Mon6, 2_490, "WarpingRat"),
                (Mir2MonsterImage.OrangeBoar, MirImageLibrary.Mon3, 1_800, "Standard"),
                (Mir2MonsterImage.CaveSpider, MirImageLibrary.Mon16, 3_620, "Standard"),
                (Mir2MonsterImage.SpiderCenturion, MirImageLibrary.Mon6, 550, "BombSpider"),
                (Mir2MonsterImage.Skeleton, MirImageLibrary.Mon13, 2_010, "Standard"),
                (Mir2MonsterImage.WarpingRatHighlight, MirImageLibrary.Mon13, 1_630, "Standard"),
                (Mir2MonsterImage.Hen, MirImageLibrary.Mon13, 810, "Standard"),
                (Mir2MonsterImage.ScarletFighter, MirImageLibrary.Mon19, 720, "Standard"),
                (Mir2MonsterImage.ScarletWarrior, MirImageLibrary.Mon13, 1_250, "Standard"),
                (Mir2MonsterImage.ScarletMage, MirImageLibrary.Mon19, 1_080, "Standard"),
                (Mir2MonsterImage.GrayFighter, MirImageLibrary.Mon18, 350, "Standard"),
                (Mir2MonsterImage.BlueFighter, MirImageLibrary.Mon16, 3_270, "Standard"),
                (Mir2MonsterImage.CaveBat, MirImageLibrary.Mon22, 720, "Standard"),
                (Mir2MonsterImage.CaveBeeQueen, MirImageLibrary.Mon22, 600, "Nest"),
                (Mir2MonsterImage.RedOma, MirImageLibrary.Mon26, 0, "Standard"),
                (Mir2MonsterImage.BlackMaggot, MirImageLibrary.Mon19, 1_440, "CaveMaggot"),
                (Mir2MonsterImage.WoomaTaurus, MirImageLibrary.Mon25, 1_080, "Standard"),
                (Mir2MonsterImage.PurpleFaeFlower, MirImageLibrary.Mon17, 1_560, "FoxElement"),
                (Mir2MonsterImage.FaeFlower, MirImageLibrary.Mon15, 1_900, "Standard"),
                (Mir2MonsterImage.BlueFieryArrowSpider, MirImageLibrary.Mon16, 1_810, "CrystalSpider"),
                (Mir2MonsterImage.WhiteHen, MirImageLibrary.Mon19, 2_880, "Standard"),
                (Mir2MonsterImage.ShinsuHolyBeast, MirImageLibrary.Mon19, 3_240, "Standard"),
                (Mir2MonsterImage.PurpleFox, MirImageLibrary.Mon17, 1_450, "FoxElement"),
                (Mir2MonsterImage.RedFieryArrowSpider, MirImageLibrary.Mon14, 720, "Standard"),
                (Mir2MonsterImage.RedHorn, MirImageLibrary.Mon22, 0, "Standard"),
                (Mir2MonsterImage.BlackSnakeMyth, MirImageLibrary.Mon4, 2_160, "Standard"),
                (Mir2MonsterImage.Yob, MirImageLibrary.Mon9, 1_440, "Standard"),
                (Mir2MonsterImage.Deer, MirImageLibrary.Mon5, 360, "Standard"),
                (Mir2MonsterImage.Wolf, MirImageLibrary.Mon14, 1_440, "Standard"),
                (Mir2MonsterImage.Pegasus, MirImageLibrary.Mon15, 460, "Standard"),
                (Mir2MonsterImage.Salamander, MirImageLibrary.Mon21, 360, "Standard"),
                (Mir2MonsterImage.BigCaveBat, MirImageLibrary.Mon4, 1_440, "Standard"),
                (Mir2MonsterImage.WoomaArcherCaptain, MirImageLibrary.Mon8, 720, "Standard"),
                (Mir2MonsterImage.ForestSprite, MirImageLibrary.Mon2, 360, "Standard"),
                (Mir2MonsterImage.CaveHound, MirImageLibrary.Mon26, 720, "Standard"),
                (Mir2MonsterImage.SpittingSpider, MirImageLibrary.Mon4, 2_880, "Standard"),
                (Mir2MonsterImage.PalaceWizard, MirImageLibrary.Mon17, 2_270, "Standard"),
                (Mir2MonsterImage.WoomaGuardian, MirImageLibrary.Mon23, 0, "Standard"),
                (Mir2MonsterImage.WoomaFemaleWarrior, MirImageLibrary.Mon3, 1_440, "Standard"),
                (Mir2MonsterImage.WoomaMage, MirImageLibrary.Mon14, 360, "Standard"),
                (Mir2MonsterImage.WoomaFemaleMage, MirImageLibrary.Mon3, 2_160, "Standard"),
                (Mir2MonsterImage.Sprite, MirImageLibrary.Mon16, 0, "Standard"),
                (Mir2MonsterImage.BoneSlasher, MirImageLibrary.Mon11, 0, "CrystalSpider"),
                (Mir2MonsterImage.Sudark, MirImageLibrary.Mon11, 520, "Standard"),
                (Mir2MonsterImage.FireFairy, MirImageLibrary.Mon14, 2_350, "CrystalSpider"),
                (Mir2MonsterImage.FireSpirit, MirImageLibrary.Mon4, 2_520, "Standard"),
                (Mir2MonsterImage.RedDeer, MirImageLibrary.Mon14, 0, "Standard"),
                (Mir2MonsterImage.ShardedPetallife, MirImageLibrary.Mon14, 3_060, "CrystalSpider"),
                (Mir2MonsterImage.BrownTusk, MirImageLibrary.Mon15, 820, "Standard"),
                (Mir2MonsterImage.EggSac, MirImageLibrary.Mon15, 2_700, "OmaKing"),
                (Mir2MonsterImage.Hedgehog, MirImageLibrary.Mon3, 720, "Standard"),
                (Mir2MonsterImage.HellCat, MirImageLibrary.Mon4, 0, "Standard"),
                (Mir2MonsterImage.WoodMoo, MirImageLibrary.Mon6, 360, "RedMoonEvil"),
                (Mir2MonsterImage.RedThunderZuma, MirImageLibrary.Mon16, 430, "RedThunderZuma"),
                (Mir2MonsterImage.RedSnake, MirImageLibrary.Mon17, 440, "Standard"),
                (Mir2MonsterImage.WaterDisasterCore, MirImageLibrary.Mon18, 0, "Standard"),
                (Mir2MonsterImage.Tamaguchi, MirImageLibrary.Mon14, 1_800, "CrystalSpider"),
                (Mir2MonsterImage.DragonStatue, MirImageLibrary.Mon13, 0, "Standard"),
                (Mir2MonsterImage.GlasyDauta, MirImageLibrary.Mon6, 440, "RootSpider"),
                (Mir2MonsterImage.DemenWarper, MirImageLibrary.Mon6, 1_880, "WarpingRat"),
                (Mir2MonsterImage.CaveScorpion, MirImageLibrary.Mon26, 1_080, "Scorpion"),
                (Mir2MonsterImage.CaveBeetle, MirImageLibrary.Mon19, 0, "Standard"),
                (Mir2MonsterImage.Moo, MirImageLibrary.Mon6, 0, "Standard"),
                (Mir2MonsterImage.Baekdon, MirImageLibrary.Mon4, 1_080, "Standard"),
                (Mir2MonsterImage.Nadz, MirImageLibrary.Mon3, 1_080, "Standard"),
                (Mir2MonsterImage.DamonFlasher, MirImageLibrary.Mon6, 1_170, "Standard"),
                (Mir2MonsterImage.DamonGreener, MirImageLibrary.Mon15, 1_180, "Standard"),
                (Mir2MonsterImage.DamonWalker, MirImageLibrary.Mon5, 0, "Standard"),
                (Mir2MonsterImage.DamonJumper, MirImageLibrary.Mon13, 370, "Standard"),
                (Mir2MonsterImage.CursedTreeStump, MirImageLibrary.Mon17, 1_360, "TrapRock"),
                (Mir2MonsterImage.BetaEarthSpirit, MirImageLibrary.Mon4, 3_240, "Standard"),
                (Mir2MonsterImage.SnowLion, MirImageLibrary.Mon3, 2_520, "Standard"),
                (Mir2MonsterImage.MeadowSeird, MirImageLibrary.Mon6, 820, "Standard"),
                (Mir2MonsterImage.BlackFirecat, MirImageLibrary.Mon21, 3_240, "Standard"),
                (Mir2MonsterImage.SlugWarrior, MirImageLibrary.Mon26, 360, "Standard"),
                (Mir2MonsterImage.BeetleWarrior, MirImageLibrary.Mon4, 720, "Standard"),
                (Mir2MonsterImage.WhiteFox, MirImageLibrary.Mon17, 820, "WhiteFox"),
                (Mir2MonsterImage.BrownMole, MirImageLibrary.Mon16, 2_920, "Standard"),
                (Mir2MonsterImage.ScarlettPup, MirImageLibrary.Mon14, 1_080, "Standard"),
                (Mir2MonsterImage.Monkey, MirImageLibrary.Mon15, 0, "Standard"),
                (Mir2MonsterImage.MonkeyScout, MirImageLibrary.Mon21, 720, "Standard"),
                (Mir2MonsterImage.MonkeyWarrior, MirImageLibrary.Mon8, 360, "Standard"),
                (Mir2MonsterImage.RedSawtooth, MirImageLibrary.Mon21, 0, "Standard"),
                (Mir2MonsterImage.OrangeFlower, MirImageLibrary.Mon21, 1_080, "Standard"),
                (Mir2MonsterImage.PurpleFlower, MirImageLibrary.Mon21, 1_440, "Standard"),
                (Mir2MonsterImage.DigOutZombie, MirImageLibrary.Mon15, 2_440, "Node"),
                (Mir2MonsterImage.RevivedZombie, MirImageLibrary.Mon15, 2_570, "Node"),
                (Mir2MonsterImage.PichonWitch, MirImageLibrary.Mon23, 430, "Standard"),
                (Mir2MonsterImage.PhoenixShot, MirImageLibrary.Mon23, 860, "Standard"),
                (Mir2MonsterImage.KingScorpion, MirImageLibrary.Mon23, 1_290, "Standard"),
                (Mir2MonsterImage.BigPoisonousSpider, MirImageLibrary.Mon22, 2_520, "Standard"),
                (Mir2MonsterImage.MudZombie, MirImageLibrary.Mon24, 880, "Zuma"),
                (Mir2MonsterImage.CultLord, MirImageLibrary.Mon24, 440, "Zuma"),
                (Mir2MonsterImage.KillingBerserker, MirImageLibrary.Mon24, 1_320, "ZumaTaurus"),
                (Mir2MonsterImage.Spectre, MirImageLibrary.Mon8, 0, "Standard"),
                (Mir2MonsterImage.BoneGod, MirImageLibrary.Mon13, 2_390, "BoneLord"),
                (Mir2MonsterImage.DummyStone, MirImageLibrary.Mon11, 950, "CrystalSpider"),
                (Mir2MonsterImage.EvilCentipede, MirImageLibrary.Mon7, 0, "EvilCentipede"),
                (Mir2MonsterImage.GreatFoxSpirit, MirImageLibrary.Mon17, 1_670, "GreatFoxSpirit"),
                (Mir2MonsterImage.DarkDevourer, MirImageLibrary.Mon6, 3_000, "DarkDevourer"),
                (Mir2MonsterImage.SoulDevourer, MirImageLibrary.Mon23, 1_720, "SoulDevourer"),
                (Mir2MonsterImage.WhiteHenGate, MirImageLibrary.Mon16, 2_320, "Standard"),
                (Mir2MonsterImage.ManectricKing, MirImageLibrary.Mon16, 4_480, "Standard")
            })
            {
                // Pattern names are matched as exact, case-sensitive strings. "Standard" has no
                // arm of its own, so it reaches the discard arm, as does any name that matches no
                // arm. That arm builds the plain layout through Standard with null for the death
                // layout. Every named arm forwards the row's image, sheet and offset unchanged.
                // Adding a new pattern therefore takes both a factory and an arm here; without the
                // arm, its rows quietly get the standard layout.
                MonsterPresentation presentation = definition.Pattern switch
                {
                    "CaveMaggot" => CreateMir2CaveMaggot(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "Scorpion" => CreateMir2Scorpion(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "BombSpider" => CreateMir2BombSpider(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "Nest" => CreateMir2Nest(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "RootSpider" => CreateMir2RootSpider(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "CrystalSpider" => CreateMir2CrystalSpider(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "Zuma" => CreateMir2Zuma(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "ZumaTaurus" => CreateMir2ZumaTaurus(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "RedThunderZuma" => CreateMir2RedThunderZuma(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "Node" => CreateMir2Node(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "EvilCentipede" => CreateMir2EvilCentipede(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "OmaKing" => CreateMir2OmaKing(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "BoneLord" => CreateMir2BoneLord(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "RedMoonEvil" => CreateMir2RedMoonEvil(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "GreatFoxSpirit" => CreateMir2GreatFoxSpirit(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "SoulDevourer" => CreateMir2SoulDevourer(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "DarkDevourer" => CreateMir2SoulDevourer(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "FoxElement" => CreateMir2FoxElement(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "TrapRock" => CreateMir2TrapRock(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "WhiteFox" => CreateMir2WhiteFox(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    "WarpingRat" => CreateMir2WarpingRat(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset),
                    _ => Standard(definition.NormalImage, definition.ImageLibrary, definition.ImageOffset, null)
                };
                // Add throws ArgumentException when the key is already present, unlike the indexer
                // assignment used for the main array. This loop runs after the main fill, so a
                // cave image id whose key matches any earlier entry, or an earlier cave row, makes
                // the whole build fail rather than replacing that entry.
                presentations.Add(presentation.Key, presentation);
            }
        }

        // The first three blocks sit at 0, 80 and 160 with a third value of 10. Struck sits at 240
        // with a third value of 2, which leaves Die 20 frames later at 260. Die plays only four
        // frames, so Dead holds the last of them: 260 + 4 − 1 = 263. In the cave table this
        // pattern is used by the BlackMaggot row; the CaveMaggot row itself is marked "Standard".
        MonsterPresentation CreateMir2CaveMaggot(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(260, 4, 10, 100),
            [MonsterSpriteAction.Dead] = new(263, 1, 10, 500, Loop: true)
        }, null);
        // The first three blocks match the standard shape, but Struck moves to 320. Die therefore
        // starts at 340, and Dead is 340 + 10 − 1 = 349. No action in this layout reads frames 240
        // to 319. In the cave table only CaveScorpion uses this pattern; the Scorpion row is
        // marked "Standard".
        MonsterPresentation CreateMir2Scorpion(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(320, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(340, 10, 10, 100),
            [MonsterSpriteAction.Dead] = new(349, 1, 10, 500, Loop: true)
        }, null);
        // Built directly rather than through the shared helper because it has a death overlay. The
        // overlay's frame 180 is placed relative to the same offset as the body frames. There is
        // no Attack1, and Standing, Walking and Struck all start at frame 0.
        MonsterPresentation CreateMir2BombSpider(Mir2MonsterImage image, MirImageLibrary library, int offset) => new(
            new MonsterPresentationKey(MirProfile.Mir2, (ushort)image, MonsterForm.Normal),
            library,
            offset,
            TextureEffect.DitheredShadowFill,
            MonsterShadowPresentation.Default,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 6, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(0, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Struck] = new(0, 1, 10, 100),
                [MonsterSpriteAction.Die] = new(80, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(89, 1, 10, 500, Loop: true)
            },
            OffsetDeathEffect(offset, new MonsterAnimationLayout(180, 6, 0, 100)),
            null,
            null,
            null,
            null,
            null);
        // Every layout here uses 0 for the third value, so all actions read one shared strip
        // instead of a per-direction block. The blocks are only 10 frames apart as a result.
        // Dead is 30 + 10 − 1 = 39.
        MonsterPresentation CreateMir2Nest(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
            [MonsterSpriteAction.Attack1] = new(10, 6, 0, 100),
            [MonsterSpriteAction.Struck] = new(20, 2, 0, 100),
            [MonsterSpriteAction.Die] = new(30, 10, 0, 100),
            [MonsterSpriteAction.Dead] = new(39, 1, 0, 500, Loop: true)
        }, null);
        // Like Nest, except that Struck starts at 18, so its two frames (18 and 19) end just before
        // Die at 20. Dead is 20 + 10 − 1 = 29.
        MonsterPresentation CreateMir2RootSpider(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
            [MonsterSpriteAction.Attack1] = new(10, 6, 0, 100),
            [MonsterSpriteAction.Struck] = new(18, 2, 0, 100),
            [MonsterSpriteAction.Die] = new(20, 10, 0, 100),
            [MonsterSpriteAction.Dead] = new(29, 1, 0, 500, Loop: true)
        }, null);
        // The movement, Attack1 and death blocks keep the standard positions. Attack2 and Attack3
        // both point at the block at 340, so either action plays exactly the same frames. Dead is
        // 260 + 10 − 1 = 269. Six cave rows use this pattern: BlueFieryArrowSpider, BoneSlasher,
        // FireFairy, ShardedPetallife, Tamaguchi and DummyStone, each from its own sheet and
        // offset.
        MonsterPresentation CreateMir2CrystalSpider(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Attack2] = new(340, 6, 10, 100),
            [MonsterSpriteAction.Attack3] = new(340, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(260, 10, 10, 100),
            [MonsterSpriteAction.Dead] = new(269, 1, 10, 500, Loop: true)
        }, null);
        // Dormant and Appear both start at frame 0. Dormant is a single held frame, and Appear plays six
        // frames from the same start. That is why every other action is pushed 80 frames later
        // than in the standard layout.
        MonsterPresentation CreateMir2Zuma(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Dormant] = new(0, 1, 10, 600, Loop: true),
            [MonsterSpriteAction.Appear] = new(0, 6, 10, 100),
            [MonsterSpriteAction.Standing] = new(80, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(160, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(240, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(320, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(340, 10, 10, 100),
            [MonsterSpriteAction.Dead] = new(349, 1, 10, 500, Loop: true)
        }, null);
        // Appear runs 20 frames from 0 with a third value of 0, so it ends exactly where Standing
        // starts at 20. Dormant holds frame 0 for 2 000 ms per loop.
        MonsterPresentation CreateMir2ZumaTaurus(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Dormant] = new(0, 1, 0, 2_000, Loop: true),
            [MonsterSpriteAction.Appear] = new(0, 20, 0, 100),
            [MonsterSpriteAction.Standing] = new(20, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(100, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(180, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(260, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(280, 10, 10, 100),
            [MonsterSpriteAction.Dead] = new(289, 1, 10, 500, Loop: true)
        }, null);
        // Dormant and Appear start at 420, after all other actions, so the base actions keep the
        // standard positions.
        MonsterPresentation CreateMir2RedThunderZuma(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Dormant] = new(420, 1, 10, 1_000, Loop: true),
            [MonsterSpriteAction.Appear] = new(420, 6, 10, 100),
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Attack2] = new(340, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(260, 10, 10, 100),
            [MonsterSpriteAction.Dead] = new(269, 1, 10, 500, Loop: true)
        }, null);
        // There is no attack or struck entry, so these monsters have only idle and death layouts.
        // Dead is 30 + 10 − 1 = 39.
        MonsterPresentation CreateMir2Node(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
            [MonsterSpriteAction.Struck] = new(20, 2, 0, 100),
            [MonsterSpriteAction.Die] = new(30, 10, 0, 100),
            [MonsterSpriteAction.Dead] = new(39, 1, 0, 500, Loop: true)
        }, null);
        // Attack1 and Attack2 share frames 10–15. Disappear plays Appear's range 70–79 backwards. Dead
        // (69) is the last Die frame, 60 + 10 − 1.
        MonsterPresentation CreateMir2EvilCentipede(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
            [MonsterSpriteAction.Attack1] = new(10, 6, 0, 100),
            [MonsterSpriteAction.Attack2] = new(10, 6, 0, 100),
            [MonsterSpriteAction.Appear] = new(70, 10, 0, 100),
            [MonsterSpriteAction.Disappear] = new(70, 10, 0, 100, Reversed: true),
            [MonsterSpriteAction.Struck] = new(50, 2, 0, 100),
            [MonsterSpriteAction.Die] = new(60, 10, 0, 100),
            [MonsterSpriteAction.Dead] = new(69, 1, 0, 500, Loop: true)
        }, null);
        // The death strip is 20 long, so the third value is 20 for Die and Dead, against 10
        // elsewhere. Dead is 260 + 20 − 1 = 279.
        MonsterPresentation CreateMir2OmaKing(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(260, 20, 20, 100),
            [MonsterSpriteAction.Dead] = new(279, 1, 20, 500, Loop: true)
        }, null);
        // Appear (240) sits between the two attacks, and Struck moves to 400. Dead is 420 + 20 − 1 =
        // 439.
        MonsterPresentation CreateMir2BoneLord(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Attack2] = new(320, 6, 10, 100),
            [MonsterSpriteAction.Appear] = new(240, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(400, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(420, 20, 20, 100),
            [MonsterSpriteAction.Dead] = new(439, 1, 20, 500, Loop: true)
        }, null);
        // Attack1 and Attack2 share frames 10–15. Die is 20 frames with a third value of 0,
        // giving Dead at 30 + 20 − 1 = 49. This is the only cave pattern passing a Point instead
        // of null.
        MonsterPresentation CreateMir2RedMoonEvil(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
            [MonsterSpriteAction.Attack1] = new(10, 6, 0, 100),
            [MonsterSpriteAction.Attack2] = new(10, 6, 0, 100),
            [MonsterSpriteAction.Struck] = new(20, 2, 0, 100),
            [MonsterSpriteAction.Die] = new(30, 20, 0, 100),
            [MonsterSpriteAction.Dead] = new(49, 1, 0, 500, Loop: true)
        }, new Point(12, 19));
        // Die plays 8 frames at 125 ms, and Dead is its last frame: 260 + 8 − 1 = 267. It is
        // held for 600 ms rather than the usual 500.
        MonsterPresentation CreateMir2SoulDevourer(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Attack2] = new(340, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(260, 8, 10, 125),
            [MonsterSpriteAction.Dead] = new(267, 1, 10, 600, Loop: true)
        }, null);
        // Standing covers 20 frames at 100 ms and Struck reuses frame 0, so only Die (400–417) is
        // death-specific. Dead is 400 + 18 − 1 = 417.
        MonsterPresentation CreateMir2GreatFoxSpirit(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 20, 0, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(20, 10, 0, 100),
            [MonsterSpriteAction.Attack2] = new(20, 10, 0, 100),
            [MonsterSpriteAction.Struck] = new(0, 1, 0, 100),
            [MonsterSpriteAction.Die] = new(400, 18, 0, 100),
            [MonsterSpriteAction.Dead] = new(417, 1, 0, 500, Loop: true)
        }, null);
        // Struck plays 4 frames at 50 ms, twice the speed of other struck frames. Dead is 40 + 10 − 1 =
        // 49.
        MonsterPresentation CreateMir2FoxElement(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 10, 0, 200, Loop: true),
            [MonsterSpriteAction.Walking] = new(10, 10, 0, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(20, 10, 0, 100),
            [MonsterSpriteAction.Struck] = new(30, 4, 0, 50),
            [MonsterSpriteAction.Die] = new(40, 10, 0, 100),
            [MonsterSpriteAction.Dead] = new(49, 1, 0, 500, Loop: true)
        }, null);
        // Appear covers 10–13 and Disappear covers 15–18, two separate strips rather than one strip
        // reversed.
        MonsterPresentation CreateMir2TrapRock(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
            [MonsterSpriteAction.Appear] = new(10, 4, 0, 250),
            [MonsterSpriteAction.Disappear] = new(15, 4, 0, 250),
            [MonsterSpriteAction.Attack1] = new(20, 6, 0, 100),
            [MonsterSpriteAction.Struck] = new(30, 2, 0, 100),
            [MonsterSpriteAction.Die] = new(40, 10, 0, 100),
            [MonsterSpriteAction.Dead] = new(49, 1, 0, 500, Loop: true)
        }, null);
        // All three attack actions read the Attack1 block at 160, so this layout has no frames of
        // its own for Attack2 or Attack3. Every other position matches the standard shape, with
        // Dead at 260 + 10 − 1 = 269. Only the WhiteFox row selects this pattern.
        MonsterPresentation CreateMir2WhiteFox(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Attack3] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(260, 10, 10, 100),
            [MonsterSpriteAction.Dead] = new(269, 1, 10, 500, Loop: true)
        }, null);
        // This has the same frame positions as SoulDevourer except that Dead is held for 500 ms
        // instead of 600.
        MonsterPresentation CreateMir2WarpingRat(Mir2MonsterImage image, MirImageLibrary library, int offset) => Dynamic(image, library, offset, new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
        {
            [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
            [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
            [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
            [MonsterSpriteAction.Attack2] = new(340, 6, 10, 100),
            [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
            [MonsterSpriteAction.Die] = new(260, 8, 10, 125),
            [MonsterSpriteAction.Dead] = new(267, 1, 10, 500, Loop: true)
        }, null);
        // This is the only Mir2 layout here with a third value of 8. Blocks are 64 apart rather
        // than 80, and Dead is 208 + 4 − 1 = 211. The key id 14 is separate from the Mir3 entry
        // with id 14 because the profile is part of the key.
        MonsterPresentation CreateMir2ForestYeti() => new(
            new MonsterPresentationKey(MirProfile.Mir2, 14, MonsterForm.Normal),
            MirImageLibrary.Mon1,
            280,
            TextureEffect.DitheredShadowFill,
            MonsterShadowPresentation.Default,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 8, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(64, 6, 8, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(128, 6, 8, 100),
                [MonsterSpriteAction.Struck] = new(192, 2, 2, 100),
                [MonsterSpriteAction.Die] = new(208, 4, 8, 100),
                [MonsterSpriteAction.Dead] = new(211, 1, 8, 500, Loop: true)
            },
            null, null, null, null, null, null);
        // Standing starts at 10, not 0, and repeats at 333 ms. All three tree variants share this
        // layout and differ only by offset within Monsters7.
        MonsterPresentation CreateMir2Tree(Mir2MonsterImage image, int imageOffset) => new(
            new MonsterPresentationKey(MirProfile.Mir2, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon7,
            imageOffset,
            TextureEffect.DitheredShadowFill,
            MonsterShadowPresentation.Default,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(10, 6, 0, 333, Loop: true),
                [MonsterSpriteAction.Struck] = new(20, 2, 0, 100),
                [MonsterSpriteAction.Die] = new(30, 10, 0, 100),
                [MonsterSpriteAction.Dead] = new(39, 1, 0, 500, Loop: true)
            },
            null, null, null, null, null, null);
        // Disappear plays Appear's frames 10–17 backwards. Appear and Disappear use a third value of 0 while the
        // attack and death blocks use 10.
        MonsterPresentation CreateMir2CannibalPlant() => new(
            new MonsterPresentationKey(MirProfile.Mir2, 13, MonsterForm.Normal),
            MirImageLibrary.Mon12,
            0,
            TextureEffect.DitheredShadowFill,
            MonsterShadowPresentation.Default,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
                [MonsterSpriteAction.Appear] = new(10, 8, 0, 125),
                [MonsterSpriteAction.Disappear] = new(10, 8, 0, 125, Reversed: true),
                [MonsterSpriteAction.Attack1] = new(30, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(110, 2, 2, 100),
                [MonsterSpriteAction.Die] = new(130, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(139, 1, 10, 500, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key id 19, and 1290 is written twice: once as the body's image
        // offset and once as the base passed to OffsetDeathEffect for the 10-frame overlay at 500.
        // Changing one of the two without the other would move the death overlay against the body
        // frames. Attack2 uses the block at 340. Attack4 is a looping 4-frame block at 420 with a
        // 500 ms delay, so it repeats until another action replaces it.
        MonsterPresentation CreateMir2FrostTiger() => new(
            new MonsterPresentationKey(MirProfile.Mir2, 19, MonsterForm.Normal),
            MirImageLibrary.Mon16,
            1290,
            TextureEffect.DitheredShadowFill,
            MonsterShadowPresentation.Default,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
                [MonsterSpriteAction.Die] = new(260, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(269, 1, 10, 500, Loop: true),
                [MonsterSpriteAction.Attack2] = new(340, 6, 10, 100),
                [MonsterSpriteAction.Attack4] = new(420, 4, 10, 500, Loop: true)
            },
            OffsetDeathEffect(1290, new MonsterAnimationLayout(500, 10, 0, 100)),
            null, null, null, null, null);
        // The third argument only sets Struck's frame count; the entries built here pass 5 or 4.
        // Attack2 at 400 lies outside the usual 0–329 range.
        MonsterPresentation CreateMir3OYoungFamily(Mir3MonsterImage image, int imageOffset, int struckFrameCount) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon_16,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 6, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, struckFrameCount, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1000, Loop: true)
            },
            null, null, null, null, null, null);
        // Two image ids share this layout and differ only by offset in Mon_16: 7 000 for
        // MyJinhwanBlueRed and 8 000 for MyJinhwanRedRed. Attack1 is the usual 6 frames at 160,
        // while Attack2 and Attack3 both play the 10-frame block at 400. Struck has a third value
        // of 10, as most Mir3 Struck entries here do, so Struck at 240 and Die at 320 are a full
        // 80 frames apart. Dead is 329, held for 1 000 ms per loop.
        MonsterPresentation CreateMir3Jinhwan(Mir3MonsterImage image, int imageOffset) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon_16,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 10, 10, 100),
                [MonsterSpriteAction.Attack3] = new(400, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key 162 at offset 6 000 in Mon_16, the sheet also used by the
        // OYoung family and Jinhwan entries. Standing, Walking and Attack1 are each 10 frames
        // long, Struck is 4 frames, and Attack2 at 400 is its only other attack. Dead is 320 + 10
        // − 1 = 329.
        MonsterPresentation CreateMir3YumgonWitch() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 162, MonsterForm.Normal),
            MirImageLibrary.Mon_16,
            6000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 10, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 10, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 4, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 169, read from Mon_19 at offset 6 000. Its table lists
        // only Standing, Walking and the three attack actions, and all three attacks read the same
        // block at 160. It has no Struck, Die or Dead entries, so those actions have no layout in
        // this presentation.
        MonsterPresentation CreateMir3Guard() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 169, MonsterForm.Normal),
            MirImageLibrary.Mon_19,
            6000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(160, 6, 10, 100)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 6 in Mon_17 at offset 2 000. Attack2 has its own block
        // at 240, which pushes Struck to 320 and Die to 400, 80 frames later than the usual Mir3
        // positions. Attack1 and Attack3 share 160. Die plays 9 frames, so Dead is 400 + 9 − 1 =
        // 408. Appear and Disappear share 480 to 488, with Disappear reversed.
        MonsterPresentation CreateMir3InfernalSoldier()
        {
            // The table is held in a local because the same instance feeds both overlay builders
            // below and also becomes the body's animation table.
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(240, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(320, 3, 10, 100),
                [MonsterSpriteAction.Die] = new(400, 9, 10, 100),
                [MonsterSpriteAction.Dead] = new(408, 1, 10, 1_000, Loop: true),
                [MonsterSpriteAction.Appear] = new(480, 9, 10, 100),
                [MonsterSpriteAction.Disappear] = new(480, 9, 10, 100, Reversed: true)
            };

            // The action overlay is derived from the body's own animation table, with 0 passed as
            // the offset argument to OffsetActionEffects.
            MonsterActionEffectPresentation actionEffect = OffsetActionEffects(0, animations);
            // The impact overlay comes from the same helper and the same table, and the offset
            // argument, 1 000 instead of 0, is the only thing that differs between the two calls.
            MonsterActionEffectPresentation impactEffect = OffsetActionEffects(1_000, animations);
            // The ninth argument takes the action overlay and the tenth takes the impact overlay.
            // The death slot (seventh) and the ambient slot (eighth) are null, so this monster
            // draws no death or ambient overlay.
            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 6, MonsterForm.Normal),
                MirImageLibrary.Mon_17,
                2000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                null,
                null,
                actionEffect,
                impactEffect,
                null,
                null);
        }
        // Each call looks up the element's colour from CombatEffectCatalog and returns a new
        // MonsterEffectLight, so entries that use the same element still hold separate light
        // objects. The same colour fills both colour arguments, and only the start and end levels
        // vary between callers. Holy uses 10–35 and 30–80, Fire and Lightning use 20–40.
        MonsterEffectLight CreateElementLight(int startLevel, int endLevel, CombatElement element)
        {
            // The colour depends only on the element, so two lights for the same element get the
            // same colour whatever levels they use.
            Color4 colour = CombatEffectCatalog.GetElementLightColour(element);
            return new MonsterEffectLight(startLevel, endLevel, colour, colour);
        }
        // Wraps an action table with the overlay's sheet and an empty frame set. That is the same
        // empty set the effect presentations built by hand below pass. Among the sets written out
        // in this file, only the NumaHighMage overlay's is non-empty. Used by
        // SoldierGuardianStatue and StormMage, both with Magic as the sheet.
        MonsterActionEffectPresentation CreateZirconActionEffects(MirImageLibrary library, IReadOnlyDictionary<MonsterSpriteAction, MonsterActionEffectLayout> actions) =>
            new(library, actions, new HashSet<int>());
        // Three lizards share this layout in Mon_13, at offsets 5 000, 6 000 and 7 000. Attack2
        // sits at 480 rather than 400, so no action here reads frames 400 to 479. Other lizards in
        // the same sheet, such as DesertLizard at 1 000 and SandLizard at 9 000, are built through
        // StandardMir3Monster instead.
        MonsterPresentation CreateMir3WestDesertLizard(Mir3MonsterImage image, int imageOffset) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon_13,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // castOffset becomes the start of both Attack2 and Attack3, so both actions play the same
        // cast block. FrostMage passes 480 with body offset 2 000, and FrostShaman passes 400 with
        // body offset 3 000, both in Mon_14. Everything else keeps the usual Mir3 positions, with
        // Dead at 329.
        MonsterPresentation CreateMir3FrostDungeonCaster(Mir3MonsterImage image, int imageOffset, int castOffset) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon_14,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(castOffset, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(castOffset, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 165 in Mon_15 at offset 0, with overlays from Magic6.
        // Its action overlays come from Spell effects 640 and 644 through the checked helper
        // below, and both calls expect image file 158. The death overlay comes from Spell effect
        // 643. Attack2 and Attack3 share both the body block at 400 and the overlay. Attack1 has
        // no overlay entry.
        MonsterPresentation CreateMir3EscortCommander()
        {
            // This runs before the animation table exists. If effect 640 fails the contract check,
            // the exception leaves this factory and the catalog build stops. The false argument
            // gives the overlay a third value of 0, so one strip serves all directions.
            MonsterActionEffectLayout attack = CreateMir3MInfoActionEffect(Mir3MagicPresentationSection.Spell, 640, 158, false);
            // This Die overlay is separate from the death overlay below. It sits in the
            // action-effect table under Die, while effect 643 goes into the death-effect slot of
            // the presentation.
            MonsterActionEffectLayout dying = CreateMir3MInfoActionEffect(Mir3MagicPresentationSection.Spell, 644, 158, false);
            // The body layout uses the usual Mir3 positions, with one shared cast block at 400 for
            // Attack2 and Attack3. Die is 10 frames, so Dead is 329, held 1 000 ms.
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            };
            // Looked up by section and id like the action overlays, but through MagicDeathEffect,
            // with null as its third argument and no expected image file number passed.
            MonsterDeathEffectPresentation death = MagicDeathEffect(Mir3MagicPresentationSection.Spell, 643, null);

            // The seventh argument carries the death overlay and the ninth carries the action
            // overlays. The action table is keyed to Attack2, Attack3 and Die, and all three draw
            // from Magic6.
            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 165, MonsterForm.Normal),
                MirImageLibrary.Mon_15,
                0,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                death,
                null,
                new MonsterActionEffectPresentation(
                    MirImageLibrary.Magic6,
                    new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>
                    {
                        [MonsterSpriteAction.Attack2] = attack,
                        [MonsterSpriteAction.Attack3] = attack,
                        [MonsterSpriteAction.Die] = dying
                    },
                    new HashSet<int>()),
                null,
                null,
                null);
        }
        // This entry has the fixed key Mir3 166 in Mon_15 at offset 1 000, with overlays from
        // Magic6 lit in the Holy colour. Attack1 gets the skulls overlay, and Attack2 and Attack3
        // share the fissures overlay. Die is only 7 frames, so Dead is 320 + 7 − 1 = 326, and it
        // is held 500 ms, not the 1 000 ms most Mir3 entries use.
        MonsterPresentation CreateMir3QueenOfDawn()
        {
            // The skulls overlay plays 6 frames from 680 with a third value of 10, so it uses a
            // per-direction block like the body. Its Holy light runs from level 10 to 35. The
            // trailing 0 and null match most ActionEffectLayout calls here; only
            // SoldierGuardianStatue passes 2 in that slot.
            MonsterActionEffectLayout skulls = ActionEffectLayout(680, 6, 10, 100, CreateElementLight(10, 35, CombatElement.Holy), 0, null);
            // The fissures overlay plays 11 frames from 460 with a third value of 0, so one strip
            // serves every direction. Its Holy light spans 30 to 80, a wider range than the skulls
            // overlay.
            MonsterActionEffectLayout fissures = ActionEffectLayout(460, 11, 0, 100, CreateElementLight(30, 80, CombatElement.Holy), 0, null);

            // Attack2 and Attack3 play 9 body frames at 100 ms, 900 ms in all, while their
            // fissures overlay plays 11 frames at 100 ms, 1 100 ms in all, so the two timings
            // differ.
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 9, 10, 100),
                [MonsterSpriteAction.Attack3] = new(400, 9, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 7, 10, 100),
                [MonsterSpriteAction.Dead] = new(326, 1, 10, 500, Loop: true)
            };

            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 166, MonsterForm.Normal),
                MirImageLibrary.Mon_15,
                1_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                null,
                null,
                new MonsterActionEffectPresentation(
                    MirImageLibrary.Magic6,
                    new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>
                    {
                        [MonsterSpriteAction.Attack1] = skulls,
                        [MonsterSpriteAction.Attack2] = fissures,
                        [MonsterSpriteAction.Attack3] = fissures
                    },
                    new HashSet<int>()),
                null,
                null,
                null);
        }
        // This entry has the fixed key Mir3 167 in Mon_6 at offset 9 000. Only Attack1 gets an
        // overlay: 6 frames from 510 in Magic2, with a third value of 10 and no light. Attack2 and
        // Attack3 share the body block at 480 and have no overlay entry.
        MonsterPresentation CreateMir3EmperorSaWoo()
        {
            MonsterActionEffectLayout strike = ActionEffectLayout(510, 6, 10, 100, null, 0, null);

            // The only departure from the usual Mir3 body positions is the shared cast block at
            // 480; Dead is 329, held 1 000 ms.
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            };

            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 167, MonsterForm.Normal),
                MirImageLibrary.Mon_6,
                9_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                null,
                null,
                new MonsterActionEffectPresentation(
                    MirImageLibrary.Magic2,
                    new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>
                    {
                        [MonsterSpriteAction.Attack1] = strike
                    },
                    new HashSet<int>()),
                null,
                null,
                null);
        }
        // This entry has the fixed key Mir3 168 in Mon_16 at offset 0, with overlays from Magic7.
        // The Magic-section effects 645 (slash) and 646 (cast) are checked against image file 165,
        // and effect 647 supplies the death overlay. Standing is 10 frames and every attack is 8.
        // Die is 6 frames, so Dead is 320 + 6 − 1 = 325, held 500 ms.
        MonsterPresentation CreateMir3ChiwooGeneral()
        {
            // Both lookups go through the contract check, so a change to either definition's file
            // number or playback flags stops the catalog build here.
            MonsterActionEffectLayout slash = CreateMir3MInfoActionEffect(Mir3MagicPresentationSection.Magic, 645, 165, false);
            MonsterActionEffectLayout cast = CreateMir3MInfoActionEffect(Mir3MagicPresentationSection.Magic, 646, 165, false);

            // Attack2 and Attack3 share the 8-frame block at 400, so both cast actions play
            // identical body frames as well as the same cast overlay.
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 10, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 8, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 8, 10, 100),
                [MonsterSpriteAction.Attack3] = new(400, 8, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 6, 10, 100),
                [MonsterSpriteAction.Dead] = new(325, 1, 10, 500, Loop: true)
            };
            // Uses the Magic section and not Spell, as the action overlays here do, which differs
            // from the Escort Commander entry.
            MonsterDeathEffectPresentation death = MagicDeathEffect(Mir3MagicPresentationSection.Magic, 647, null);

            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 168, MonsterForm.Normal),
                MirImageLibrary.Mon_16,
                0,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                death,
                null,
                new MonsterActionEffectPresentation(
                    MirImageLibrary.Magic7,
                    new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>
                    {
                        [MonsterSpriteAction.Attack1] = slash,
                        [MonsterSpriteAction.Attack2] = cast,
                        [MonsterSpriteAction.Attack3] = cast
                    },
                    new HashSet<int>()),
                null,
                null,
                null);
        }
        // Builds an action overlay from an entry in the shared magic definition table, accepting
        // it only when the entry matches what a monster overlay can express. The caller supplies
        // the image file number it expects, which guards against an id that now points at a
        // different file. The start frame, frame count and delay come straight from the
        // definition. The directional flag only chooses the third value.
        MonsterActionEffectLayout CreateMir3MInfoActionEffect(
            Mir3MagicPresentationSection section,
            int effectId,
            int imageFileNumber,
            bool directional)
        {
            // Looks up the definition by section and id; every check below is made against this
            // one record.
            Mir3MagicPresentationDefinition definition = Mir3MagicPresentationData.Get(section, effectId);
            // The image file must equal the caller's expected number, and every listed playback
            // field must be zero. None of those fields is carried into the layout built below.
            // This check is the only place that ties them to their expected values, so a
            // definition with any of them set is refused rather than drawn without them.
            if (definition.ImageFileNumber != imageFileNumber ||
                definition.DirectionDefinition != 0 || definition.Repeat != 0 ||
                definition.Fixed != 0 || definition.ShowLight != 0 ||
                definition.UseTarget != 0 || definition.UnknownPlaybackFlag != 0)
            {
                // Thrown while the catalog is being constructed, not at draw time. The message
                // names the section and effect id. CreatePresentations runs every factory in one
                // pass, so a single failing definition prevents the whole catalog from being
                // returned.
                throw new InvalidDataException(
                    $"MInfo {section} effect {effectId} does not match the monster action-overlay contract.");
            }

            // The third value becomes 10 for a directional overlay and 0 otherwise; every call in
            // this file passes false, so all overlays built here use one strip. Blend and opacity
            // come from Mir3MagicPresentationRules, and the colour comes from EffectColour. The
            // last two slots get null and 0, the same values most ActionEffectLayout calls use.
            return new(
                new MonsterAnimationLayout(
                    definition.StartFrame,
                    definition.FrameCount,
                    directional ? 10 : 0,
                    definition.FrameDelayMilliseconds),
                Mir3MagicPresentationRules.GetBlend(definition),
                Mir3MagicPresentationRules.GetOpacity(definition),
                definition.EffectColour,
                null,
                0);
        }
        // This entry has the fixed key Mir3 156 in Mon_15 at offset 2 000. Standing, Walking and
        // the attack blocks are each 10 frames, and all three attack actions share the block at
        // 160. Struck plays 4 frames. Dead is 329, held 1 000 ms.
        MonsterPresentation CreateMir3FieryDancer() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 156, MonsterForm.Normal),
            MirImageLibrary.Mon_15,
            2_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 10, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 10, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Attack3] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 4, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 157 in Mon_15 at offset 3 000. Attack1 and Attack2 use
        // a third value of 20, so each attack block is twice as long as the usual ones, and
        // everything after moves down. Attack1 is at 160, Attack2 at 320 = 160 + 160, Struck at
        // 480 = 320 + 160, and Die at 560 = 480 + 80. Dead is 560 + 10 − 1 = 569, held 500 ms.
        // Attack3 reuses the Attack2 block.
        MonsterPresentation CreateMir3EmeraldDancer() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 157, MonsterForm.Normal),
            MirImageLibrary.Mon_15,
            3_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 10, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 10, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 20, 20, 100),
                [MonsterSpriteAction.Attack2] = new(320, 20, 20, 100),
                [MonsterSpriteAction.Attack3] = new(320, 20, 20, 100),
                [MonsterSpriteAction.Struck] = new(480, 4, 10, 100),
                [MonsterSpriteAction.Die] = new(560, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(569, 1, 10, 500, Loop: true)
            },
            null, null, null, null, null, null);
        // Appear and Dormant both start at 640. Dormant holds one frame, and Appear plays six from there.
        MonsterPresentation CreateMir3ZumaGuardian(Mir3MonsterImage image, int imageOffset) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon_25,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Appear] = new(640, 6, 10, 100),
                [MonsterSpriteAction.Dormant] = new(640, 1, 10, 500, Loop: true),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // Appear is 20 frames with a third value of 0, so unlike ZumaGuardian it does not vary by
        // direction.
        MonsterPresentation CreateMir3ZumaKing() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 123, MonsterForm.Normal),
            MirImageLibrary.Mon_25,
            5_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Appear] = new(640, 20, 0, 100),
                [MonsterSpriteAction.Dormant] = new(640, 1, 0, 500, Loop: true),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // The sheet, body offset and ranged block are all parameters. JinchonGMCaptain uses Mon_9
        // at 1 000 with its ranged block at 480. JinchonGMChampion uses Mon_9 at 0 with 400.
        // JinchonGMSentinel uses Mon_8 at 9 000 with 400. Only Attack2 gets the ranged block, and
        // no Attack3 entry exists.
        MonsterPresentation CreateMir3JinchonRanged(Mir3MonsterImage image, MirImageLibrary library, int imageOffset, int rangeAttackOffset) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            library,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(rangeAttackOffset, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 129 in Mon_9 at offset 4 000. All three attacks run at
        // 70 ms per frame, faster than the 100 ms used elsewhere. Attack1 is 9 × 70 = 630 ms and
        // Attack3 is 8 × 70 = 560 ms. Attack2 at 400 and Attack3 at 480 are separate blocks,
        // unlike most entries where they share one.
        MonsterPresentation CreateMir3JinchonDevil() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 129, MonsterForm.Normal),
            MirImageLibrary.Mon_9,
            4_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 9, 10, 70),
                [MonsterSpriteAction.Attack2] = new(400, 9, 10, 70),
                [MonsterSpriteAction.Attack3] = new(480, 8, 10, 70),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 138 in Mon_12 at offset 0. The death overlay is passed
        // in; the caller supplies the shared chaosKnightDeath instance, which ChaosMage and
        // ChaosLord also use. Attack1 and Attack2 share 160, and Attack3 has its own block at 400.
        MonsterPresentation CreateMir3ChaosKnight(MonsterDeathEffectPresentation deathEffect) => new(
            new MonsterPresentationKey(MirProfile.Mir3, 138, MonsterForm.Normal),
            MirImageLibrary.Mon_12,
            0,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            deathEffect,
            null, null, null, null, null);
        // This entry has the fixed key Mir3 139 in Mon_5 at offset 0. The caller passes an
        // 18-frame death overlay from 1 890 in Magic with a third value of 0. Attack1 and Attack2
        // share a 10-frame block at 160, and Attack3 plays 10 frames at 480.
        MonsterPresentation CreateMir3PachonTheChaosBringer(MonsterDeathEffectPresentation deathEffect) => new(
            new MonsterPresentationKey(MirProfile.Mir3, 139, MonsterForm.Normal),
            MirImageLibrary.Mon_5,
            0,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Attack3] = new(480, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            deathEffect,
            null, null, null, null, null);
        // Two guards share this layout in Mon_11: NumaBanyaGuardGray at 0 and NumaBanyaGuardBlack
        // at 1 000. Attack2 and Attack3 share the block at 400. There is no overlay, unlike the
        // NumaHighMage entry, which uses the same body positions in the same sheet.
        MonsterPresentation CreateMir3NumaBanyaGuard(Mir3MonsterImage image, int imageOffset) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon_11,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 141 in Mon_11 at offset 4 000. Its body layout matches
        // the Numa Banya guards, and only the action overlay in the ninth slot sets it apart.
        MonsterPresentation CreateMir3NumaHighMage()
        {
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            };
            // The overlay covers almost every body action; its frame starts are fixed in the
            // helper and are not derived from the table above. A change to a body block start or
            // frame count here therefore needs the matching change in that helper.
            MonsterActionEffectPresentation actionEffect = CreateMir3NumaHighMageActionEffect();

            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 141, MonsterForm.Normal),
                MirImageLibrary.Mon_11,
                4_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                null,
                null,
                actionEffect,
                null,
                null,
                null);
        }
        // This entry has the fixed key Mir3 143 in Mon_11 at offset 5 000. Attack2 and Attack3
        // share a block at 480, not the 400 used by the other Mon_11 guards, so frames 400 to 479
        // go unread here.
        MonsterPresentation CreateMir3NumaRoyalGuard() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 143, MonsterForm.Normal),
            MirImageLibrary.Mon_11,
            5_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // Gives the overlay an entry for almost every body action, with frame starts 500 above the
        // body's. Standing 0 becomes 500, and Attack2 400 becomes 900. Dead has no overlay.
        MonsterActionEffectPresentation CreateMir3NumaHighMageActionEffect()
        {
            // Each overlay plays the same number of frames as the body action it is attached to: 4
            // for Standing, 6 for Walking and each attack, 2 for Struck and 10 for Die. Attack2
            // and Attack3 share the overlay at 900, matching the shared body block at 400.
            Dictionary<MonsterSpriteAction, MonsterActionEffectLayout> actions = new()
            {
                [MonsterSpriteAction.Standing] = AdditiveActionEffect(500, 4),
                [MonsterSpriteAction.Walking] = AdditiveActionEffect(580, 6),
                [MonsterSpriteAction.Attack1] = AdditiveActionEffect(660, 6),
                [MonsterSpriteAction.Attack2] = AdditiveActionEffect(900, 6),
                [MonsterSpriteAction.Attack3] = AdditiveActionEffect(900, 6),
                [MonsterSpriteAction.Struck] = AdditiveActionEffect(740, 2),
                [MonsterSpriteAction.Die] = AdditiveActionEffect(820, 10)
            };
            // The overlay frames come from Magic5. The frame set is the only non-empty one written
            // out in this file, and its numbers are passed through as given.
            return new MonsterActionEffectPresentation(
                MirImageLibrary.Magic5,
                actions,
                new HashSet<int> { 580, 585, 740, 741, 760, 761, 800, 801 });
        }
        // Two temple entries share this layout in Mon_6, and each passes its own 5-frame death
        // overlay from Magic2. TempleGuardian uses offset 0 with the overlay at 90, and
        // TempleKnight uses offset 1 000 with the overlay at 200. Attack2 and Attack3 share the
        // block at 400.
        MonsterPresentation CreateMir3TempleGuard(Mir3MonsterImage image, int imageOffset, MonsterDeathEffectPresentation deathEffect) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon_6,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            deathEffect,
            null, null, null, null, null);
        // This entry has the fixed key Mir3 72 in Mon_21 at offset 9 000. Appear plays 10 frames
        // from 640 with a third value of 10. There is no Disappear or Attack2 entry.
        MonsterPresentation CreateMir3GhostMage() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 72, MonsterForm.Normal),
            MirImageLibrary.Mon_21,
            9_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Appear] = new(640, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // The Appear start is passed in; callers use 640 or 400.
        MonsterPresentation CreateMir3RevivingGhost(Mir3MonsterImage image, int imageOffset, int showStart) => new(
            new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
            MirImageLibrary.Mon_22,
            imageOffset,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Appear] = new(showStart, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 55 in Mon_10 at offset 0. Appear and Disappear use the
        // same 10-frame block at 640, with Disappear playing it backwards, so the monster leaves
        // by running its entrance in reverse. Attack1 and Attack2 share 160.
        MonsterPresentation CreateMir3IcyGoddess() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 55, MonsterForm.Normal),
            MirImageLibrary.Mon_10,
            0,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Appear] = new(640, 10, 10, 100),
                [MonsterSpriteAction.Disappear] = new(640, 10, 10, 100, Reversed: true),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 56 in Mon_14 at offset 4 000. Attack2 and Attack3
        // share the block at 480; everything else uses the usual Mir3 positions.
        MonsterPresentation CreateMir3GhostKnight() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 56, MonsterForm.Normal),
            MirImageLibrary.Mon_14,
            4_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // Builds a Mon_14 guard at the given offset. When cast is true, Attack3 is added with the
        // same 6-frame block at 400 that Attack2 uses. When it is false, the table has no Attack3
        // entry at all.
        MonsterPresentation CreateMir3BanyaGuard(Mir3MonsterImage image, int imageOffset, bool cast)
        {
            // Attack3 is not listed here, so the flag below alone decides whether that action has
            // a layout.
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            };
            // Assigning through the indexer adds the entry, since Attack3 is not yet in the table.
            if (cast)
                animations[MonsterSpriteAction.Attack3] = new(400, 6, 10, 100);

            // The key uses the image passed in with the Normal form, so the different Banya guard
            // images get separate keys even though they share this builder.
            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, (ushort)image, MonsterForm.Normal),
                MirImageLibrary.Mon_14,
                imageOffset,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                null, null, null, null, null, null);
        }
        // Attack2 is 16 frames at 40 ms with a third value of 0, so it does not vary by direction.
        // Dead is 320 + 6 − 1 = 325.
        MonsterPresentation CreateMir3FerociousIceTiger() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 61, MonsterForm.Normal),
            MirImageLibrary.Mon_14,
            1_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 6, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 8, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(480, 9, 10, 100),
                [MonsterSpriteAction.Attack2] = new(560, 16, 0, 40),
                [MonsterSpriteAction.Struck] = new(240, 3, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 6, 10, 100),
                [MonsterSpriteAction.Dead] = new(325, 1, 10, 500, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 62 in Mon_16 at offset 9 000. Its body is one frame,
        // held in a loop at 200 ms. All of its visible motion comes from the ambient overlay,
        // which goes in the eighth argument.
        MonsterPresentation CreateMir3JinamStoneGate()
        {
            // The only body action is Standing, so no attack, struck or death layout exists for
            // this entry.
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 1, 0, 200, Loop: true)
            };
            // The ambient overlay reads Magic7 at offset 1 400 and plays 30 frames from 0 at 100
            // ms, a 3 000 ms cycle, with a third value of 0. It uses additive blending at opacity
            // 1. The layout uses the full positional form with Loop true, a sixth value of 1
            // (ArachnidGazer passes 3 there) and false last.
            MonsterAmbientEffectPresentation ambientEffect = new(
                MirImageLibrary.Magic7,
                1_400,
                new MonsterAnimationLayout(0, 30, 0, 100, true, 1, false),
                TextureBlend.Additive,
                1f,
                null);

            // The ambient effect goes in the eighth slot; the death, action, impact and Point
            // slots are null.
            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 62, MonsterForm.Normal),
                MirImageLibrary.Mon_16,
                9_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                null,
                ambientEffect,
                null,
                null,
                null,
                null);
        }
        // This entry has the fixed key Mir3 37 in Mon_8 at offset 4 000. Attack2 has its own block
        // at 400 and there is no Attack3.
        MonsterPresentation CreateMir3Monkey() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 37, MonsterForm.Normal),
            MirImageLibrary.Mon_8,
            4_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 41 in Mon_12 at offset 3 000. Its second attack is
        // stored under Attack3 at 480, and no Attack2 entry exists.
        MonsterPresentation CreateMir3NumaMage() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 41, MonsterForm.Normal),
            MirImageLibrary.Mon_12,
            3_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack3] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 44 in Mon_1 at offset 4 000. Appear plays 10 frames at
        // 640 with no Disappear counterpart. Only Attack1 is listed.
        MonsterPresentation CreateMir3StoneGolem() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 44, MonsterForm.Normal),
            MirImageLibrary.Mon_1,
            4_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Appear] = new(640, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // Standing is one frame and there is no Walking entry.
        MonsterPresentation CreateMir3CursedCactus() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 46, MonsterForm.Normal),
            MirImageLibrary.Mon_2,
            5_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 1, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 10, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // There is only a Standing layout, so no death or attack animation can be looked up.
        MonsterPresentation CreateMir3NetherWorldGate() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 47, MonsterForm.Normal),
            MirImageLibrary.Mon_1,
            5_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 10, 0, 200, Loop: true)
            },
            null, null, null, null, null, null);
        // This entry has the fixed key Mir3 50 in Mon_3 at offset 6 000. Every entry uses the full
        // positional form with a sixth value of 3. Only Standing and Dead loop. There is no
        // Walking entry.
        MonsterPresentation CreateMir3ArachnidGazer() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 50, MonsterForm.Normal),
            MirImageLibrary.Mon_3,
            6_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, true, 3, false),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100, false, 3, false),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100, false, 3, false),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100, false, 3, false),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, true, 3, false)
            },
            null, null, null, null, null, null);
        // Standing, Walking and Struck all start at frame 80. The death overlay comes from magic effect
        // 540 through the shared definition table.
        MonsterPresentation CreateMir3Larva() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 51, MonsterForm.Normal),
            MirImageLibrary.Mon_3,
            5_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(80, 6, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Struck] = new(80, 1, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
            },
            MagicDeathEffect(Mir3MagicPresentationSection.Magic, 540, null),
            null, null, null, null, null);
        // Die is 20 frames from 720, and Dead is 720 + 20 − 1 = 739. The death overlay plays 17
        // frames from 1 630 in Mir3Magic2.
        MonsterPresentation CreateMir3ArchLichTaedu() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 93, MonsterForm.Normal),
            MirImageLibrary.Mon_7,
            1_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(400, 6, 10, 100),
                [MonsterSpriteAction.Appear] = new(480, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(720, 20, 20, 100),
                [MonsterSpriteAction.Dead] = new(739, 1, 20, 500, Loop: true)
            },
            LitDeathEffect(MirImageLibrary.Magic2, 1_630, 17, 20, 100, null, null),
            null, null, null, null, null);
        // This entry has the fixed key Mir3 14, kept apart from the Mir2 yeti with id 14 because
        // the profile is part of the key. It reads Mon_20 at offset 0. Die has only 4 frames, so
        // Dead is 320 + 4 − 1 = 323, held 1 000 ms.
        MonsterPresentation CreateMir3ForestYeti() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 14, MonsterForm.Normal),
            MirImageLibrary.Mon_20,
            0,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 4, 10, 100),
                [MonsterSpriteAction.Dead] = new(323, 1, 10, 1_000, Loop: true)
            },
            null, null, null, null, null, null);
        // Die has 9 frames, so Dead is 320 + 9 − 1 = 328.
        MonsterPresentation CreateMir3ChestnutTree()
        {
            // Every entry uses a third value of 0, so the tree looks the same in every direction.
            // Struck at 240 and Die at 320 keep the usual Mir3 positions even though there is no
            // Walking or attack block before them.
            Dictionary<MonsterSpriteAction, MonsterAnimationLayout> animations = new()
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
                [MonsterSpriteAction.Struck] = new(240, 2, 0, 100),
                [MonsterSpriteAction.Die] = new(320, 9, 0, 100),
                [MonsterSpriteAction.Dead] = new(328, 1, 0, 1_000, Loop: true)
            };

            // The eleventh argument carries Point(0, −32); it is the only Point among the Mir3
            // entries here.
            return new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 16, MonsterForm.Normal),
                MirImageLibrary.Mon_5,
                7_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                animations,
                null,
                null,
                null,
                null,
                new Point(0, -32),
                null);
        }
        // Appear plays 640–647 backwards, and Disappear plays them forwards, the opposite of the other
        // Appear/Disappear pairs.
        MonsterPresentation CreateMir3CarnivorousPlant() => new(
            new MonsterPresentationKey(MirProfile.Mir3, 25, MonsterForm.Normal),
            MirImageLibrary.Mon_20,
            1_000,
            TextureEffect.None,
            MonsterShadowPresentation.Monster,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true),
                [MonsterSpriteAction.Appear] = new(640, 8, 0, 100, Reversed: true),
                [MonsterSpriteAction.Disappear] = new(640, 8, 0, 100)
            },
            null, null, null, null, null, null);

        // Built directly, not through LitDeathEffect: 20 frames from 60 in Magic, with image
        // offset 0, a third value of 0, additive blending and opacity 1, and 18 in the last slot
        // as given. This one instance is passed to ChaosMage, ChaosLord and ChaosKnight.
        MonsterDeathEffectPresentation chaosKnightDeath = new(
            MirImageLibrary.Magic,
            0,
            new MonsterAnimationLayout(60, 20, 0, 100),
            TextureBlend.Additive,
            1f,
            null,
            null,
            18);
        // 10 frames from 1 920 in Magic with a third value of 0 and a Fire light from 20 to 40.
        // SandMessenger, RainbowMaggot, RainbowWorm and BlueSwordsman all receive this same
        // instance.
        MonsterDeathEffectPresentation jinamFlameDeath = LitDeathEffect(MirImageLibrary.Magic, 1_920, 10, 0, 100, CreateElementLight(20, 40, CombatElement.Fire), null);
        // 8 frames from 630 in Magic2 with a third value of 0 and no light. Shared by
        // BritonSoldier, BritonArcher and BritonMage.
        MonsterDeathEffectPresentation britonEventDeath = LitDeathEffect(MirImageLibrary.Magic2, 630, 8, 0, 100, null, null);
        // 10 frames from 650 in Magic2. Its third value is 10 rather than 0, so unlike the other
        // shared death overlays it is per-direction. Only BritonCaptain uses it.
        MonsterDeathEffectPresentation britonEliteDeath = LitDeathEffect(MirImageLibrary.Magic2, 650, 10, 10, 100, null, null);

        // Starts empty. The array below is fully created, calling every factory in order, before
        // the first entry is stored here.
        Dictionary<MonsterPresentationKey, MonsterPresentation> presentations = [];
        // Array elements are evaluated in order when the array is created, so a factory that
        // throws stops the build before anything is stored. Mir2 and Mir3 entries are mixed
        // freely. The profile and form are part of the key, so Mir2 id 3 and Mir3 id 3 each keep
        // both a Normal and a ShinsuAttack entry, and Mir2 and Mir3 id 14 do not collide.
        // PoisonSpider is the only Standard call here that passes a death layout.
        foreach (MonsterPresentation presentation in new[]
        {
            Orb(Mir2MonsterImage.GateGuard, 0, 128),
            Orb(Mir2MonsterImage.TownGuard, 560, 128),
            Orb(Mir2MonsterImage.RoyalGuard, 1_120, 136),
            Standard(Mir2MonsterImage.Pig, MirImageLibrary.Mon25, 360, null),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir2, 1, MonsterForm.Normal),
                MirImageLibrary.Mon9,
                0,
                TextureEffect.DitheredShadowFill,
                MonsterShadowPresentation.Default,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                    [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                    [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
                    [MonsterSpriteAction.Die] = new(260, 10, 10, 100),
                    [MonsterSpriteAction.Dead] = new(269, 1, 10, 500, Loop: true)
                },
                null, null, null, null, null, null),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 1, MonsterForm.Normal),
                MirImageLibrary.Mon_19,
                0,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                    [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                    [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                    [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                    [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
                },
                null, null, null, null, null, null),
            CreateMir3Guard(),
            Standard(Mir2MonsterImage.Stag, MirImageLibrary.Mon21, 2_520, null),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir2, 3, MonsterForm.Normal),
                MirImageLibrary.Mon10,
                0,
                TextureEffect.DitheredShadowFill,
                MonsterShadowPresentation.Default,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(80, 4, 10, 500, Loop: true),
                    [MonsterSpriteAction.Walking] = new(160, 6, 10, 100, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(240, 6, 10, 100),
                    [MonsterSpriteAction.Struck] = new(320, 2, 2, 100),
                    [MonsterSpriteAction.Die] = new(340, 10, 10, 100),
                    [MonsterSpriteAction.Dead] = new(349, 1, 10, 500, Loop: true)
                },
                null, null, null, null, null, null),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir2, 3, MonsterForm.ShinsuAttack),
                MirImageLibrary.Mon10,
                350,
                TextureEffect.DitheredShadowFill,
                MonsterShadowPresentation.Default,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(80, 4, 10, 500, Loop: true),
                    [MonsterSpriteAction.Walking] = new(160, 6, 10, 100, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(240, 6, 10, 100),
                    [MonsterSpriteAction.Struck] = new(320, 2, 2, 100),
                    [MonsterSpriteAction.Die] = new(340, 10, 10, 100),
                    [MonsterSpriteAction.Dead] = new(349, 1, 10, 500, Loop: true)
                },
                null, null, null, null, null, null),
            Presentation(
                new MonsterPresentationKey(MirProfile.Mir2, 4, MonsterForm.Normal),
                MirImageLibrary.Mon10,
                1_280,
                TextureEffect.DitheredShadowFill,
                MonsterShadowPresentation.Default,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
                    [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                    [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
                    [MonsterSpriteAction.Struck] = new(240, 2, 2, 100),
                    [MonsterSpriteAction.Die] = new(260, 10, 10, 100),
                    [MonsterSpriteAction.Dead] = new(269, 1, 10, 500, Loop: true)
                },
                null,
                null),
            Standard(Mir2MonsterImage.PoisonSpider, MirImageLibrary.Mon19, 2_520, new MonsterAnimationLayout(340, 10, 0, 100)),
            Standard(Mir2MonsterImage.Oma, MirImageLibrary.Mon9, 360, null),
            Standard(Mir2MonsterImage.OmaFighter, MirImageLibrary.Mon9, 720, null),
            Standard(Mir2MonsterImage.OmaWarrior, MirImageLibrary.Mon19, 2_160, null),
            Standard(Mir2MonsterImage.NightBat, MirImageLibrary.Mon19, 1_800, null),
            Standard(Mir2MonsterImage.Scarecrow, MirImageLibrary.Mon3, 0, null),
            Standard(Mir2MonsterImage.BlackPig, MirImageLibrary.Mon3, 360, null),
            Standard(Mir2MonsterImage.RedBoar, MirImageLibrary.Mon21, 2_160, null),
            Standard(Mir2MonsterImage.Ghoul, MirImageLibrary.Mon21, 2_880, null),
            Standard(Mir2MonsterImage.WhiteBoar, MirImageLibrary.Mon2, 0, null),
            Standard(Mir2MonsterImage.WoomaSoldier, MirImageLibrary.Mon22, 1_800, null),
            Standard(Mir2MonsterImage.WoomaArcher, MirImageLibrary.Mon22, 1_440, null),
            Standard(Mir2MonsterImage.WoomaWarrior, MirImageLibrary.Mon22, 1_080, null),
            Standard(Mir2MonsterImage.RakingCat, MirImageLibrary.Mon25, 0, null),
            Standard(Mir2MonsterImage.WoomaGuard, MirImageLibrary.Mon22, 3_240, null),
            Standard(Mir2MonsterImage.WoomaFighter, MirImageLibrary.Mon22, 2_880, null),
            CreateMir2CannibalPlant(),
            CreateMir2ForestYeti(),
            Standard(Mir2MonsterImage.HookingCat, MirImageLibrary.Mon9, 1_080, null),
            CreateMir2Tree(Mir2MonsterImage.Tree, 120),
            CreateMir2Tree(Mir2MonsterImage.MagicTree, 220),
            CreateMir2Tree(Mir2MonsterImage.MagicTreeHighlight, 270),
            CreateMir2FrostTiger(),
            Standard(Mir2MonsterImage.YetiHighlight, MirImageLibrary.Mon25, 720, null),
            StandardMir3Monster(Mir3MonsterImage.ForestHen, MirImageLibrary.Mon_22, 6_000, null, null),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 3, MonsterForm.Normal),
                MirImageLibrary.Mon_25,
                9_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                    [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                    [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                    [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                    [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
                },
                null, null, null, null, null, null),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 3, MonsterForm.ShinsuAttack),
                MirImageLibrary.Mon_2,
                0,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, Loop: true),
                    [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                    [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
                    [MonsterSpriteAction.Attack3] = new(160, 6, 10, 100),
                    [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                    [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                    [MonsterSpriteAction.Dead] = new(329, 1, 10, 1_000, Loop: true)
                },
                null, null, null, null, null, null),
            CreateMir3InfernalSoldier(),
            StandardMir3Monster(Mir3MonsterImage.ZumaArcher, MirImageLibrary.Mon_25, 1_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ZumaStatue, MirImageLibrary.Mon_25, 2_000, null, null),
            CreateMir3ZumaGuardian(Mir3MonsterImage.ZumaGuardian, 3_000),
            CreateMir3ZumaGuardian(Mir3MonsterImage.ZumaGuardianRed, 4_000),
            CreateMir3ZumaKing(),
            StandardMir3Monster(Mir3MonsterImage.JinchonLord, MirImageLibrary.Mon_9, 2_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.JinchonLandLord, MirImageLibrary.Mon_9, 3_000, null, null),
            CreateMir3JinchonRanged(Mir3MonsterImage.JinchonGMCaptain, MirImageLibrary.Mon_9, 1_000, 480),
            CreateMir3JinchonRanged(Mir3MonsterImage.JinchonGMChampion, MirImageLibrary.Mon_9, 0, 400),
            CreateMir3JinchonRanged(Mir3MonsterImage.JinchonGMSentinel, MirImageLibrary.Mon_8, 9_000, 400),
            CreateMir3JinchonDevil(),
            StandardMir3Monster(Mir3MonsterImage.ChaosSoldier, MirImageLibrary.Mon_12, 2_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ChaosMage, MirImageLibrary.Mon_1, 6_000, chaosKnightDeath, null),
            StandardMir3Monster(Mir3MonsterImage.ChaosArcher, MirImageLibrary.Mon_2, 3_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ChaosWarrior, MirImageLibrary.Mon_2, 9_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ChaosBeast, MirImageLibrary.Mon_1, 2_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ChaosHound, MirImageLibrary.Mon_2, 2_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ChaosSpider, MirImageLibrary.Mon_1, 9_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ChaosLord, MirImageLibrary.Mon_12, 9_000, chaosKnightDeath, null),
            CreateMir3ChaosKnight(chaosKnightDeath),
            CreateMir3PachonTheChaosBringer(LitDeathEffect(MirImageLibrary.Magic, 1_890, 18, 0, 100, null, null)),
            CreateMir3NumaBanyaGuard(Mir3MonsterImage.NumaBanyaGuardGray, 0),
            CreateMir3NumaHighMage(),
            StandardMir3Monster(Mir3MonsterImage.NumaSoldier, MirImageLibrary.Mon_11, 3_000, null, null),
            CreateMir3NumaRoyalGuard(),
            CreateMir3NumaBanyaGuard(Mir3MonsterImage.NumaBanyaGuardBlack, 1_000),
            StandardMir3Monster(Mir3MonsterImage.FlameSpirit, MirImageLibrary.Mon_21, 0, LitDeathEffect(MirImageLibrary.Magic, 680, 10, 0, 100, CreateElementLight(20, 40, CombatElement.Fire), null), null),
            StandardMir3Monster(Mir3MonsterImage.Rat, MirImageLibrary.Mon_4, 9_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.Deer, MirImageLibrary.Mon_19, 1_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SpinedBeetle, MirImageLibrary.Mon_5, 1_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.Bat, MirImageLibrary.Mon_20, 8_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.Centipede, MirImageLibrary.Mon_23, 5_000, null, null),
            CreateMir3ForestYeti(),
            CreateMir3ChestnutTree(),
            CreateMir3CarnivorousPlant(),
            StandardMir3Monster(Mir3MonsterImage.Wolf, MirImageLibrary.Mon_19, 3_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.Hog, MirImageLibrary.Mon_19, 4_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.RedBoar, MirImageLibrary.Mon_22, 7_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.Oma, MirImageLibrary.Mon_19, 5_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.Pig, MirImageLibrary.Mon_23, 0, null, null),
            StandardMir3Monster(Mir3MonsterImage.BlackBoar, MirImageLibrary.Mon_23, 1_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.WhiteBoar, MirImageLibrary.Mon_23, 3_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.Scorpion, MirImageLibrary.Mon_22, 8_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.GiantScorpion, MirImageLibrary.Mon_23, 4_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.LightningBeetle, MirImageLibrary.Mon_6, 8_000, LitDeathEffect(MirImageLibrary.Magic2, 490, 10, 0, 100, CreateElementLight(20, 40, CombatElement.Lightning), null), null),
            StandardMir3Monster(Mir3MonsterImage.ThunderBeetle, MirImageLibrary.Mon_6, 2_000, LitDeathEffect(MirImageLibrary.Magic2, 490, 10, 0, 100, CreateElementLight(20, 40, CombatElement.Lightning), null), null),
            StandardMir3Monster(Mir3MonsterImage.SkeletonSoldier, MirImageLibrary.Mon_21, 2_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SkeletonArcher, MirImageLibrary.Mon_8, 7_000, null, null),
            CreateMir3Monkey(),
            StandardMir3Monster(Mir3MonsterImage.NumaArcher, MirImageLibrary.Mon_8, 8_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.NumaWarrior, MirImageLibrary.Mon_8, 6_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.NumaAxeman, MirImageLibrary.Mon_5, 8_000, null, null),
            CreateMir3NumaMage(),
            StandardMir3Monster(Mir3MonsterImage.MutatedWorm, MirImageLibrary.Mon_12, 7_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.WhiteEnergyPixy, MirImageLibrary.Mon_2, 4_000, null, null),
            CreateMir3StoneGolem(),
            StandardMir3Monster(Mir3MonsterImage.EternalWorm, MirImageLibrary.Mon_2, 7_000, null, null),
            CreateMir3CursedCactus(),
            CreateMir3NetherWorldGate(),
            StandardMir3Monster(Mir3MonsterImage.DesertLizard, MirImageLibrary.Mon_13, 1_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.NumaShooterAngry, MirImageLibrary.Mon_13, 2_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.NumaShooterInjured, MirImageLibrary.Mon_13, 3_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.DesertScorpion, MirImageLibrary.Mon_13, 4_000, null, null),
            CreateMir3WestDesertLizard(Mir3MonsterImage.RainbowLizard, 5_000),
            CreateMir3WestDesertLizard(Mir3MonsterImage.FireBaseLizard, 6_000),
            StandardMir3Monster(Mir3MonsterImage.SandLizard, MirImageLibrary.Mon_13, 9_000, null, null),
            CreateMir3WestDesertLizard(Mir3MonsterImage.PoisonousDrakeLizard, 7_000),
            StandardMir3Monster(Mir3MonsterImage.FrostSoldier, MirImageLibrary.Mon_14, 0, null, null),
            CreateMir3FrostDungeonCaster(Mir3MonsterImage.FrostMage, 2_000, 480),
            CreateMir3FrostDungeonCaster(Mir3MonsterImage.FrostShaman, 3_000, 400),
            CreateMir3BanyaGuard(Mir3MonsterImage.BanyaGuardCaster, 9_000, true),
            StandardMir3Monster(Mir3MonsterImage.BanyaGuardHumanRedAttack, MirImageLibrary.Mon_14, 5_000, null, null),
            CreateMir3EscortCommander(),
            CreateMir3QueenOfDawn(),
            CreateMir3EmperorSaWoo(),
            CreateMir3ChiwooGeneral(),
            CreateMir3FieryDancer(),
            CreateMir3EmeraldDancer(),
            CreateMir3OYoungFamily(Mir3MonsterImage.MyOYoungFamilyRed, 3_000, 5),
            CreateMir3OYoungFamily(Mir3MonsterImage.MyOYoungFamilyRedBarrier, 4_000, 4),
            CreateMir3OYoungFamily(Mir3MonsterImage.MyOYoungFamilyPurple, 5_000, 4),
            CreateMir3YumgonWitch(),
            CreateMir3Jinhwan(Mir3MonsterImage.MyJinhwanBlueRed, 7_000),
            CreateMir3Jinhwan(Mir3MonsterImage.MyJinhwanRedRed, 8_000),
            StandardMir3Monster(Mir3MonsterImage.Spider, MirImageLibrary.Mon_3, 1_000, null, null),
            CreateMir3ArachnidGazer(),
            CreateMir3Larva(),
            StandardMir3Monster(Mir3MonsterImage.GooingWorm, MirImageLibrary.Mon_4, 1_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ToadMaggot, MirImageLibrary.Mon_4, 2_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.GreenMagicSpider, MirImageLibrary.Mon_19, 7_000, null, null),
            CreateMir3IcyGoddess(),
            CreateMir3GhostKnight(),
            CreateMir3BanyaGuard(Mir3MonsterImage.GhostBanyaGuardGray, 6_000, true),
            CreateMir3BanyaGuard(Mir3MonsterImage.GhostBanyaGuardGreen, 7_000, true),
            CreateMir3BanyaGuard(Mir3MonsterImage.GhostBanyaGuardRed, 8_000, true),
            StandardMir3Monster(Mir3MonsterImage.IceWolf, MirImageLibrary.Mon_10, 1_000, null, null),
            CreateMir3FerociousIceTiger(),
            CreateMir3JinamStoneGate(),
            StandardMir3Monster(Mir3MonsterImage.SandWorm, MirImageLibrary.Mon_19, 9_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SandMessenger, MirImageLibrary.Mon_20, 3_000, jinamFlameDeath, null),
            StandardMir3Monster(Mir3MonsterImage.SandGolem, MirImageLibrary.Mon_19, 8_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SpiritOfRedMoon, MirImageLibrary.Mon_20, 4_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.RainbowMaggot, MirImageLibrary.Mon_20, 2_000, jinamFlameDeath, null),
            StandardMir3Monster(Mir3MonsterImage.RainbowWorm, MirImageLibrary.Mon_20, 5_000, jinamFlameDeath, null),
            StandardMir3Monster(Mir3MonsterImage.BlueSwordsman, MirImageLibrary.Mon_20, 6_000, jinamFlameDeath, null),
            StandardMir3Monster(
                Mir3MonsterImage.SoldierGuardianStatue,
                MirImageLibrary.Mon_20,
                7_000,
                null,
                CreateZirconActionEffects(
                    MirImageLibrary.Magic,
                    new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>
                    {
                        [MonsterSpriteAction.Attack1] = ActionEffectLayout(1_940, 5, 10, 100, null, 2, null)
                    })),
            StandardMir3Monster(
                Mir3MonsterImage.StormMage,
                MirImageLibrary.Mon_21,
                8_000,
                LitDeathEffect(MirImageLibrary.Magic, 700, 8, 0, 100, CreateElementLight(20, 40, CombatElement.Lightning), null),
                CreateZirconActionEffects(
                    MirImageLibrary.Magic,
                    new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>
                    {
                        [MonsterSpriteAction.Attack1] = ActionEffectLayout(600, 6, 10, 100, CreateElementLight(20, 40, CombatElement.Lightning), 0, null)
                    })),
            CreateMir3GhostMage(),
            CreateMir3RevivingGhost(Mir3MonsterImage.BaseSkeletonBlue, 0, 640),
            CreateMir3RevivingGhost(Mir3MonsterImage.BaseSkeletonPurple, 1_000, 400),
            CreateMir3RevivingGhost(Mir3MonsterImage.BaseSkeletonRed, 2_000, 400),
            StandardMir3Monster(Mir3MonsterImage.BoneWarrior, MirImageLibrary.Mon_22, 3_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.BoneArcher, MirImageLibrary.Mon_7, 5_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.BoneKnight, MirImageLibrary.Mon_7, 9_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.BoneMage, MirImageLibrary.Mon_7, 7_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.RockGolem, MirImageLibrary.Mon_1, 8_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.CaveCrawler, MirImageLibrary.Mon_12, 4_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.StoneCrab, MirImageLibrary.Mon_1, 7_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.IronBeetle, MirImageLibrary.Mon_2, 6_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.TombGuard, MirImageLibrary.Mon_21, 6_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.TombArcher, MirImageLibrary.Mon_21, 1_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.TombMage, MirImageLibrary.Mon_21, 3_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.TombKnight, MirImageLibrary.Mon_21, 4_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.TombLord, MirImageLibrary.Mon_21, 5_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.BritonSoldier, MirImageLibrary.Mon_7, 4_000, britonEventDeath, null),
            StandardMir3Monster(Mir3MonsterImage.BritonArcher, MirImageLibrary.Mon_7, 3_000, britonEventDeath, null),
            StandardMir3Monster(Mir3MonsterImage.BritonCaptain, MirImageLibrary.Mon_7, 0, britonEliteDeath, null),
            StandardMir3Monster(Mir3MonsterImage.BritonMage, MirImageLibrary.Mon_7, 2_000, britonEventDeath, null),
            CreateMir3ArchLichTaedu(),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 94, MonsterForm.Normal),
                MirImageLibrary.Mon_24,
                3_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(160, 6, 0, 100),
                    [MonsterSpriteAction.Struck] = new(240, 2, 0, 100),
                    [MonsterSpriteAction.Die] = new(320, 10, 0, 100),
                    [MonsterSpriteAction.Dead] = new(329, 1, 0, 1_000, Loop: true)
                },
                null, null, null, null, null, null),
            StandardMir3Monster(Mir3MonsterImage.RedSpiritWarrior, MirImageLibrary.Mon_24, 4_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.DarkBoneKnight, MirImageLibrary.Mon_24, 5_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SpiritWalker, MirImageLibrary.Mon_24, 6_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SpiritReaper, MirImageLibrary.Mon_24, 9_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.FlamingMystic, MirImageLibrary.Mon_24, 7_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SpiritArcher, MirImageLibrary.Mon_24, 8_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.ForestTroll, MirImageLibrary.Mon_8, 0, null, null),
            StandardMir3Monster(Mir3MonsterImage.SpiritGuard, MirImageLibrary.Mon_24, 1_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SwampFrog, MirImageLibrary.Mon_23, 6_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SwampLizard, MirImageLibrary.Mon_23, 9_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SpiritMonk, MirImageLibrary.Mon_24, 2_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SwampSerpent, MirImageLibrary.Mon_23, 8_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.SpiritLord, MirImageLibrary.Mon_24, 0, null, null),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 108, MonsterForm.Normal),
                MirImageLibrary.Mon_23,
                7_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(160, 6, 0, 100),
                    [MonsterSpriteAction.Struck] = new(240, 2, 0, 100),
                    [MonsterSpriteAction.Die] = new(320, 10, 0, 100),
                    [MonsterSpriteAction.Dead] = new(329, 1, 0, 1_000, Loop: true),
                    [MonsterSpriteAction.Appear] = new(640, 10, 0, 100),
                    [MonsterSpriteAction.Disappear] = new(640, 10, 0, 100, Reversed: true)
                },
                null, null, null, null, null, null),
            StandardMir3Monster(Mir3MonsterImage.MudGolem, MirImageLibrary.Mon_3, 7_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.MudCrawler, MirImageLibrary.Mon_3, 8_000, null, null),
            new MonsterPresentation(
                new MonsterPresentationKey(MirProfile.Mir3, 111, MonsterForm.Normal),
                MirImageLibrary.Mon_3,
                4_000,
                TextureEffect.None,
                MonsterShadowPresentation.Monster,
                new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
                {
                    [MonsterSpriteAction.Standing] = new(0, 4, 0, 500, Loop: true),
                    [MonsterSpriteAction.Attack1] = new(160, 6, 0, 100),
                    [MonsterSpriteAction.Struck] = new(240, 2, 0, 100),
                    [MonsterSpriteAction.Die] = new(320, 20, 0, 100),
                    [MonsterSpriteAction.Dead] = new(339, 1, 0, 1_000, Loop: true)
                },
                null, null, null, null, null, null),
            StandardMir3Monster(Mir3MonsterImage.TempleMonk, MirImageLibrary.Mon_6, 7_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.TempleArcher, MirImageLibrary.Mon_6, 3_000, null, null),
            CreateMir3TempleGuard(Mir3MonsterImage.TempleGuardian, 0, LitDeathEffect(MirImageLibrary.Magic2, 90, 5, 0, 100, null, null)),
            StandardMir3Monster(Mir3MonsterImage.TempleMage, MirImageLibrary.Mon_6, 4_000, null, null),
            CreateMir3TempleGuard(Mir3MonsterImage.TempleKnight, 1_000, LitDeathEffect(MirImageLibrary.Magic2, 200, 5, 0, 100, null, null)),
            StandardMir3Monster(Mir3MonsterImage.TempleWarden, MirImageLibrary.Mon_6, 5_000, null, null),
            StandardMir3Monster(Mir3MonsterImage.TempleLord, MirImageLibrary.Mon_6, 6_000, null, null)
        })
        {
            // Indexer assignment replaces silently, so if two array entries ever share a key, the
            // one listed later is the one kept.
            presentations[presentation.Key] = presentation;
        }

        // The cave rows go in after the main fill, so their Add calls check against every key
        // above.
        AddMir2CavePresentations(presentations);
        // The mutable dictionary is returned through its read-only interface.
        return presentations;
    }
}
