/*
 * Builds and caches the layered sprite frames that draw a character, choosing Mir2 or Mir3 image
 * libraries and image indexes from a CharacterAppearance. Get and GetMining look up a
 * per-appearance set and otherwise build one through BuildMir2 or BuildMir3. Those builders
 * compute library names and index offsets, then pull each layer through ReadTexture or
 * ReadOverlay, which share one cache of opened libraries and keep both loaded textures and
 * remembered failures. RefreshRecoverableFailures lets a newer installed revision clear those
 * failures and the built sets so later calls rebuild them. Dispose releases every cached texture
 * and library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>
/// Owns every GraphicsTexture and RuntimeImageLibrary it creates and releases them in Dispose, so
/// textures handed out in sprite sets stay valid only while the catalog is alive.
/// </summary>
internal sealed class CharacterTextureCatalog : IDisposable
{
    /// <summary>
    /// Start index of the Mir2 Attack action inside a body, hair or weapon block;
    /// GetMir2SourceIndex adds direction and frame to it.
    /// </summary>
    private const int Mir2AttackStyle1Start = 200;
    /// <summary>
    /// Default Mir3 attack start; GetMir3AttackStart returns it for every non-assassin and for
    /// assassins below weapon shape 1100, and UsesElementalAttackEffect compares against it.
    /// </summary>
    private const int Mir3Combat3Start = 720;
    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    /// <summary>
    /// Opened libraries keyed by profile and file name; a library that is missing or fails to open
    /// is not stored, so a later request for another index tries to open it again.
    /// </summary>
    private readonly Dictionary<LibraryKey, RuntimeImageLibrary> _libraries = [];
    private readonly Dictionary<TextureKey, GraphicsTexture> _textures = [];
    /// <summary>
    /// Negative cache of texture keys that could not be read, so each failure is reported once;
    /// RefreshRecoverableFailures empties it.
    /// </summary>
    private readonly HashSet<TextureKey> _missingTextures = [];
    private readonly Dictionary<TextureKey, GraphicsTexture> _overlays = [];
    /// <summary>
    /// Overlays are cached apart from base textures because the same key yields a different texture
    /// built from the image's overlay data.
    /// </summary>
    private readonly HashSet<TextureKey> _missingOverlays = [];
    private readonly Dictionary<CharacterAppearance, CharacterSpriteSet> _sets = [];
    /// <summary>
    /// Mining sets hold only Standing and Attack frames, so they are cached apart from the full
    /// sets for the same appearance.
    /// </summary>
    private readonly Dictionary<CharacterAppearance, CharacterSpriteSet> _miningSets = [];
    /// <summary>
    /// Installed revision last seen; RefreshRecoverableFailures only retries failures when it is
    /// handed a higher value.
    /// </summary>
    private long _revision;

    public CharacterTextureCatalog(GraphicsDevice graphicsDevice, string dataDirectory)
    {
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
        // Starts from the revision installed when the catalog is built, so a refresh call with
        // that same revision does nothing.
        _revision = Patching.PatchClient.InstalledRevision;
    }

    /// <summary>
    /// Returns the cached set for an equal appearance, or builds, stores and returns a new one; the
    /// cache is never trimmed except by RefreshRecoverableFailures.
    /// </summary>
    public CharacterSpriteSet Get(CharacterAppearance appearance)
    {
        if (_sets.TryGetValue(appearance, out CharacterSpriteSet? set)) return set;
        set = (CharacterSpriteLayout.IsMir3(appearance.SpriteGroup)
            ? BuildMir3(appearance)
            : BuildMir2(appearance));
        _sets.Add(appearance, set);
        return set;
    }

    /// <summary>
    /// Returns true only when failures existed and the revision increased, which tells the caller
    /// that every sprite set it holds is stale and must be fetched again.
    /// </summary>
    public bool RefreshRecoverableFailures(long installedRevision)
    {
        // With nothing missing there is nothing to retry, so the revision is simply adopted and
        // the result stays false.
        if (_missingTextures.Count == 0 && _missingOverlays.Count == 0)
        {
            _revision = installedRevision;
            return false;
        }

        // A revision that is not newer cannot have brought new files, so the same failures would
        // repeat.
        if (_revision >= installedRevision) return false;

        _revision = installedRevision;
        // Only libraries that produced a failure are closed and dropped, so the next read reopens
        // them from disk; keys are reduced to profile and library name and deduplicated so each
        // library is removed once.
        foreach (LibraryKey key in _missingTextures.Concat(_missingOverlays)
                     .Select(static key => new LibraryKey(key.Profile, key.Library))
                     .Distinct()
                     .ToArray())
        {
            if (_libraries.Remove(key, out RuntimeImageLibrary? library)) library.Dispose();
        }

        // Loaded textures in _textures and _overlays are kept, so rebuilt sets reuse them and only
        // the failed keys are read again.
        _missingTextures.Clear();
        _missingOverlays.Clear();
        // Clearing the built sets forces Get and GetMining to rebuild, picking up textures that
        // now load.
        _sets.Clear();
        _miningSets.Clear();
        return true;
    }

    /// <summary>
    /// Same cache-then-build flow as Get, but against the separate mining cache and with the mining
    /// flag passed to the builder.
    /// </summary>
    public CharacterSpriteSet GetMining(CharacterAppearance appearance)
    {
        if (_miningSets.TryGetValue(appearance, out CharacterSpriteSet? set)) return set;
        set = (CharacterSpriteLayout.IsMir3(appearance.SpriteGroup)
            ? BuildMir3(appearance, true)
            : BuildMir2(appearance, true));
        _miningSets.Add(appearance, set);
        return set;
    }

    /// <summary>
    /// Fills one frame per action, direction and frame; each frame's image index is the layer's
    /// base offset plus the shared source index from GetMir2SourceIndex.
    /// </summary>
    private CharacterSpriteSet BuildMir2(CharacterAppearance appearance, bool mining = false)
    {
        CharacterSpriteGroup group = appearance.SpriteGroup;
        bool assassin = appearance.Class == CharacterClass.Assassin;
        // The female block comes after the male one inside each armour or hair block; for example
        // a female non-assassin adds 1112.
        int genderOffset = appearance.Gender == CharacterGender.Male ? 0 : assassin ? 728 : 1112;
        int bodyCount = assassin ? 13 : 16;
        int bodyStride = assassin ? 1456 : 2224;
        // Armour shapes past the first library's count move to a second library; a non-assassin
        // with shape 17 uses "Hum2" and 17 % 16 = 1, so its body offset is 1 * 2224 = 2224 for a
        // male.
        string bodyLibrary = assassin
            ? appearance.ArmourShape > 12 ? "Hum_Killer2" : "Hum_Killer"
            : appearance.ArmourShape > 15 ? "Hum2" : "Hum";
        string hairLibrary = assassin ? "Hair_Killer" : "Hair";
        // A negative weapon shape means no weapon layers; only assassins get a second, left-hand
        // weapon library.
        string? primaryWeaponLibrary = appearance.WeaponShape < 0 ? null :
            assassin ? "Weapon_Killer_Right" : "Weapon";
        string? secondaryWeaponLibrary = appearance.WeaponShape < 0 || !assassin ? null :
            "Weapon_Killer_Left";
        int bodyOffset = appearance.ArmourShape % bodyCount * bodyStride + genderOffset;
        int hairOffset = appearance.Hair * bodyStride + genderOffset;
        // Weapon blocks use a stride of 1200 for non-assassins, so a female non-assassin with
        // weapon shape 2 starts at 2 * 1200 + 600 = 3000.
        int weaponOffset = appearance.WeaponShape < 0 ? 0 :
            appearance.WeaponShape * (assassin ? 1456 : 1200) + (appearance.Gender == CharacterGender.Male ? 0 : assassin ? 728 : 600);
        // The array is sized for every action of the group; in a mining build only Standing and
        // Attack are filled and the other entries stay null.
        var frames = new CharacterSpriteFrame[CharacterSpriteLayout.GetFramesPerGroup(group)];
        // Both armour effects are chosen once per set; the frame loop picks the mounted or fixed
        // one per action.
        Mir2ArmourEffectPresentation? fixedArmourEffect =
            Mir2ArmourEffectPresentation.Select(appearance, false);
        Mir2ArmourEffectPresentation? mountedArmourEffect =
            Mir2ArmourEffectPresentation.Select(appearance, true);
        foreach (CharacterSpriteAction action in GetActions(mining))
        {
            for (int direction = 0; direction < 8; direction++)
            {
                for (int frame = 0; frame < CharacterSpriteLayout.GetFrameCount(group, action); frame++)
                {
                    int index = CharacterSpriteLayout.GetFrameOffset(group, action, direction, frame);
                    int sourceIndex = GetMir2SourceIndex(assassin, action, direction, frame);
                    // Mounted actions always draw the rider with the non-assassin body and hair
                    // libraries and strides, even for an assassin, and show no weapon.
                    bool mounted = action is CharacterSpriteAction.MountedStanding or
                        CharacterSpriteAction.MountedWalking or CharacterSpriteAction.MountedRunning;
                    string bodyName = mounted ? appearance.ArmourShape > 15 ? "Hum2" : "Hum" : bodyLibrary;
                    string hairName = mounted ? "Hair" : hairLibrary;
                    int mounterGender = mounted
                        ? appearance.Gender == CharacterGender.Male ? 0 : 1112
                        : genderOffset;
                    // For a mounted frame, armour shape 17 on a female gives 17 % 16 * 2224 + 1112
                    // = 3336, then the mounted source index is added.
                    int mounterBodyOffset = mounted
                        ? appearance.ArmourShape % 16 * 2224 + mounterGender
                        : bodyOffset;
                    int mounterHairOffset = mounted
                        ? appearance.Hair * 2224 + mounterGender
                        : hairOffset;
                    GraphicsTexture? body = ReadTexture(MirProfile.Mir2, bodyName, mounterBodyOffset + sourceIndex);
                    // Hair 0 means no hair layer at all, so no read and no failure is recorded for
                    // it.
                    GraphicsTexture? hair = appearance.Hair == 0 ? null : ReadTexture(MirProfile.Mir2, hairName, mounterHairOffset + sourceIndex);
                    GraphicsTexture? primaryWeapon = mounted || primaryWeaponLibrary is null ? null :
                        ReadTexture(MirProfile.Mir2, primaryWeaponLibrary, weaponOffset + sourceIndex);
                    GraphicsTexture? secondaryWeapon = mounted || secondaryWeaponLibrary is null ? null :
                        ReadTexture(MirProfile.Mir2, secondaryWeaponLibrary, weaponOffset + sourceIndex);
                    // The assassin flag is cleared for mounted frames so the rider gets the
                    // non-assassin layer order.
                    CharacterSpriteFrame spriteFrame = CreateMir2Frame(mounted ? false : assassin,
                        (MapDirection)direction, body, hair, primaryWeapon, secondaryWeapon);
                    Mir2ArmourEffectPresentation? armourEffect = mounted
                        ? mountedArmourEffect : fixedArmourEffect;
                    // The armour effect layer uses the same source index as the body, offset by
                    // the effect's own start.
                    if (armourEffect is { } effect)
                        spriteFrame.ArmourEffect = ReadTexture(
                            MirProfile.Mir2, effect.Library, effect.Offset + sourceIndex);
                    if (mounted && appearance.MountShape >= 0)
                    {
                        // Mount shapes 0 to 3 come from "Ride" and higher shapes from "Ride2"
                        // starting again at ordinal 0; shape 5 running direction 2 frame 1 reads
                        // 640 + 128 + 16 + 1 = 785 in "Ride2".
                        string mountLibrary = appearance.MountShape < 4 ? "Ride" : "Ride2";
                        int mountOrdinal = appearance.MountShape < 4 ? appearance.MountShape :
                            appearance.MountShape - 4;
                        GraphicsTexture? mountTexture = ReadTexture(
                            MirProfile.Mir2, mountLibrary, mountOrdinal * 640 +
                            GetMir2MountSourceIndex(action, direction, frame));
                        // A missing mount image leaves the frame without a mount layer rather than
                        // failing the whole set.
                        spriteFrame.Mount = mountTexture is null ? null :
                            new CharacterSpriteComponent(mountTexture, null, 0, TextureEffect.DitheredShadowFill);
                    }
                    frames[index] = spriteFrame;
                }
            }
        }
        // Mir2 sets carry no combat-style frames and no separate armour effect animation.
        return new(group, frames, false, null, null);
    }

    /// <summary>
    /// Builds the regular action frames and, outside mining, a second table of combat-style frames;
    /// body, hair and weapon layers each get an optional overlay texture that carries appearance
    /// colours.
    /// </summary>
    private CharacterSpriteSet BuildMir3(CharacterAppearance appearance, bool mining = false)
    {
        CharacterSpriteGroup group = appearance.SpriteGroup;
        bool assassin = appearance.Class == CharacterClass.Assassin;
        (string bodyName, int bodyStride) = SelectMir3BodyLibrary(appearance);
        string hairLibrary = (appearance.Gender == CharacterGender.Male ? "M-" : "WM-") +
            (assassin ? "HairA" : "Hair");
        (string? primaryWeaponLibrary, string? secondaryWeaponLibrary) =
            SelectMir3WeaponLibraries(appearance);
        // For a male non-assassin with armour shape 13 the library is "M-HumEx1" with stride 2, so
        // the body block starts at 10000.
        int bodyOffset = bodyStride * (assassin ? 3000 : 5000);
        // Hair values start at 1, so hair 3 reads from 2 * 5000 = 10000, and hair 0 leaves the
        // offset at 0 with no hair layer.
        int hairOffset = appearance.Hair == 0 ? 0 : (appearance.Hair - 1) * 5000;
        // Shapes at or above 1000 drop the 1000 before the last digit picks the block; shape 1205
        // gives 205 % 10 = 5 and an offset of 25000, while library choice still uses the full
        // shape.
        int weaponShape = appearance.WeaponShape >= 1000 ?
            appearance.WeaponShape - 1000 : appearance.WeaponShape;
        int weaponOffset = appearance.WeaponShape < 0 ? 0 : weaponShape % 10 * 5000;
        // The armour effect animation is built once per set from the armour image and attached to
        // the set, not to each frame.
        CharacterArmourEffectAnimation? armourEffect = BuildMir3ArmourEffect(appearance.ArmourImage);
        var frames = new CharacterSpriteFrame[CharacterSpriteLayout.GetFramesPerGroup(group)];
        foreach (CharacterSpriteAction action in GetActions(mining))
            for (int direction = 0; direction < 8; direction++)
                for (int frame = 0; frame < CharacterSpriteLayout.GetFrameCount(group, action); frame++)
                {
                    int index = CharacterSpriteLayout.GetFrameOffset(group, action, direction, frame);
                    int drawFrame = GetMir3DrawFrame(appearance, group, action, direction, frame);
                    // Assassin body images sit at shifted positions, so only the body index gets
                    // GetMir3BodyShift; hair, weapons and mount use the unshifted draw frame.
                    int sourceIndex = bodyOffset + drawFrame + GetMir3BodyShift(appearance, action);
                    GraphicsTexture? body = ReadTexture(MirProfile.Mir3, bodyName, sourceIndex);
                    // Overlays are only read when the base image exists, so a missing body never
                    // produces a lone overlay.
                    GraphicsTexture? bodyOverlay = body is null ? null :
                        ReadOverlay(MirProfile.Mir3, bodyName, sourceIndex);
                    GraphicsTexture? hair = appearance.Hair == 0 ? null :
                        ReadTexture(MirProfile.Mir3, hairLibrary, hairOffset + drawFrame);
                    GraphicsTexture? hairOverlay = hair is null ? null :
                        ReadOverlay(MirProfile.Mir3, hairLibrary, hairOffset + drawFrame);
                    GraphicsTexture? primaryWeapon = primaryWeaponLibrary is null ? null :
                        ReadTexture(MirProfile.Mir3, primaryWeaponLibrary, weaponOffset + drawFrame);
                    GraphicsTexture? primaryWeaponOverlay = primaryWeapon is null ? null :
                        ReadOverlay(MirProfile.Mir3, primaryWeaponLibrary!, weaponOffset + drawFrame);
                    GraphicsTexture? secondaryWeapon = secondaryWeaponLibrary is null ? null :
                        ReadTexture(MirProfile.Mir3, secondaryWeaponLibrary, weaponOffset + drawFrame);
                    GraphicsTexture? secondaryWeaponOverlay = secondaryWeapon is null ? null :
                        ReadOverlay(MirProfile.Mir3, secondaryWeaponLibrary!, weaponOffset + drawFrame);
                    CharacterSpriteFrame spriteFrame = CreateMir3Frame((MapDirection)direction,
                        body, bodyOverlay, hair, hairOverlay, primaryWeapon, primaryWeaponOverlay,
                        secondaryWeapon, secondaryWeaponOverlay, appearance);
                    // Only mounted actions with a non-negative mount shape get a horse layer,
                    // taken from the "Horse" library at mount shape * 5000 plus the draw frame.
                    if (appearance.MountShape >= 0 &&
                        action is CharacterSpriteAction.MountedStanding or CharacterSpriteAction.MountedWalking or
                            CharacterSpriteAction.MountedRunning)
                    {
                        int mountIndex = appearance.MountShape * 5000 + drawFrame;
                        GraphicsTexture? mountTexture = ReadTexture(MirProfile.Mir3, "Horse", mountIndex);
                        spriteFrame.Mount = mountTexture is null ? null : new CharacterSpriteComponent(
                            mountTexture, null, 0, TextureEffect.None);
                    }
                    frames[index] = spriteFrame;
                }
        // Mining sets skip the combat-style table entirely.
        if (mining) return new CharacterSpriteSet(group, frames, true, null, armourEffect);
        // Combat frames are keyed by style, direction and frame because each style has its own
        // start and frame count from Mir3CombatPresentation.
        var combatFrames = new Dictionary<(int Style, MapDirection Direction, int Frame), CharacterSpriteFrame>();
        // Only the styles listed for the class are loaded; any other class gets an empty table.
        int[] usedStyles = appearance.Class switch
        {
            CharacterClass.Warrior => [1, 2, 4, 5, 6, 8, 15],
            CharacterClass.Wizard => [1, 2],
            CharacterClass.Taoist => [1, 2, 7],
            CharacterClass.Assassin => [3, 5, 9, 10, 11, 12, 13, 14, 100, 101, 102],
            _ => []
        };
        foreach (int style in usedStyles)
            for (int direction = 0; direction < 8; direction++)
                for (int frame = 0; frame < Mir3CombatPresentation.GetFrameCount(style); frame++)
                {
                    // Combat images use ten slots per direction, so style start S, direction 3 and
                    // frame 4 read S + 34.
                    int frameIndex = Mir3CombatPresentation.GetStartIndex(style) + direction * 10 + frame;
                    // As with regular actions, only the body index receives the assassin-specific
                    // combat shift.
                    int sourceIndex = bodyOffset + frameIndex + GetMir3CombatBodyShift(appearance, style);
                    GraphicsTexture? body = ReadTexture(MirProfile.Mir3, bodyName, sourceIndex);
                    GraphicsTexture? bodyOverlay = body is null ? null :
                        ReadOverlay(MirProfile.Mir3, bodyName, sourceIndex);
                    GraphicsTexture? hair = appearance.Hair == 0 ? null :
                        ReadTexture(MirProfile.Mir3, hairLibrary, hairOffset + frameIndex);
                    GraphicsTexture? hairOverlay = hair is null ? null :
                        ReadOverlay(MirProfile.Mir3, hairLibrary, hairOffset + frameIndex);
                    GraphicsTexture? primaryWeapon = primaryWeaponLibrary is null ? null :
                        ReadTexture(MirProfile.Mir3, primaryWeaponLibrary, weaponOffset + frameIndex);
                    GraphicsTexture? primaryWeaponOverlay = primaryWeapon is null ? null :
                        ReadOverlay(MirProfile.Mir3, primaryWeaponLibrary!, weaponOffset + frameIndex);
                    GraphicsTexture? secondaryWeapon = secondaryWeaponLibrary is null ? null :
                        ReadTexture(MirProfile.Mir3, secondaryWeaponLibrary, weaponOffset + frameIndex);
                    GraphicsTexture? secondaryWeaponOverlay = secondaryWeapon is null ? null :
                        ReadOverlay(MirProfile.Mir3, secondaryWeaponLibrary!, weaponOffset + frameIndex);
                    combatFrames.Add((style, (MapDirection)direction, frame), CreateMir3Frame((MapDirection)direction,
                        body, bodyOverlay, hair, hairOverlay, primaryWeapon, primaryWeaponOverlay,
                        secondaryWeapon, secondaryWeaponOverlay, appearance));
                }
        return new(group, frames, true, combatFrames, armourEffect);
    }

    /// <summary>
    /// Returns null when the armour image has no effect; otherwise reads eight directions of frames
    /// from "EquipEffect-Part" into one flat array.
    /// </summary>
    private CharacterArmourEffectAnimation? BuildMir3ArmourEffect(int armourImage)
    {
        if (Mir3ArmourEffectPresentation.Select(armourImage) is not { } effect) return null;
        var textures = new GraphicsTexture?[8 * effect.FrameCount];
        for (int direction = 0; direction < 8; direction++)
            for (int frame = 0; frame < effect.FrameCount; frame++)
                textures[direction * effect.FrameCount + frame] = ReadTexture(
                    MirProfile.Mir3, "EquipEffect-Part",
                    effect.GetImageIndex((MapDirection)direction, frame));
        return new(effect, textures);
    }

    /// <summary>
    /// Mining only needs Standing and Attack; every other build walks all values of the action
    /// enum.
    /// </summary>
    private static CharacterSpriteAction[] GetActions(bool mining) =>
        mining ?
            [CharacterSpriteAction.Standing, CharacterSpriteAction.Attack] :
            Enum.GetValues<CharacterSpriteAction>();

    /// <summary>
    /// Returns a cached texture, null for a key already known to fail, or loads and caches the
    /// image; every failure path records the key so it is not retried until
    /// RefreshRecoverableFailures.
    /// </summary>
    private GraphicsTexture? ReadTexture(MirProfile profile, string libraryName, int imageIndex)
    {
        TextureKey key = new(profile, libraryName, imageIndex);
        if (_textures.TryGetValue(key, out GraphicsTexture? texture)) return texture;
        if (_missingTextures.Contains(key)) return null;

        if (!TryGetLibrary(profile, libraryName, out RuntimeImageLibrary? library))
        {
            _missingTextures.Add(key);
            return null;
        }

        RuntimeImage image;
        bool found;
        // Only exceptions that PresentationAssetRecovery treats as recoverable are caught and
        // reported; any other exception propagates to the caller.
        try
        {
            found = library!.TryRead(imageIndex, out image);
        }
        catch (Exception exception) when (
            PresentationAssetRecovery.IsRecoverable(exception))
        {
            // The label pads the index to five digits, so index 42 in "Hum" reads "Mir2
            // Hum/00042".
            PresentationAssetRecovery.Demand(
                exception, $"{profile} {libraryName}/{imageIndex:D5}");
            _missingTextures.Add(key);
            return null;
        }

        // An index absent from an opened library is reported as missing and cached like a read
        // error.
        if (!found)
        {
            PresentationAssetRecovery.DemandMissing(
                $"{profile} {libraryName}/{imageIndex:D5}");
            _missingTextures.Add(key);
            return null;
        }

        // The texture is created from the full image and cached for every later frame that shares
        // the key.
        texture = _graphicsDevice.CreateTexture(image);
        _textures.Add(key, texture);
        return texture;
    }

    /// <summary>
    /// Returns a texture built only from the image's overlay data, or null; it has its own caches,
    /// so the base image is read again the first time each overlay key is requested.
    /// </summary>
    private GraphicsTexture? ReadOverlay(MirProfile profile, string libraryName, int imageIndex)
    {
        TextureKey key = new(profile, libraryName, imageIndex);
        if (_overlays.TryGetValue(key, out GraphicsTexture? texture)) return texture;
        if (_missingOverlays.Contains(key)) return null;

        if (!TryGetLibrary(profile, libraryName, out RuntimeImageLibrary? library))
        {
            _missingOverlays.Add(key);
            return null;
        }
        RuntimeImage image;
        try
        {
            // An index absent from the library is recorded as missing without a report, unlike the
            // same case in ReadTexture.
            if (!library!.TryRead(imageIndex, out image))
            {
                _missingOverlays.Add(key);
                return null;
            }
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            PresentationAssetRecovery.Demand(
                exception, $"{profile} {libraryName}/{imageIndex:D5} overlay");
            _missingOverlays.Add(key);
            return null;
        }

        // Images with no overlay data are normal for many frames, so they are cached as missing
        // without being reported.
        if (image.OverlayData.IsEmpty)
        {
            _missingOverlays.Add(key);
            return null;
        }
        // The overlay texture keeps the base image's size and X and Y placement so it lines up
        // exactly over the base layer.
        texture = _graphicsDevice.CreateTexture(new RuntimeImage(image.Width, image.Height,
            image.OverlayData) { X = image.X, Y = image.Y });
        _overlays.Add(key, texture);
        return texture;
    }

    /// <summary>
    /// Returns true with a cached or newly opened library; a missing file or recoverable open error
    /// is reported and returns false without caching the failure here.
    /// </summary>
    private bool TryGetLibrary(MirProfile profile, string libraryName, out RuntimeImageLibrary? library)
    {
        LibraryKey key = new(profile, libraryName);
        if (_libraries.TryGetValue(key, out library)) return true;
        string path = GetLibraryPath(profile, libraryName);
        // Checking existence first reports a missing file by path instead of going through an
        // exception.
        if (!File.Exists(path))
        {
            PresentationAssetRecovery.DemandMissing(path);
            library = null;
            return false;
        }
        try
        {
            library = RuntimeImageLibrary.Open(path);
        }
        catch (Exception exception) when (
            PresentationAssetRecovery.IsRecoverable(exception))
        {
            PresentationAssetRecovery.Demand(exception, path);
            library = null;
            return false;
        }
        // Only successful opens are cached, which is what RefreshRecoverableFailures relies on
        // when it removes and reopens libraries.
        _libraries.Add(key, library);
        return true;
    }

    /// <summary>
    /// Groups armour shapes by eleven: the quotient picks an extension library and the remainder
    /// becomes the block stride inside it.
    /// </summary>
    private (string BodyName, int BodyStride) SelectMir3BodyLibrary(CharacterAppearance appearance)
    {
        string genderPrefix = appearance.Gender == CharacterGender.Male ? "M-" : "WM-";
        bool assassin = appearance.Class == CharacterClass.Assassin;
        string baseName = genderPrefix + (assassin ? "HumA" : "Hum");
        // Shape 24 gives 24 / 11 = 2, choosing the Ex2 library, with stride 24 % 11 = 2.
        int extension = appearance.ArmourShape / 11;
        string? extended = assassin ? extension switch
        {
            0 => baseName,
            1 => genderPrefix + "HumAEx1",
            2 => genderPrefix + "HumAEx2",
            3 => genderPrefix + "HumAEx3",
            _ => null
        } : extension switch
        {
            0 => baseName,
            1 => genderPrefix + "HumEx1",
            2 => genderPrefix + "HumEx2",
            3 => genderPrefix + "HumEx3",
            4 => genderPrefix + "HumEx4",
            10 => genderPrefix + "HumEx10",
            11 => genderPrefix + "HumEx11",
            12 => genderPrefix + "HumEx12",
            _ => null
        };
        // A quotient with no listed library falls back to the base library with stride 0, so the
        // first armour block is drawn.
        if (extended is not { } name) return (baseName, 0);

        return (name, appearance.ArmourShape % 11);
    }

    /// <summary>
    /// Returns no libraries for a negative shape; otherwise the shape divided by ten picks a
    /// library, with the 110 and higher groups limited to assassins.
    /// </summary>
    private (string? PrimaryName, string? SecondaryName) SelectMir3WeaponLibraries(
        CharacterAppearance appearance)
    {
        if (appearance.WeaponShape < 0) return (null, null);
        string genderPrefix = appearance.Gender == CharacterGender.Male ? "M-" : "WM-";
        // Shape 1205 gives 120, which for an assassin picks "WeaponADL1" with a matching
        // "WeaponADR1" second library, and for any other class no library at all.
        int weaponExtension = appearance.WeaponShape / 10;
        string? primaryName = weaponExtension switch
        {
            0 => genderPrefix + "Weapon1",
            1 => genderPrefix + "Weapon2",
            2 => genderPrefix + "Weapon3",
            3 => genderPrefix + "Weapon4",
            4 => genderPrefix + "Weapon5",
            5 => genderPrefix + "Weapon6",
            6 => genderPrefix + "Weapon7",
            10 => genderPrefix + "Weapon10",
            11 => genderPrefix + "Weapon11",
            12 => genderPrefix + "Weapon12",
            13 => genderPrefix + "Weapon13",
            14 => genderPrefix + "Weapon14",
            15 => genderPrefix + "Weapon15",
            16 => genderPrefix + "Weapon16",
            110 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponAOH1",
            111 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponAOH2",
            112 or 113 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponAOH3",
            114 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponAOH4",
            115 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponAOH5",
            116 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponAOH6",
            120 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponADL1",
            122 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponADL2",
            126 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponADL6",
            _ => null
        };
        // Only the three paired assassin groups have a second weapon library; all other shapes
        // return null here.
        string? secondaryName = weaponExtension switch
        {
            120 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponADR1",
            122 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponADR2",
            126 when appearance.Class == CharacterClass.Assassin =>
                genderPrefix + "WeaponADR6",
            _ => null
        };
        return (primaryName, secondaryName);
    }

    /// <summary>
    /// Library files live in the profile's library directory under the data directory, named after
    /// the library with a ".maim" extension.
    /// </summary>
    private string GetLibraryPath(MirProfile profile, string libraryName) =>
        Path.Combine(MapAssetPaths.GetLibraryDirectory(_dataDirectory, profile),
            libraryName + ".maim");

    /// <summary>
    /// Releases all owned textures, overlays and libraries; the dictionaries are not cleared.
    /// </summary>
    public void Dispose()
    {
        foreach (GraphicsTexture texture in _textures.Values) texture.Dispose();
        foreach (GraphicsTexture texture in _overlays.Values) texture.Dispose();
        foreach (RuntimeImageLibrary library in _libraries.Values) library.Dispose();
    }

    /// <summary>
    /// Wraps each present texture in a component and places the weapon slots by class and facing;
    /// body and weapon layers use the dithered shadow fill and hair does not.
    /// </summary>
    private static CharacterSpriteFrame CreateMir2Frame(bool assassin, MapDirection direction,
        GraphicsTexture? body, GraphicsTexture? hair,
        GraphicsTexture? primaryWeapon, GraphicsTexture? secondaryWeapon)
    {
        CharacterSpriteComponent? bodyComponent = body is null ? null :
            new(body, null, 0, TextureEffect.DitheredShadowFill);
        CharacterSpriteComponent? hairComponent = hair is null ? null :
            new(hair, null, 0, TextureEffect.None);
        CharacterSpriteComponent? primaryComponent = primaryWeapon is null ? null :
            new(primaryWeapon, null, 0, TextureEffect.DitheredShadowFill);
        CharacterSpriteComponent? secondaryComponent = secondaryWeapon is null ? null :
            new(secondaryWeapon, null, 0, TextureEffect.DitheredShadowFill);
        // Assassin frames keep both weapons in the slots after hair for every direction.
        if (assassin)
            return new CharacterSpriteFrame(null, null, bodyComponent, hairComponent,
                primaryComponent, secondaryComponent, null, null);
        // For directions not in IsBehindDirection, the primary weapon stays in the slot after
        // hair.
        if (!IsBehindDirection(direction))
            return new CharacterSpriteFrame(null, null, bodyComponent, hairComponent,
                primaryComponent, null, null, null);
        // For the directions in IsBehindDirection, the primary weapon moves to the first slot
        // ahead of body and hair, and any second weapon is dropped.
        return new CharacterSpriteFrame(primaryComponent, null, bodyComponent, hairComponent,
            null, null, null, null);
    }

    /// <summary>
    /// Builds Mir3 frames with each layer tinted by its appearance colour through its overlay
    /// texture; no layer uses a texture effect.
    /// </summary>
    private static CharacterSpriteFrame CreateMir3Frame(MapDirection direction,
        GraphicsTexture? body, GraphicsTexture? bodyOverlay,
        GraphicsTexture? hair, GraphicsTexture? hairOverlay,
        GraphicsTexture? primaryWeapon, GraphicsTexture? primaryWeaponOverlay,
        GraphicsTexture? secondaryWeapon, GraphicsTexture? secondaryWeaponOverlay,
        CharacterAppearance appearance)
    {
        CharacterSpriteComponent? bodyComponent = body is null ? null :
            new(body, bodyOverlay, appearance.ArmourColour, TextureEffect.None);
        // A hair colour of 0 is passed as -1 instead, so zero is never passed through as a hair
        // colour.
        CharacterSpriteComponent? hairComponent = hair is null ? null :
            new(hair, hairOverlay, appearance.HairColour == 0 ? -1 : appearance.HairColour,
                TextureEffect.None);
        CharacterSpriteComponent? primaryComponent = primaryWeapon is null ? null :
            new(primaryWeapon, primaryWeaponOverlay, appearance.WeaponColour, TextureEffect.None);
        CharacterSpriteComponent? secondaryComponent = secondaryWeapon is null ? null :
            new(secondaryWeapon, secondaryWeaponOverlay, appearance.WeaponColour, TextureEffect.None);
        // Outside IsBehindDirection the second weapon takes the second slot ahead of body and the
        // primary weapon sits after hair; in those directions the two swap sides.
        if (!IsBehindDirection(direction))
            return new CharacterSpriteFrame(null, secondaryComponent,
                bodyComponent, hairComponent, primaryComponent, null, null, null);
        return new CharacterSpriteFrame(primaryComponent, null,
            bodyComponent, hairComponent, null, secondaryComponent, null, null);
    }

    /// <summary>
    /// Exactly four directions count as behind and drive the weapon slot swaps in both frame
    /// builders.
    /// </summary>
    private static bool IsBehindDirection(MapDirection direction) =>
        direction is MapDirection.Up or MapDirection.DownLeft or MapDirection.Left or
            MapDirection.UpLeft;

    /// <summary>
    /// Gives the offset of a Mir2 frame within one body, hair or weapon block; directions are eight
    /// images apart except for CombatStance and Harvest.
    /// </summary>
    private static int GetMir2SourceIndex(bool assassin, CharacterSpriteAction action,
        int direction, int frame)
    {
        // Dead always shows the fourth die image and Revive plays the die images backwards, so
        // Revive frame 1 reads image 2.
        int actionFrame = action == CharacterSpriteAction.Dead ? 3 :
            action == CharacterSpriteAction.Revive ? 3 - frame : frame;
        int actionStart = action switch
        {
            CharacterSpriteAction.Standing => 0,
            CharacterSpriteAction.CombatStance => 192,
            CharacterSpriteAction.Walking => 64,
            CharacterSpriteAction.Running => 128,
            CharacterSpriteAction.CreepStanding => 0,
            CharacterSpriteAction.CreepWalking => assassin ? 664 : 64,
            CharacterSpriteAction.Harvest => 456,
            CharacterSpriteAction.Attack => Mir2AttackStyle1Start,
            CharacterSpriteAction.HeavyAttack => assassin ? 264 : 328,
            CharacterSpriteAction.DoubleSlashSecondAttack => 600,
            CharacterSpriteAction.Magic => 392,
            CharacterSpriteAction.Struck => 472,
            CharacterSpriteAction.Die or CharacterSpriteAction.Dead or
                CharacterSpriteAction.Revive => 536,
            CharacterSpriteAction.MountedStanding => 600,
            CharacterSpriteAction.MountedWalking => 664,
            CharacterSpriteAction.MountedRunning => 728,
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
        // Walking direction 3 frame 2 reads 64 + 3 * 8 + 2 = 90, while CombatStance direction 3
        // frame 0 reads 192 + 3 = 195.
        int directionStride = action switch
        {
            CharacterSpriteAction.CombatStance => 1,
            CharacterSpriteAction.Harvest => 2,
            _ => 8
        };
        return actionStart + direction * directionStride + actionFrame;
    }

    /// <summary>
    /// Mount images use eight per direction starting at 0, 64 and 128 for standing, walking and
    /// running; any other action throws.
    /// </summary>
    private static int GetMir2MountSourceIndex(CharacterSpriteAction action,
        int direction, int frame) => action switch
        {
            CharacterSpriteAction.MountedStanding => direction * 8 + frame,
            CharacterSpriteAction.MountedWalking => 64 + direction * 8 + frame,
            CharacterSpriteAction.MountedRunning => 128 + direction * 8 + frame,
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };

    /// <summary>
    /// Gives the Mir3 frame offset with ten images per direction; Dead and Revive derive their
    /// frames from the group's Die frame count.
    /// </summary>
    private static int GetMir3DrawFrame(CharacterAppearance appearance,
        CharacterSpriteGroup group, CharacterSpriteAction action, int direction, int frame)
    {
        int dieFrames = CharacterSpriteLayout.GetFrameCount(
            group, CharacterSpriteAction.Die);
        // With a Die count of 10, Dead shows frame 9 and Revive frame 2 shows 7.
        int actionFrame = action switch
        {
            CharacterSpriteAction.Dead => dieFrames - 1,
            CharacterSpriteAction.Revive => dieFrames - 1 - frame,
            _ => frame
        };
        int actionStart = action switch
        {
            CharacterSpriteAction.Standing => 0,
            CharacterSpriteAction.CombatStance => 400,
            CharacterSpriteAction.Walking => 80,
            CharacterSpriteAction.Running => 160,
            CharacterSpriteAction.CreepStanding => appearance.Class == CharacterClass.Assassin ?
                1680 : 0,
            CharacterSpriteAction.CreepWalking => appearance.Class == CharacterClass.Assassin ?
                1760 : 80,
            CharacterSpriteAction.Harvest => 480,
            CharacterSpriteAction.Attack => GetMir3AttackStart(appearance),
            CharacterSpriteAction.HeavyAttack => GetMir3AttackStart(appearance),
            CharacterSpriteAction.Magic => GetMir3AttackStart(appearance),
            CharacterSpriteAction.Struck => 1840,
            CharacterSpriteAction.Die or CharacterSpriteAction.Dead or
                CharacterSpriteAction.Revive => 1920,
            CharacterSpriteAction.MountedStanding => 2240,
            CharacterSpriteAction.MountedWalking => 2320,
            CharacterSpriteAction.MountedRunning => 2400,
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
        // Walking direction 2 frame 3 gives 80 + 20 + 3 = 103 before any body shift or block
        // offset.
        return actionStart + direction * 10 + actionFrame;
    }

    /// <summary>
    /// Mir2 uses the effect for every non-assassin; Mir3 uses it whenever the attack start equals
    /// Mir3Combat3Start; any other profile throws.
    /// </summary>
    internal static bool UsesElementalAttackEffect(CharacterAppearance appearance) =>
        appearance.Profile switch
        {
            MirProfile.Mir2 => appearance.Class != CharacterClass.Assassin,
            MirProfile.Mir3 => GetMir3AttackStart(appearance) == Mir3Combat3Start,
            _ => throw new ArgumentOutOfRangeException(nameof(appearance))
        };

    /// <summary>
    /// Assassin weapon shapes of 1200 and above start at 1360, 1100 to 1199 at 800, and lower
    /// shapes at the default.
    /// </summary>
    private static int GetMir3AttackStart(CharacterAppearance appearance)
    {
        if (appearance.Class != CharacterClass.Assassin) return Mir3Combat3Start;
        return appearance.WeaponShape >= 1200 ? 1360 :
            appearance.WeaponShape >= 1100 ? 800 : Mir3Combat3Start;
    }

    /// <summary>
    /// Assassin body images sit away from the shared draw frame positions, so this shift is added
    /// to the body index only; other classes get 0.
    /// </summary>
    private static int GetMir3BodyShift(CharacterAppearance appearance,
        CharacterSpriteAction action)
    {
        if (appearance.Class != CharacterClass.Assassin) return 0;
        if (action is CharacterSpriteAction.MountedStanding or CharacterSpriteAction.MountedWalking or
            CharacterSpriteAction.MountedRunning)
            return 80;
        // Arm order matters: the 1200 check comes before the 1100 check, so an assassin Struck
        // frame lands at 1840 - 640 = 1200 and attacks below weapon shape 1100 get no shift.
        return action switch
        {
            CharacterSpriteAction.CombatStance or CharacterSpriteAction.Harvest => 160,
            CharacterSpriteAction.Walking or CharacterSpriteAction.Running => 1600,
            CharacterSpriteAction.CreepStanding or CharacterSpriteAction.CreepWalking => 240,
            CharacterSpriteAction.Attack or CharacterSpriteAction.HeavyAttack or
                CharacterSpriteAction.Magic when appearance.WeaponShape >= 1200 => -400,
            CharacterSpriteAction.Attack or CharacterSpriteAction.HeavyAttack or
                CharacterSpriteAction.Magic
                when appearance.WeaponShape >= 1100 => 80,
            CharacterSpriteAction.Struck => -640,
            CharacterSpriteAction.Die or CharacterSpriteAction.Dead or
                CharacterSpriteAction.Revive => -400,
            _ => 0
        };
    }

    /// <summary>
    /// Shifts assassin body indexes per combat style; for style 9 the body reads 960 below the
    /// shared frame index while hair and weapons do not move.
    /// </summary>
    private static int GetMir3CombatBodyShift(CharacterAppearance appearance, int style)
    {
        if (appearance.Class != CharacterClass.Assassin) return 0;
        return style switch
        {
            4 => 80,
            5 => 400,
            9 => -960,
            10 => -480,
            11 or 12 or 13 => -400,
            _ => 0
        };
    }

    /// <summary>
    /// Identifies an opened library; RefreshRecoverableFailures builds these from texture keys by
    /// dropping the image index.
    /// </summary>
    private readonly record struct LibraryKey(MirProfile Profile, string Name);
    /// <summary>
    /// Identifies one image for both the texture and overlay caches; record struct equality
    /// compares all three parts.
    /// </summary>
    private readonly record struct TextureKey(MirProfile Profile, string Library, int ImageIndex);
}
