/*
 * Loads a fixed background theme, an atmosphere atlas, a selection icon atlas and music from asset
 * libraries at construction, then draws them each frame under the character selection interface.
 * Pointer, focus and activation input goes to one of three child surfaces. The delete/takeover
 * dialog takes it when open, then the character creation panel, then the selection panel. Keyboard
 * text, clipboard and composition input goes to a text input scope shared with the creation panel.
 * Portraits follow selection events from the panels. Arrange must run after any size or language
 * change because layout, viewport and portrait placement all derive from it.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

internal sealed class SelectScene : IDisposable
{
    /// <summary>
    /// Image 4 of the interface library, uploaded once. It is passed to SceneAtmosphere.Draw every
    /// frame and disposed with the scene.
    /// </summary>
    private readonly GraphicsTexture _atmosphereAtlas;
    private readonly AudioDevice _audioDevice;
    /// <summary>
    /// Shared with the creation panel, so the text editing calls forwarded near the end of this
    /// class act on that panel's name field.
    /// </summary>
    private readonly UiTextInputScope _textInput = new();
    private readonly CharacterPortraitCatalog _portraitCatalog;
    private readonly GraphicsTexture _selectionIcons;
    /// <summary>
    /// Not readonly because RebuildSelectionPanel disposes it and builds a replacement.
    /// </summary>
    private SelectionPanel _selectionPanel;
    private readonly CharacterCreationPanel _characterCreationPanel;
    private readonly DeleteCharacterDialog _deleteCharacterDialog;
    private InterfaceLanguage _language;
    /// <summary>
    /// Remembered so a rebuilt selection panel can be given the same status again.
    /// </summary>
    private SelectionStatus _status;
    private readonly Theme _selectedTheme;
    /// <summary>
    /// Starts empty, so the panel built in the constructor lists no characters until SetCharacters
    /// supplies them.
    /// </summary>
    private IReadOnlyList<SelectionCharacter> _characters = Array.Empty<SelectionCharacter>();
    /// <summary>
    /// Null whenever the selection panel has no selected character.
    /// </summary>
    private CharacterPortrait? _selectedPortrait;
    /// <summary>
    /// Set when creation opens and on each creation selection change. Cleared to null when creation
    /// closes.
    /// </summary>
    private CharacterPortrait? _creationPortrait;
    private BackgroundLayout _backgroundLayout;
    private CharacterPortraitPlacement _selectedPortraitPlacement;
    /// <summary>
    /// The delete and takeover confirmations share one dialog, and each keeps its own pending id.
    /// The id is recorded when the dialog opens and cleared on confirm or close.
    /// </summary>
    private long? _pendingDeleteCharacterId;
    private long? _pendingTakeoverCharacterId;
    /// <summary>
    /// Stopwatch timestamp used as time zero for animation frames, atmosphere and portraits. Show
    /// resets it, so those restart from their first frame.
    /// </summary>
    private long _started;

    /// <summary>
    /// The asset libraries are opened with using and closed when the constructor returns, so every
    /// image is turned into a texture before then. The panels must exist before
    /// SubscribeSelectionEvents and Arrange, because both touch them.
    /// </summary>
    public SelectScene(GraphicsDevice graphicsDevice, AudioDevice audioDevice, InterfaceLanguage language, Size clientSize, bool preserveAspectRatio)
    {
        _audioDevice = audioDevice;
        var dataRoot = ClientAssetPaths.DataDirectory;
        var audioPath = Path.Combine(ClientAssetPaths.SoundDirectory, "Shared", "Interface.maau");
        using var audioLibrary = RuntimeAudioLibrary.Open(audioPath);
        var interfacePath = MapAssetPaths.GetSharedLibraryPath(dataRoot, MirImageLibraries.GetFileName(MirImageLibrary.Interface));
        using var interfaceLibrary = RuntimeImageLibrary.Open(interfacePath);
        var iconsPath = MapAssetPaths.GetSharedLibraryPath(dataRoot, "Selection.Icons.maim");
        using var iconsLibrary = RuntimeImageLibrary.Open(iconsPath);
        // Icon atlas index 0 and interface image 4 are required. A missing one stops construction
        // with InvalidDataException.
        if (!iconsLibrary.TryRead(0, out var icons))
        {
            throw new InvalidDataException($"Required selection icon atlas is missing from {iconsPath}.");
        }
        if (!interfaceLibrary.TryRead(4, out var atmosphereAtlas))
        {
            throw new InvalidDataException($"Required atmosphere atlas is missing from {interfacePath}.");
        }

        _selectionIcons = graphicsDevice.CreateTexture(icons);
        _atmosphereAtlas = graphicsDevice.CreateTexture(atmosphereAtlas);
        _portraitCatalog = new CharacterPortraitCatalog(graphicsDevice, dataRoot);

        // Interface image 3 becomes the background. The animation list is empty, so Draw's
        // animation loop does nothing for this theme.
        _selectedTheme = LoadTheme(
            graphicsDevice,
            "Mir 3",
            interfaceLibrary,
            interfacePath,
            3,
            Array.Empty<AnimationDefinition>(),
            SceneAtmosphere.Mir3Selection(),
            new SelectionPanelPlacement(SelectionPanelSide.Right, 420, 506, 24, true),
            audioLibrary.Read("Mir3SelectionMusic"));
        _started = Stopwatch.GetTimestamp();
        _language = language;
        _selectionPanel = new SelectionPanel(graphicsDevice.Ui, language, _characters);
        _characterCreationPanel = new CharacterCreationPanel(graphicsDevice.Ui, language, _textInput);
        _deleteCharacterDialog = new DeleteCharacterDialog(graphicsDevice.Ui, language);
        SubscribeSelectionEvents();
        Arrange(clientSize, preserveAspectRatio);
    }

    public string ProfileName => _selectedTheme.Name;

    public string LanguageName => _selectionPanel.LanguageName;

    public InterfacePalette Palette => InterfacePalette.Ametrine;

    /// <summary>
    /// Sum over the three child surfaces.
    /// </summary>
    public long CacheRebuildCount => _selectionPanel.CacheRebuildCount + _characterCreationPanel.CacheRebuildCount + _deleteCharacterDialog.CacheRebuildCount;

    /// <summary>
    /// Assigned only in Arrange. It is the logical space all children are laid out and drawn in.
    /// </summary>
    public UiViewport Viewport { get; private set; }

    public SelectionCharacter? SelectedCharacter => _selectionPanel.SelectedCharacter;
    public bool CharacterCreationOpen => _characterCreationPanel.IsOpen;
    public bool DeleteConfirmationOpen => _deleteCharacterDialog.IsOpen;
    public bool HasTextInputFocus => _textInput.HasFocus;

    public string CharacterName => _characterCreationPanel.Name;

    public MirProfile CharacterProfile => _characterCreationPanel.Profile;

    public CharacterClass CharacterClass => _characterCreationPanel.Class;

    public CharacterGender CharacterGender => _characterCreationPanel.Gender;

    /// <summary>
    /// Converts each summary to a SelectionCharacter and rebuilds the panel. Without an explicit
    /// id, the current selection's id is carried over by RebuildSelectionPanel.
    /// </summary>
    public void SetCharacters(GraphicsDevice graphicsDevice, IReadOnlyList<CharacterSummary> characters, Size clientSize, bool preserveAspectRatio, long? selectedCharacterId = null)
    {
        _characters = characters.Select(SelectionCharacter.From).ToArray();
        RebuildSelectionPanel(graphicsDevice, clientSize, preserveAspectRatio, selectedCharacterId);
    }

    /// <summary>
    /// Resets the animation clock and rebuilds the selection panel so it picks up the new language.
    /// Then it starts the theme music.
    /// </summary>
    public void Show(GraphicsDevice graphicsDevice, InterfaceLanguage language, Size clientSize, bool preserveAspectRatio)
    {
        _started = Stopwatch.GetTimestamp();
        _language = language;
        RebuildSelectionPanel(graphicsDevice, clientSize, preserveAspectRatio);
        _audioDevice.PlayMusic(_selectedTheme.Music);
    }

    /// <summary>
    /// Draws back to front: background, additive animation frames, atmosphere, selected portrait,
    /// selection panel, then any overlay. The selected portrait is skipped while creation is open,
    /// because the creation overlay covers it.
    /// </summary>
    public void Draw(GraphicsDevice graphicsDevice, Size clientSize)
    {
        graphicsDevice.DrawBackground(_selectedTheme.Background, _backgroundLayout, clientSize);
        var elapsed = Stopwatch.GetElapsedTime(_started);
        foreach (var animation in _selectedTheme.Animations)
        {
            graphicsDevice.DrawBackgroundLayer(animation.GetFrame(elapsed), _backgroundLayout, animation.UseOffset, TextureBlend.Additive, clientSize, animation.OffsetX, animation.OffsetY);
        }

        SceneAtmosphere.Draw(graphicsDevice, _atmosphereAtlas, _selectedTheme.Atmosphere, Viewport, elapsed);
        if (_characterCreationPanel.IsOpen is false)
        {
            _selectedPortrait?.Draw(graphicsDevice, Viewport, _selectedPortraitPlacement, elapsed);
        }
        _selectionPanel.Draw(graphicsDevice, Palette);
        if (_characterCreationPanel.IsOpen)
        {
            // Dims everything drawn so far with 58% opaque black before the creation panel is
            // drawn on top.
            graphicsDevice.DrawSolid(Viewport.Bounds, Viewport.Scale.Factor, new Color4(0f, 0f, 0f, 0.58f));
            _characterCreationPanel.DrawBase(graphicsDevice, Palette);
            // The null-forgiving operator relies on OpenCharacterCreation having called
            // PresentCreationCharacter before IsOpen became true.
            _creationPortrait!.Draw(graphicsDevice, Viewport, GetCreationPortraitPlacement(), elapsed);
            _characterCreationPanel.DrawIcons(graphicsDevice, _selectionIcons, Viewport);
            _characterCreationPanel.DrawCaret(graphicsDevice, Palette);
            // Returning here means the delete dialog is never drawn while creation is open.
            return;
        }

        if (_deleteCharacterDialog.IsOpen)
        {
            _deleteCharacterDialog.Draw(graphicsDevice, Viewport, Palette);
        }
    }

    /// <summary>
    /// Each child updates its text for the new language. Arrange then recomputes every placement
    /// against the current viewport.
    /// </summary>
    public void SetLanguage(GraphicsDevice graphicsDevice, InterfaceLanguage language, Size clientSize, bool preserveAspectRatio)
    {
        _language = language;
        _selectionPanel.SetLanguage(graphicsDevice.Ui, language);
        _characterCreationPanel.SetLanguage(graphicsDevice.Ui, language);
        _deleteCharacterDialog.SetLanguage(graphicsDevice.Ui, language);
        Arrange(clientSize, preserveAspectRatio);
    }

    public void Resize(Size clientSize, bool preserveAspectRatio) => Arrange(clientSize, preserveAspectRatio);

    /// <summary>
    /// Same priority as pointer input: the dialog, then the creation panel, then the selection
    /// panel.
    /// </summary>
    public void FocusNext(bool reverse)
    {
        if (_deleteCharacterDialog.IsOpen)
        {
            _deleteCharacterDialog.FocusNext(reverse);
            return;
        }

        if (_characterCreationPanel.IsOpen)
        {
            _characterCreationPanel.FocusNext(reverse);
            return;
        }

        _selectionPanel.FocusNext(reverse);
    }

    /// <summary>
    /// Ignored unless the creation panel is open.
    /// </summary>
    public void MoveCreationSelection(int offset)
    {
        if (_characterCreationPanel.IsOpen)
        {
            _characterCreationPanel.MoveSelection(offset);
        }
    }

    /// <summary>
    /// Only the open dialog blocks scrolling. With creation open, the scroll still reaches the
    /// selection panel underneath.
    /// </summary>
    public void Scroll(int delta)
    {
        if (_deleteCharacterDialog.IsOpen is false)
        {
            _selectionPanel.Scroll(delta);
        }
    }

    public void PointerDown(UiRasterizer renderer, Point clientPoint, bool extendSelection)
    {
        // The scope returned here is disposed when this method returns, so it surrounds whichever
        // child handles the press.
        using var scope = _textInput.RoutePointerDown();
        if (_deleteCharacterDialog.IsOpen)
        {
            _deleteCharacterDialog.PointerDown(clientPoint);
            return;
        }

        if (_characterCreationPanel.IsOpen)
        {
            _characterCreationPanel.PointerDown(renderer, clientPoint, extendSelection);
            return;
        }

        _selectionPanel.PointerDown(clientPoint);
    }

    public void PointerMove(UiRasterizer renderer, Point clientPoint)
    {
        // The text input works in logical coordinates, so the client point is converted with the
        // viewport scale. The children receive the raw client point.
        _textInput.PointerMove(renderer, Viewport.Scale.ToLogical(clientPoint));
        if (_deleteCharacterDialog.IsOpen)
        {
            _deleteCharacterDialog.PointerMove(clientPoint);
            return;
        }

        if (_characterCreationPanel.IsOpen)
        {
            _characterCreationPanel.PointerMove(renderer, clientPoint);
            return;
        }

        _selectionPanel.PointerMove(clientPoint);
    }

    /// <summary>
    /// Only the creation panel supplies a cursor; every other state shows the default arrow.
    /// </summary>
    public Cursor GetCursor(Point clientPoint)
        => _characterCreationPanel.IsOpen ? _characterCreationPanel.GetCursor(clientPoint) : Cursors.Default;

    /// <summary>
    /// Ends any text drag first, then asks the topmost open surface for an action. A non-null
    /// action clears the status line through PrepareAction.
    /// </summary>
    public SelectionAction? PointerUp(Point clientPoint)
    {
        _textInput.PointerUp();
        var action = _deleteCharacterDialog.IsOpen
            ? _deleteCharacterDialog.PointerUp(clientPoint)
            : _characterCreationPanel.IsOpen ? _characterCreationPanel.PointerUp(clientPoint) : _selectionPanel.PointerUp(clientPoint);
        return PrepareAction(action);
    }

    /// <summary>
    /// With creation open, the focused element is activated rather than a primary action.
    /// </summary>
    public SelectionAction? ActivatePrimary()
        => PrepareAction(_deleteCharacterDialog.IsOpen
            ? _deleteCharacterDialog.ActivatePrimary()
            : _characterCreationPanel.IsOpen ? _characterCreationPanel.ActivateFocused() : _selectionPanel.ActivatePrimary());

    public SelectionAction? ActivateButton()
        => PrepareAction(_deleteCharacterDialog.IsOpen
            ? _deleteCharacterDialog.ActivateButton()
            : _characterCreationPanel.IsOpen ? _characterCreationPanel.ActivateButton() : _selectionPanel.ActivateButton());

    /// <summary>
    /// Opens the panel in the current viewport and refreshes placements. It then loads the portrait
    /// for the panel's current profile, class and gender, which Draw depends on.
    /// </summary>
    public void OpenCharacterCreation()
    {
        _characterCreationPanel.Open(Viewport);
        ArrangePreviewPlacements();
        PresentCreationCharacter();
    }

    public void CloseCharacterCreation()
    {
        _characterCreationPanel.Close();
        _creationPortrait = null;
    }

    /// <summary>
    /// Does nothing when no character is selected, leaving any pending delete id unchanged.
    /// </summary>
    public void OpenDeleteConfirmation()
    {
        var selected = _selectionPanel.SelectedCharacter;
        if (selected is not null)
        {
            _pendingDeleteCharacterId = selected.Id;
            _deleteCharacterDialog.Open(selected.Name, Viewport);
        }
    }

    /// <summary>
    /// Throws when no delete is pending. Otherwise it closes the dialog, which clears the id, and
    /// returns the captured value.
    /// </summary>
    public long ConfirmDeleteCharacter()
    {
        var characterId = _pendingDeleteCharacterId ?? throw new InvalidOperationException("No character deletion is awaiting confirmation.");
        CloseDeleteConfirmation();
        return characterId;
    }

    public void CloseDeleteConfirmation()
    {
        _deleteCharacterDialog.Close();
        _pendingDeleteCharacterId = null;
    }

    /// <summary>
    /// Single throws if no character in the current list has this id, or if more than one does. The
    /// takeover prompt reuses the delete dialog.
    /// </summary>
    public void OpenTakeoverConfirmation(long characterId)
    {
        var character = _characters.Single(character => character.Id == characterId);
        _pendingTakeoverCharacterId = character.Id;
        _deleteCharacterDialog.OpenTakeover(character.Name, Viewport);
    }

    public long ConfirmCharacterTakeover()
    {
        var characterId = _pendingTakeoverCharacterId ?? throw new InvalidOperationException("No character takeover is awaiting confirmation.");
        CloseTakeoverConfirmation();
        return characterId;
    }

    /// <summary>
    /// Clears only the takeover id. A pending delete id stays as it was.
    /// </summary>
    public void CloseTakeoverConfirmation()
    {
        _deleteCharacterDialog.Close();
        _pendingTakeoverCharacterId = null;
    }

    /// <summary>
    /// Only audio is stopped here. Textures and panels stay loaded, so Show can display the scene
    /// again.
    /// </summary>
    public void Hide()
    {
        _audioDevice.StopInterfaceSounds();
        _audioDevice.StopMusic();
    }

    public void SetCharacterCreationStatus(string status) => _characterCreationPanel.SetStatus(status);

    /// <summary>
    /// Stored as well as applied, so RebuildSelectionPanel can restore it on the new panel.
    /// </summary>
    public void SetStatus(SelectionStatus status)
    {
        _status = status;
        _selectionPanel.SetStatus(status);
    }

    public void Input(string text) => _textInput.Input(text);

    public void Handle(UiRasterizer renderer, TextCommand command, bool extend)
    {
        _textInput.Handle(renderer, command, extend);
    }

    public string Copy() => _textInput.Copy();

    public string Cut() => _textInput.Cut();

    public void Paste(string text) => _textInput.Paste(text);

    public bool BeginComposition() => _textInput.BeginComposition();

    public void UpdateComposition(string text, int cursor) => _textInput.UpdateComposition(text, cursor);

    public void CommitComposition(string text) => _textInput.CommitComposition(text);

    public void CancelComposition() => _textInput.CancelComposition();

    /// <summary>
    /// The text input reports a logical point, converted here to physical coordinates. The result
    /// is null when it reports no position.
    /// </summary>
    public Point? GetCandidatePosition(UiRasterizer renderer)
    {
        var point = _textInput.GetCandidatePosition(renderer);
        return point is { } logical ? Viewport.Scale.ToPhysical(logical) : null;
    }

    /// <summary>
    /// Stops interface sounds on the audio device but does not dispose the device. Disposes the
    /// panels, both atlases, the portrait catalog and the theme's textures.
    /// </summary>
    public void Dispose()
    {
        _audioDevice.StopInterfaceSounds();
        _selectionPanel.Dispose();
        _characterCreationPanel.Dispose();
        _deleteCharacterDialog.Dispose();
        _selectionIcons.Dispose();
        _atmosphereAtlas.Dispose();
        _portraitCatalog.Dispose();
        _selectedTheme.Dispose();
    }

    /// <summary>
    /// Throws InvalidDataException when the background image is missing. The returned Theme owns
    /// the background texture and every animation frame texture created here.
    /// </summary>
    private static Theme LoadTheme(
        GraphicsDevice graphicsDevice,
        string name,
        RuntimeImageLibrary library,
        string libraryPath,
        int backgroundIndex,
        IReadOnlyList<AnimationDefinition> animationDefinitions,
        AtmosphereElement[] atmosphere,
        SelectionPanelPlacement panelPlacement,
        RuntimeAudio music)
    {
        if (library.TryRead(backgroundIndex, out var background) is false)
        {
            throw new InvalidDataException($"Required selection background {backgroundIndex} is missing from {libraryPath}.");
        }

        var animations = animationDefinitions
            .Select(definition => LoadAnimation(graphicsDevice, library, libraryPath, definition))
            .ToArray();
        return new Theme(name, graphicsDevice.CreateTexture(background), animations, atmosphere, panelPlacement, music);
    }

    /// <summary>
    /// Frames come from consecutive library indices. For example, BaseIndex 10 with FrameCount 4
    /// reads images 10, 11, 12 and 13, and any missing one throws InvalidDataException.
    /// </summary>
    private static SelectionAnimation LoadAnimation(GraphicsDevice graphicsDevice, RuntimeImageLibrary library, string libraryPath, AnimationDefinition definition)
    {
        var frames = new GraphicsTexture[definition.FrameCount];
        for (var frame = 0; frame < frames.Length; frame++)
        {
            var imageIndex = definition.BaseIndex + frame;
            if (library.TryRead(imageIndex, out var image) is false)
            {
                throw new InvalidDataException($"Required selection animation image {imageIndex} is missing from {libraryPath}.");
            }

            frames[frame] = graphicsDevice.CreateTexture(image);
        }

        return new SelectionAnimation(frames, definition.Duration, definition.UseOffset, definition.OffsetX, definition.OffsetY);
    }

    /// <summary>
    /// Order matters. Viewport derives from the background layout, the children are arranged in
    /// that viewport, and the preview placements read the viewport last.
    /// </summary>
    private void Arrange(Size clientSize, bool preserveAspectRatio)
    {
        _backgroundLayout = BackgroundLayout.Calculate(_selectedTheme.Background.Width, _selectedTheme.Background.Height, clientSize, preserveAspectRatio);
        Viewport = UiViewport.FromScene(_backgroundLayout);
        _selectionPanel.Arrange(Viewport, _selectedTheme.PanelPlacement);
        _characterCreationPanel.Arrange(Viewport);
        _deleteCharacterDialog.Arrange(Viewport);
        ArrangePreviewPlacements();
    }

    /// <summary>
    /// Captures the current selection id before the old panel is disposed, unless the caller gave
    /// one. The new panel gets the stored status and event subscription, then layout and the
    /// selected portrait are refreshed for it.
    /// </summary>
    private void RebuildSelectionPanel(GraphicsDevice graphicsDevice, Size clientSize, bool preserveAspectRatio, long? selectedCharacterId = null)
    {
        selectedCharacterId ??= _selectionPanel.SelectedCharacter?.Id;
        _selectionPanel.Dispose();
        _selectionPanel = new SelectionPanel(graphicsDevice.Ui, _language, _characters, selectedCharacterId);
        _selectionPanel.SetStatus(_status);
        SubscribeSelectionEvents();
        Arrange(clientSize, preserveAspectRatio);
        PresentSelectedCharacter();
    }

    /// <summary>
    /// The selection panel is new on each call, so adding its handler once is enough. The creation
    /// panel lives for the whole scene, so its handler is removed before being added, keeping
    /// exactly one subscription across rebuilds.
    /// </summary>
    private void SubscribeSelectionEvents()
    {
        _selectionPanel.SelectedCharacterChanged += HandleSelectedCharacterChanged;
        _characterCreationPanel.SelectionChanged -= HandleCreationSelectionChanged;
        _characterCreationPanel.SelectionChanged += HandleCreationSelectionChanged;
    }

    private void HandleSelectedCharacterChanged(SelectionCharacter character) => PresentSelectedCharacter();

    private void HandleCreationSelectionChanged() => PresentCreationCharacter();

    /// <summary>
    /// Looks up the portrait by profile, class and gender of the selected character, or clears it
    /// when none is selected.
    /// </summary>
    private void PresentSelectedCharacter()
    {
        var character = _selectionPanel.SelectedCharacter;
        _selectedPortrait = character is null
            ? null
            : _portraitCatalog.Get(character.Profile, character.Class, character.Gender);
    }

    private void PresentCreationCharacter()
    {
        _creationPortrait = _portraitCatalog.Get(_characterCreationPanel.Profile, _characterCreationPanel.Class, _characterCreationPanel.Gender);
    }

    /// <summary>
    /// Any real action clears the status line. A null action leaves the status as it was.
    /// </summary>
    private SelectionAction? PrepareAction(SelectionAction? action)
    {
        if (action is not null)
        {
            SetStatus(SelectionStatus.None);
        }

        return action;
    }

    /// <summary>
    /// Places the selected portrait in the space beside the panel, inset 30 on each side, 78 from
    /// the top and 72 from the bottom. For example, with a viewport from 0 to 1024 by 768, a
    /// right-side panel 420 wide and a margin of 24: startX is 1024 - 24 - 420 = 580. The rectangle
    /// is then x 30, y 78, width 580 - 0 - 60 = 520, height 618. A left-side panel instead starts
    /// the area at the panel's right edge and runs to the viewport's right edge.
    /// </summary>
    private void ArrangePreviewPlacements()
    {
        var panel = _selectedTheme.PanelPlacement;
        var startX = panel.Side == SelectionPanelSide.Right ? Viewport.Bounds.Right - panel.Margin - panel.Width : Viewport.Bounds.Left + panel.Margin;
        var endX = panel.Side == SelectionPanelSide.Right ? startX : Viewport.Bounds.Right;
        var backgroundStartX = panel.Side == SelectionPanelSide.Right ? Viewport.Bounds.Left : startX + panel.Width;
        _selectedPortraitPlacement = new CharacterPortraitPlacement(new RectangleF(
            backgroundStartX + 30,
            Viewport.Bounds.Top + 78,
            endX - backgroundStartX - 60,
            Viewport.Bounds.Height - 150));
    }

    /// <summary>
    /// Insets the creation preview by 12 on the left, top and right and 20 at the bottom. For
    /// example, a preview at (100, 50) sized 200 by 300 gives (112, 62) sized 176 by 268.
    /// </summary>
    private CharacterPortraitPlacement GetCreationPortraitPlacement()
    {
        var preview = _characterCreationPanel.PreviewBounds;
        return new CharacterPortraitPlacement(new RectangleF(preview.Left + 12, preview.Top + 12, preview.Width - 24, preview.Height - 32));
    }

    /// <summary>
    /// Disposal releases every animation's frame textures and then the background. Music and
    /// Atmosphere are not disposed by this record.
    /// </summary>
    private sealed record Theme(
        string Name,
        GraphicsTexture Background,
        SelectionAnimation[] Animations,
        AtmosphereElement[] Atmosphere,
        SelectionPanelPlacement PanelPlacement,
        RuntimeAudio Music) : IDisposable
    {
        public void Dispose()
        {
            foreach (var animation in Animations)
            {
                animation.Dispose();
            }

            Background.Dispose();
        }
    }

    /// <summary>
    /// Owns its frame textures, which all play evenly spaced within one looping duration.
    /// </summary>
    private sealed class SelectionAnimation : IDisposable
    {
        private readonly GraphicsTexture[] _frames;
        private readonly TimeSpan _duration;

        public SelectionAnimation(GraphicsTexture[] frames, TimeSpan duration, bool useOffset, int offsetX, int offsetY)
        {
            _frames = frames;
            _duration = duration;
            UseOffset = useOffset;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public bool UseOffset { get; }
        public int OffsetX { get; }
        public int OffsetY { get; }

        /// <summary>
        /// Maps elapsed time to a frame, using integer division and then wrapping with the
        /// remainder. For example, 4 frames over 1 second at 1.3 seconds gives 13,000,000 × 4 /
        /// 10,000,000 = 5, and 5 % 4 = 1, so the second frame is shown.
        /// </summary>
        public GraphicsTexture GetFrame(TimeSpan elapsed)
        {
            var frame = elapsed.Ticks * _frames.Length / _duration.Ticks % _frames.Length;
            return _frames[frame];
        }

        public void Dispose()
        {
            foreach (var frame in _frames)
            {
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// Describes an animation before loading: the first library image index, the frame count, the
    /// loop duration and the offset settings passed on to SelectionAnimation.
    /// </summary>
    private readonly record struct AnimationDefinition(int BaseIndex, int FrameCount, TimeSpan Duration, bool UseOffset, int OffsetX, int OffsetY);
}
