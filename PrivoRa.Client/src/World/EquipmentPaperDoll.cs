/*
 * Draws a character paper doll by stacking images onto one origin: an optional animated armour
 * aura, back hair, the base body, armour, weapon, and then either the helmet or the front hair. A
 * per-profile presentation record, built from the appearance, supplies library names, image
 * indexes and the origin offset. The three libraries are opened together, and textures are cached
 * per index in dictionaries that live only as long as those libraries. A recoverable load or draw
 * fault disposes everything and records the installed patch revision, and Draw reloads only after
 * a newer revision appears.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Color4 = Vortice.Mathematics.Color4;

namespace PrivoRa.Client.World;

/// <summary>Renders a character from the profile-specific interface doll without inventing hidden image indexes.</summary>
internal sealed class EquipmentPaperDoll : IDisposable
{
    public static readonly SizeF PreviewSize = new(PreviewWidth, PreviewHeight);
    internal const float PreviewWidth = 295F;
    internal const float PreviewHeight = 365F;
    /// <summary>
    /// Mir2 indexes are computed, not listed: the base is 100 plus the gender byte, and the hair is
    /// 440 plus Hair, plus 40 for females, so female Hair 2 gives 440 + 2 + 40 = 482.
    /// </summary>
    private const int Mir2MaleBaseIndex = 100;
    private const int Mir2MaleHairIndex = 440;
    private const int Mir2FemaleHairOffset = 40;
    private const float Mir2OriginX = 16F;
    private const float Mir2OriginY = -58F;
    private const float Mir3AnchorX = 128F;
    private const float Mir3AnchorY = 213F;

    /// <summary>
    /// A null HairIndex or BackHairIndex skips that hair layer. UsesSharedInterfaceBase takes the
    /// body from the shared ProgUse library instead of CharacterLibrary, and UsesHairOverlay draws
    /// only the tinted overlay of the hair image.
    /// </summary>
    private sealed record ProfilePresentation(
        string CharacterLibrary,
        string EquipmentLibrary,
        int BaseIndex,
        int? HairIndex,
        int? BackHairIndex,
        bool UsesSharedInterfaceBase,
        bool UsesHairOverlay,
        float OriginX,
        float OriginY,
        string ArmourEffectLibrary,
        Func<ItemDefinition, PaperDollArmourEffectPresentation?> SelectArmourEffect);

    /// <summary>
    /// Pairs an image's main texture with an optional texture built from its overlay data, which
    /// Draw tints with an item colour. Disposing it releases both.
    /// </summary>
    private sealed class DisplayTexture : IDisposable
    {
        public DisplayTexture(GraphicsTexture main, GraphicsTexture? overlay)
        {
            Main = main;
            Overlay = overlay;
        }

        public GraphicsTexture Main { get; }
        public GraphicsTexture? Overlay { get; }

        public void Dispose()
        {
            Overlay?.Dispose();
            Main.Dispose();
        }
    }

    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    private CharacterAppearance _appearance;
    /// <summary>
    /// This may be the same object as _characterLibrary when the profile has no shared base, so
    /// every disposal checks ReferenceEquals first to avoid disposing one library twice.
    /// </summary>
    private RuntimeImageLibrary? _baseLibrary;
    private RuntimeImageLibrary? _characterLibrary;
    private RuntimeImageLibrary? _equipmentLibrary;
    private ProfilePresentation _presentation;
    private readonly MagicTextureCache _armourEffects;
    private readonly string _armourEffectLibraryPath;
    private readonly Dictionary<int, DisplayTexture> _baseTextures = new();
    private readonly Dictionary<int, DisplayTexture> _characterTextures = new();
    private readonly Dictionary<int, DisplayTexture> _equipmentTextures = new();
    /// <summary>
    /// -1 means no recorded fault. Draw skips reloading while this is at or above
    /// PatchClient.InstalledRevision.
    /// </summary>
    private long _failureRevision = -1;

    public EquipmentPaperDoll(GraphicsDevice graphicsDevice, string dataDirectory,
        CharacterAppearance appearance)
    {
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
        _appearance = appearance;
        // The presentation must be chosen before the effect path and LoadLibraries, which both
        // read it. UpdateHair changes only the hair fields, so the profile and this path stay
        // valid.
        _presentation = SelectPresentation(appearance);
        _armourEffectLibraryPath = Path.Combine(
            MapAssetPaths.GetLibraryDirectory(dataDirectory, appearance.Profile),
            _presentation.ArmourEffectLibrary);
        LoadLibraries();
        _armourEffects = new MagicTextureCache(graphicsDevice.CreateTexture, null, null);
    }

    /// <summary>Applies the observed Heroclient hair selector before the next doll draw.</summary>
    public void UpdateHair(int hair, int colour)
    {
        // Unchanged hair returns early, which avoids disposing and reopening every library.
        if (_appearance.Hair == hair && _appearance.HairColour == colour)
            return;
        // Cached textures are keyed only by index, so they must be dropped together with the old
        // libraries before a new presentation changes the hair indexes.
        ResetLibraries();
        _appearance = _appearance with { Hair = hair, HairColour = colour };
        _presentation = SelectPresentation(_appearance);
        LoadLibraries();
    }
    private void LoadLibraries()
    {
        // The revision is read before opening, so a fault records the revision that was installed
        // when this attempt began.
        long loadRevision = PatchClient.InstalledRevision;
        string directory = MapAssetPaths.GetLibraryDirectory(
            _dataDirectory, _appearance.Profile);
        RuntimeImageLibrary? character = null, equipment = null, imageBase = null;
        try
        {
            character = OpenNumericLibrary(Path.Combine(directory, _presentation.CharacterLibrary));
            equipment = OpenNumericLibrary(Path.Combine(directory, _presentation.EquipmentLibrary));
            imageBase = _presentation.UsesSharedInterfaceBase
                ? OpenNumericLibrary(MapAssetPaths.GetSharedLibraryPath(_dataDirectory,
                    MirImageLibraries.GetFileName(MirImageLibrary.ProgUse)))
                : character;
            // The fields are set only after all three opens succeed, so a partial load never
            // becomes visible and they stay null on failure.
            _baseLibrary = imageBase;
            _equipmentLibrary = equipment;
            _characterLibrary = character;
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            // When the base is the character library, disposing it here and again below would
            // release the same object twice.
            if (!ReferenceEquals(imageBase, character))
                imageBase?.Dispose();
            equipment?.Dispose();
            character?.Dispose();
            _failureRevision = loadRevision;
            PresentationAssetRecovery.Demand(exception,
                $"{_appearance.Profile} equipment display libraries");
        }
        catch
        {
            if (!ReferenceEquals(imageBase, character))
                imageBase?.Dispose();
            equipment?.Dispose();
            character?.Dispose();
            throw;
        }
    }

    public void Draw(UiViewport viewport, RectangleF bounds, IEquipmentView inventory)
    {
        // The libraries are null after a failed load or a reset; one reload attempt is made when a
        // newer revision permits it.
        if (_baseLibrary is null || _characterLibrary is null || _equipmentLibrary is null)
        {
            // A recoverable library fault is retried only after a newer patch revision is installed.
            if (_failureRevision >= PatchClient.InstalledRevision)
                return;
            LoadLibraries();
            if (_baseLibrary is null || _characterLibrary is null || _equipmentLibrary is null)
                return;
        }

        long drawRevision = PatchClient.InstalledRevision;
        try
        {
            // Later draws cover earlier ones. A helmet suppresses both hair layers, and back hair
            // goes behind the body.
            PointF origin = GetOrigin(bounds);
            DrawArmourEffect(viewport, origin, inventory);
            bool hasAccessory = inventory.TryGetEquipment(EquipmentSlot.Helmet, out var accessory);
            if (!hasAccessory && _presentation.BackHairIndex is { } backHairIndex &&
                _appearance.Hair > 0)
            {
                DrawHair(backHairIndex, viewport, origin);
            }

            Draw(GetBaseTexture(_presentation.BaseIndex), viewport, origin);
            DrawEquipped(EquipmentSlot.Armour, viewport, origin, inventory);
            DrawEquipped(EquipmentSlot.Weapon, viewport, origin, inventory);
            if (hasAccessory)
            {
                DrawEquipment(accessory, viewport, origin, inventory);
            }
            else if (_presentation.HairIndex is { } hairIndex && _appearance.Hair > 0)
            {
                DrawHair(hairIndex, viewport, origin);
            }
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            // Resetting nulls the libraries, so the next Draw takes the revision-gated reload path
            // above.
            ResetLibraries();
            _failureRevision = drawRevision;
            PresentationAssetRecovery.Demand(exception,
                $"{_appearance.Profile} equipment display image");
        }
    }

    public void Dispose()
    {
        _armourEffects.Dispose();
        ResetLibraries();
    }

    private void DrawArmourEffect(UiViewport viewport, PointF origin,
        IEquipmentView inventory)
    {
        // The aura is presentation-only: it never changes the equipment mask or requires an item slot.
        _armourEffects.CompleteLoads(maximumFrames: 4, budget: TimeSpan.FromMilliseconds(2));
        if (!inventory.TryGetEquipment(EquipmentSlot.Armour, out var armour) ||
            _presentation.SelectArmourEffect(inventory.GetDefinition(
                armour.ItemDefinitionId)) is not { } effect)
        {
            return;
        }

        // Every frame of the effect is requested so all of them are queued. A frame not yet loaded
        // returns null, which the check below tolerates by skipping the aura for that draw.
        for (int offset = 0; offset < effect.FrameCount; offset++)
        {
            _armourEffects.GetFrame(_armourEffectLibraryPath,
                effect.StartIndex + offset, false);
        }

        // Converts the timestamp to milliseconds and then to 100 ms units; 2.5 s of timestamp
        // gives 25, which GetImageIndex maps to a frame.
        long ticks = (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency / 100.0);
        var texture = _armourEffects.GetFrame(_armourEffectLibraryPath,
            effect.GetImageIndex(ticks), false);
        if (texture is null)
            return;

        // The aura is blended additively at the effect's opacity and placed by the frame's own X/Y
        // offset from the origin.
        _graphicsDevice.DrawTexture(texture,
            new RectangleF(origin.X + texture.X, origin.Y + texture.Y,
                texture.Width, texture.Height),
            viewport, TextureBlend.Additive, effect.Opacity);
    }

    private void ResetLibraries()
    {
        // Textures are disposed before their libraries, then every cache and library field is
        // cleared.
        foreach (var texture in _baseTextures.Values) texture.Dispose();
        foreach (var texture in _characterTextures.Values) texture.Dispose();
        foreach (var texture in _equipmentTextures.Values) texture.Dispose();
        _baseTextures.Clear();
        _characterTextures.Clear();
        _equipmentTextures.Clear();
        _equipmentLibrary?.Dispose();
        if (!ReferenceEquals(_baseLibrary, _characterLibrary))
            _baseLibrary?.Dispose();
        _characterLibrary?.Dispose();
        _baseLibrary = null;
        _equipmentLibrary = null;
        _characterLibrary = null;
    }

    private void DrawEquipped(EquipmentSlot slot, UiViewport viewport, PointF origin,
        IEquipmentView inventory)
    {
        if (inventory.TryGetEquipment(slot, out var item))
            DrawEquipment(item, viewport, origin, inventory);
    }

    private void DrawEquipment(EquipmentItemSnapshot item, UiViewport viewport, PointF origin,
        IEquipmentView inventory)
    {
        var definition = inventory.GetDefinition(item.ItemDefinitionId);
        Draw(GetEquipmentTexture(definition.IconIndex), viewport, origin,
            item.Colour);
    }

    /// <summary>
    /// The image's X/Y offsets are added to the origin. Colour 0 means untinted; otherwise the
    /// overlay is tinted with the ARGB value, so 0x80FF0000 gives red at alpha 128/255, about 0.50.
    /// </summary>
    private void Draw(DisplayTexture texture, UiViewport viewport, PointF origin, int colour = 0)
    {
        var destination = new RectangleF(origin.X + texture.Main.X,
            origin.Y + texture.Main.Y, texture.Main.Width, texture.Main.Height);
        _graphicsDevice.DrawTexture(texture.Main, destination, viewport);
        if (colour != 0 && texture.Overlay is { } overlay)
        {
            var tint = Color.FromArgb(colour);
            _graphicsDevice.DrawTintedTexture(overlay, destination, viewport, TextureBlend.Alpha,
                new Color4(tint.R / 255F, tint.G / 255F, tint.B / 255F, tint.A / 255F));
        }
    }

    private void DrawHair(int index, UiViewport viewport, PointF origin)
    {
        DisplayTexture hair = GetCharacterTexture(index);
        // Profiles without hair overlays draw the hair image untinted like any other layer.
        if (!_presentation.UsesHairOverlay)
        {
            Draw(hair, viewport, origin);
            return;
        }

        // In overlay mode only the overlay is drawn. A missing overlay throws instead of silently
        // drawing no hair.
        GraphicsTexture overlay = hair.Overlay ?? throw new InvalidDataException(
            $"Required equipment-display hair overlay {index} is missing.");
        // HairColour 0 selects white, which leaves the overlay's own colours unchanged.
        var colour = _appearance.HairColour == 0
            ? Color.White
            : Color.FromArgb(_appearance.HairColour);
        var destination = new RectangleF(origin.X + overlay.X,
            origin.Y + overlay.Y, overlay.Width, overlay.Height);
        _graphicsDevice.DrawTintedTexture(overlay, destination, viewport, TextureBlend.Alpha,
            new Color4(colour.R / 255F, colour.G / 255F, colour.B / 255F, colour.A / 255F));
    }

    /// <summary>
    /// Mir2 offsets the bounds by (16, -58) and Mir3 by (128, 213); each image's own offset is then
    /// added to this point.
    /// </summary>
    private PointF GetOrigin(RectangleF bounds) => new(
        bounds.Left + _presentation.OriginX,
        bounds.Top + _presentation.OriginY);

    /// <summary>
    /// These helpers are called only from the Draw try block after the null checks there, which is
    /// why the library fields are dereferenced with !.
    /// </summary>
    private DisplayTexture GetBaseTexture(int index) =>
        GetTexture(_baseLibrary!, _baseTextures, index);
    private DisplayTexture GetCharacterTexture(int index) =>
        GetTexture(_characterLibrary!, _characterTextures, index);
    private DisplayTexture GetEquipmentTexture(int index) =>
        GetTexture(_equipmentLibrary!, _equipmentTextures, index);

    private DisplayTexture GetTexture(RuntimeImageLibrary library,
        IDictionary<int, DisplayTexture> textures, int index)
    {
        // A cache hit returns the existing texture; a miss reads and uploads the image once.
        if (textures.TryGetValue(index, out var texture))
            return texture;
        // A missing index throws InvalidDataException rather than drawing a substitute image.
        if (!library.TryRead(index, out var image))
            throw new InvalidDataException($"Required equipment-display image {index} is missing.");
        // The overlay texture reuses the main image's size and X/Y offset, so both layers share
        // one destination rectangle.
        texture = new DisplayTexture(_graphicsDevice.CreateTexture(image),
            image.OverlayData.IsEmpty
                ? null
                : _graphicsDevice.CreateTexture(new RuntimeImage(
                    image.Width, image.Height, image.OverlayData)
                {
                    X = image.X,
                    Y = image.Y,
                }));
        textures.Add(index, texture);
        return texture;
    }

    private static RuntimeImageLibrary OpenNumericLibrary(string path)
    {
        var library = RuntimeImageLibrary.Open(path);
        // Only numeric-index libraries are accepted. A named one is disposed before throwing, so
        // the open handle is not left behind.
        if (!library.IsNamed)
            return library;
        library.Dispose();
        throw new InvalidDataException("Equipment-display libraries must use numeric indexes.");
    }

    /// <summary>
    /// Mir2 gets the shared body and plain hair, with the aura chosen from item shape and gender.
    /// Mir3 gets the body index equal to the gender byte, tinted hair overlays, and the aura chosen
    /// from the item icon index. Any other profile throws.
    /// </summary>
    private static ProfilePresentation SelectPresentation(CharacterAppearance appearance) =>
        appearance.Profile switch
        {
            MirProfile.Mir2 => new ProfilePresentation(
                MirImageLibraries.GetFileName(MirImageLibrary.PrgUse),
                MirImageLibraries.GetFileName(MirImageLibrary.StateItem),
                Mir2MaleBaseIndex + (byte)appearance.Gender,
                appearance.Hair == 0 ? null : Mir2MaleHairIndex + appearance.Hair +
                    (appearance.Gender == CharacterGender.Female
                        ? Mir2FemaleHairOffset : 0),
                null,
                true, false, Mir2OriginX, Mir2OriginY, "Prguse2.maim",
                item => PaperDollArmourEffectPresentation.SelectMir2(
                    item.Shape, appearance.Gender)),
            // Heroclient's Mir3 seat and class/gender hair rules are independent of the cosmetic slot.
            MirProfile.Mir3 => new ProfilePresentation(
                MirImageLibraries.GetFileName(MirImageLibrary.Equip),
                MirImageLibraries.GetFileName(MirImageLibrary.StateItem),
                (byte)appearance.Gender, GetMir3HairIndex(appearance),
                appearance.Class == CharacterClass.Wizard &&
                    appearance.Gender == CharacterGender.Female && appearance.Hair == 1
                        ? 1160 : null,
                false, true, Mir3AnchorX, Mir3AnchorY, "EquipEffect-UI.maim",
                item => PaperDollArmourEffectPresentation.SelectMir3(item.IconIndex)),
            _ => throw new ArgumentOutOfRangeException(nameof(appearance)),
        };

    /// <summary>
    /// Hair values start at 1 and 0 means none, so Hair n maps to base + n - 1. For a non-wizard
    /// male, Hair 3 gives 60 + 3 - 1 = 62, and a female wizard's Hair 1 gives 1120. Genders other
    /// than the two listed throw.
    /// </summary>
    private static int? GetMir3HairIndex(CharacterAppearance appearance)
    {
        if (appearance.Hair == 0) return null;
        int baseIndex = (appearance.Class, appearance.Gender) switch
        {
            (CharacterClass.Wizard, CharacterGender.Male) => 1100,
            (CharacterClass.Wizard, CharacterGender.Female) => 1120,
            (_, CharacterGender.Male) => 60,
            (_, CharacterGender.Female) => 80,
            _ => throw new ArgumentOutOfRangeException(nameof(appearance)),
        };
        return baseIndex + appearance.Hair - 1;
    }
}
