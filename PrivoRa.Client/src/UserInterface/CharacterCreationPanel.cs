/*
 * Runs the character-creation window: the user picks a profile, types a name, chooses gender and
 * class, and then confirms or cancels. Arrange turns the window bounds and the language's flow
 * direction into logical rectangles for every control. DrawBase renders the chrome, labels and
 * controls into a cached texture, and DrawIcons and DrawCaret draw on top of it. Pointer and
 * keyboard handlers share one focus index: 0–1 are the profiles, 2 the name, 3 gender, 4 class, 5
 * create and 6 close. Selection changes raise SelectionChanged, and only a create-button
 * activation or a close returns a SelectionAction. Any change that alters cached appearance calls
 * _cache.Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed class CharacterCreationPanel : UiWindow, IDisposable
{
    /// <summary>
    /// Starts at Mir3, and the constructor marks the matching radio button as selected so the two
    /// agree from the first draw.
    /// </summary>
    public MirProfile Profile { get; private set; } = MirProfile.Mir3;
    /// <summary>
    /// Raised only when the profile, gender or class actually changes; choosing the current value
    /// again returns early without raising it.
    /// </summary>
    public event Action? SelectionChanged;
    /// <summary>
    /// The same Width/Height pair is passed to the base constructor three times.
    /// </summary>
    private const float Width = 860;
    private const float Height = 584;
    private const float TitleBarHeight = 34;
    private const float Padding = 22;
    private const float SectionGap = 24;
    private const float ControlHeight = 30;
    /// <summary>
    /// Besides sizing each choice tile, ChoiceWidth is subtracted from the window height for the
    /// preview, and IconSize sets the preview's top offset, so changing either also moves
    /// PreviewBounds.
    /// </summary>
    private const float ChoiceWidth = 82;
    private const float ChoiceHeight = 90;
    private const float ChoiceGap = 8;
    private const float IconSize = 58;
    /// <summary>
    /// The icon atlas is read as square cells of this many pixels, three per row (see
    /// Choice.DrawIcon).
    /// </summary>
    private const float AtlasCellSize = 512;
    private readonly UiTextBox _nameInput;
    private readonly UiRadioButton<MirProfile>[] _profileChoices;
    /// <summary>
    /// Holds the name text; _nameInput edits it and the Name property reads it.
    /// </summary>
    private readonly TextEditor _name = new();
    private readonly Choice[] _genderChoices;
    private readonly Choice[] _classChoices;
    private readonly UiButton<SelectionAction> _createButton;
    /// <summary>
    /// Tracks the shared focus index; indices 3 and 4 (gender, class) have no focusable node but
    /// are still recorded.
    /// </summary>
    private readonly UiFocusScope _focus = new();
    private readonly UiTextureCache _cache = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _choiceStyle;
    private UiTextStyle _inputStyle;
    private UiTextStyle _buttonStyle;
    private UiScale _scale;
    private RectangleF _nameLabelBounds;
    private RectangleF _genderLabelBounds;
    private RectangleF _classLabelBounds;
    private RectangleF _statusBounds;
    private string _status = string.Empty;
    /// <summary>
    /// _class and _gender start at their enum default until the user picks, and Open does not reset
    /// them between sessions.
    /// </summary>
    private CharacterClass _class;
    private CharacterGender _gender;
    /// <summary>
    /// Set by PressButton on pointer down and consumed by PointerUp, so a button activates only if
    /// press and release both hit it.
    /// </summary>
    private UiButton<SelectionAction>? _pressedButton;
    /// <summary>
    /// Alias for the base Bounds, used throughout layout and drawing.
    /// </summary>
    private RectangleF _bounds => Bounds;

    public CharacterCreationPanel(
        UiRasterizer renderer,
        InterfaceLanguage language,
        UiTextInputScope textInput)
        : base(Width, Height, TitleBarHeight, Width, Height, Width, Height)
    {
        _language = language;
        _profileChoices =
        [
            new(176, ControlHeight, MirProfile.Mir2),
            new(176, ControlHeight, MirProfile.Mir3)
        ];
        foreach (UiRadioButton<MirProfile> choice in _profileChoices)
        {
            choice.Text = language.ItemProfileName(choice.Value);
            choice.IsSelected = choice.Value == Profile;
        }
        (_titleStyle, _sectionStyle, _choiceStyle, _inputStyle, _buttonStyle) =
            CreateTextStyles(renderer, language);
        // The invalidated callback lets edits in the text box trigger a cache rebuild so the
        // cached name text stays current.
        _nameInput = new UiTextBox(
            360, ControlHeight, _name, _inputStyle, false, textInput,
            invalidated: _cache.Invalidate);
        _genderChoices =
        [
            new(SelectionIcon.Male, CharacterGender.Male),
            new(SelectionIcon.Female, CharacterGender.Female)
        ];
        _classChoices =
        [
            new(SelectionIcon.Warrior, CharacterClass.Warrior),
            new(SelectionIcon.Wizard, CharacterClass.Wizard),
            new(SelectionIcon.Taoist, CharacterClass.Taoist),
            new(SelectionIcon.Assassin, CharacterClass.Assassin)
        ];
        _createButton = new(360, ControlHeight, language.CreateCharacter,
            SelectionAction.ConfirmCreateCharacter)
        {
            IsPrimary = true
        };
    }

    public Cursor GetCursor(Point clientPoint)
    {
        // Hit tests run in logical units, so client pixels are converted with the current scale
        // first.
        PointF point = _scale.ToLogical(clientPoint);
        return _nameInput.Contains(point) ? Cursors.IBeam : GetWindowCursor(point);
    }

    public long CacheRebuildCount => _cache.RebuildCount;
    public string Name => _name.Text;
    public CharacterClass Class => _class;
    public CharacterGender Gender => _gender;
    public RectangleF PreviewBounds { get; private set; }

    /// <summary>
    /// Clears the name and status but keeps the previous profile, gender and class, then opens,
    /// lays out for the viewport and focuses the name box.
    /// </summary>
    public void Open(UiViewport viewport)
    {
        _name.SetText(string.Empty);
        _status = string.Empty;
        OpenWindow();
        Arrange(viewport);
        SetFocus(2);
    }

    public void SetStatus(string status)
    {
        // Skips the cache rebuild when the status text is unchanged.
        if (_status == status) return;
        _status = status; _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // Compares instances, not contents; only a different language object rebuilds styles.
        if (ReferenceEquals(_language, language)) return;
        // The old styles are kept until the new ones are installed and the name box has switched
        // over, so no control holds a disposed style when they are released.
        UiTextStyle oldTitle = _titleStyle, oldSection = _sectionStyle,
            oldChoice = _choiceStyle, oldInput = _inputStyle,
            oldButton = _buttonStyle;
        _language = language;
        (_titleStyle, _sectionStyle, _choiceStyle, _inputStyle, _buttonStyle) =
            CreateTextStyles(renderer, language);
        _nameInput.SetTextStyle(_inputStyle);
        _createButton.Text = language.CreateCharacter;
        _cache.Invalidate();
        oldButton.Dispose(); oldInput.Dispose(); oldChoice.Dispose();
        oldSection.Dispose(); oldTitle.Dispose();
    }

    /// <summary>
    /// Example with Bounds.Left 100 and width 860 (Right 960): left-to-right gives previewLeft 122
    /// and formLeft 538; right-to-left gives previewLeft 548 and formLeft 122. The form starts 64
    /// below the top and is 88 shorter than the window.
    /// </summary>
    public void Arrange(UiViewport viewport)
    {
        _scale = viewport.Scale;
        ArrangeWindow(viewport);
        bool leftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        float previewLeft = leftToRight
            ? _bounds.Left + Padding
            : _bounds.Right - Padding - 390;
        float formLeft = leftToRight
            ? _bounds.Right - Padding - 400
            : _bounds.Left + Padding;
        PreviewBounds = new RectangleF(previewLeft, _bounds.Top + IconSize,
            390, _bounds.Height - ChoiceWidth);
        RectangleF form = new(formLeft, _bounds.Top + 64,
            400, _bounds.Height - 88);
        ArrangeCloseButton(_language.FlowDirection);
        // In right-to-left layouts the array order is mirrored, so Mir2 (array index 0) sits at
        // form.Left + 184 and Mir3 at form.Left; 184 is the 176 width plus an 8 gap.
        for (int visualIndex = 0; visualIndex < _profileChoices.Length; visualIndex++)
        {
            int logicalIndex = leftToRight
                ? visualIndex
                : _profileChoices.Length - 1 - visualIndex;
            _profileChoices[visualIndex].Arrange(new RectangleF(
                form.Left + logicalIndex * 184,
                form.Top, 176, ControlHeight),
                _language.FlowDirection);
        }
        // Moves the form top 64 below the radio row; later offsets from this top are name 0,
        // gender +70, class +200, create +334 and status +372. Gender tiles span +98 to +188 and
        // class tiles +228 to +318, so the sections do not overlap.
        form.Y += ControlHeight + 34;
        _nameLabelBounds = new RectangleF(form.Left, form.Top,
            form.Width, SectionGap);
        _nameInput.Arrange(new RectangleF(form.Left, _nameLabelBounds.Bottom + 4,
            360, ControlHeight), _language.FlowDirection);
        _genderLabelBounds = new RectangleF(form.Left, form.Top + 70,
            form.Width, SectionGap);
        ArrangeChoices(_genderChoices, form.Left, _genderLabelBounds.Bottom + 4);
        _classLabelBounds = new RectangleF(form.Left, form.Top + 200,
            form.Width, SectionGap);
        ArrangeChoices(_classChoices, form.Left, _classLabelBounds.Bottom + 4);
        _createButton.Arrange(new RectangleF(form.Left, form.Top + 334, 360, ControlHeight),
            _language.FlowDirection);
        _statusBounds = new RectangleF(form.Left, form.Top + 372, 360, 40);
        // Every rectangle may have moved, so the cached texture must be redrawn.
        _cache.Invalidate();
    }

    public void DrawBase(GraphicsDevice graphicsDevice, InterfacePalette palette)
    {
        // The window skin is drawn on every call, outside the cache.
        graphicsDevice.WindowSkin.Draw(WindowViewport, Bounds,
            50, drawShadow: false);
        // The lambda draws into _cache at the current scale factor; each piece of state it reads
        // (status, selection, hover, focus, language) is paired with an Invalidate call where it
        // changes.
        graphicsDevice.DrawUiCache(_cache, _bounds, _scale.Factor,
            renderer => {
                CharacterCreationWindowText text = _language.CharacterCreationWindow;
                UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
                renderer.Text(text.Title, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52),
                    _titleStyle, palette.Text);
                DrawCloseButton(renderer, _language.FlowDirection, _titleStyle,
                    palette, insetFrame: true);
                UiWindowChrome.DrawInset(renderer, PreviewBounds, palette, false, false);
                renderer.Text(text.Name, _nameLabelBounds, _sectionStyle, palette.Text);
                renderer.Text(text.Gender, _genderLabelBounds, _sectionStyle, palette.Text);
                renderer.Text(text.Class, _classLabelBounds, _sectionStyle, palette.Text);
                _nameInput.Draw(renderer, palette);
                foreach (UiRadioButton<MirProfile> profile in _profileChoices)
                    profile.Draw(renderer, _sectionStyle, palette);
                DrawChoices(renderer, _genderChoices, palette, text);
                DrawChoices(renderer, _classChoices, palette, text);
                _createButton.Draw(renderer, _buttonStyle, palette);
                // A status line is drawn only when non-empty; Open and SelectProfile clear it.
                if (_status.Length > 0)
                    renderer.Text(_status, _statusBounds, _choiceStyle, palette.MutedText);
            });
    }

    /// <summary>
    /// Icons come from a texture atlas and are drawn over the cached layer on every call, using the
    /// bounds from the last Arrange.
    /// </summary>
    public void DrawIcons(GraphicsDevice graphicsDevice,
        GraphicsTexture iconAtlas, UiViewport viewport)
    {
        foreach (Choice choice in _genderChoices)
            choice.DrawIcon(graphicsDevice, iconAtlas, viewport);
        foreach (Choice choice in _classChoices)
            choice.DrawIcon(graphicsDevice, iconAtlas, viewport);
    }

    public void DrawCaret(GraphicsDevice graphicsDevice, InterfacePalette palette)
    {
        // Drawn outside the cache, and only when the text box reports a caret rectangle.
        if (_nameInput.TryGetCaret(out RectangleF caret))
            graphicsDevice.DrawSolid(caret, _scale.Factor, palette.Text);
    }

    /// <summary>
    /// Cycles through seven stops, 0–6, including the gender and class groups, which have no node.
    /// </summary>
    public void FocusNext(bool reverse) => SetFocus(_focus.GetNextIndex(7, reverse));

    public void MoveSelection(int offset)
    {
        // Only the gender and class groups react; other focus indices ignore the offset.
        switch (_focus.Index)
        {
            case 3:
                // With two genders, any offset simply toggles between them.
                SelectGender(_gender == CharacterGender.Male
                    ? CharacterGender.Female
                    : CharacterGender.Male);
                break;
            case 4:
                // Classes follow Enum.GetValues order, which is sorted by underlying value, and
                // wrap around. Example: index 0 with offset -1 gives (0 - 1 + 4) % 4 = 3, the last
                // class.
                CharacterClass[] classes =
                    Enum.GetValues<CharacterClass>();
                int index = Array.IndexOf(classes, _class);
                SelectClass(classes[(index + offset + classes.Length) % classes.Length]);
                break;
        }
    }

    public void PointerDown(UiRasterizer renderer,
        Point clientPoint, bool extendSelection)
    {
        PointF point = _scale.ToLogical(clientPoint);
        // Cleared first so a press left over from an earlier gesture can never activate on
        // release.
        _pressedButton = null;
        // Hit tests run in a fixed order (name box, profiles, gender, class, create, close) and
        // the first hit wins.
        if (_nameInput.Contains(point))
        {
            SetFocus(2);
            _nameInput.PointerDown(renderer, point, extendSelection);
            return;
        }
        for (int index = 0; index < _profileChoices.Length; index++)
        {
            if (_profileChoices[index].Contains(point))
            {
                // A profile's array index is also its focus index (0 or 1).
                SetFocus(index);
                // Deliberately selected only: this command updates character
                // presentation, never creation, cancellation, or account
                // navigation.
                SelectProfile(_profileChoices[index].Value);
                return;
            }
        }
        foreach (Choice choice in _genderChoices)
        {
            if (choice.Bounds.Contains(point))
            {
                SetFocus(3);
                // Gender tiles are built with the gender-only constructor, so Gender has a value
                // here, as does Class in the next loop.
                SelectGender(choice.Gender!.Value);
                return;
            }
        }
        foreach (Choice choice in _classChoices)
        {
            if (choice.Bounds.Contains(point))
            {
                SetFocus(4);
                SelectClass(choice.Class!.Value);
                return;
            }
        }
        if (_createButton.Contains(point))
        {
            // Only arms the button; activation happens in PointerUp.
            PressButton(_createButton, 5);
            return;
        }
        if (BeginCloseButtonInteraction(MouseButtons.Left, point, _language.FlowDirection))
        {
            SetFocus(6);
            _cache.Invalidate();
            return;
        }
        // A click on empty space clears focus and starts a base window interaction such as
        // dragging.
        SetFocus(-1);
        BeginWindowInteraction(point);
    }

    public void PointerMove(UiRasterizer renderer, Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        MoveWindowInteraction(point);
        // While the window is being moved or resized, every child rectangle is recomputed for the
        // new bounds.
        if (IsWindowInteracting) Arrange(WindowViewport);
        foreach (Choice choice in _genderChoices.Concat(_classChoices))
        {
            bool contains = choice.Bounds.Contains(point);
            // Hover is written, and the cache invalidated, only when it changes, so plain mouse
            // movement causes no rebuilds.
            if (choice.IsHovered == contains) continue;
            choice.IsHovered = contains; _cache.Invalidate();
        }
        UpdateButtonHover(_createButton, point);
        foreach (UiRadioButton<MirProfile> profile in _profileChoices)
        {
            bool contains = profile.Contains(point);
            if (profile.IsHovered == contains) continue;
            profile.IsHovered = contains; _cache.Invalidate();
        }
        if (MoveCloseButtonInteraction(point, _language.FlowDirection))
            _cache.Invalidate();
    }

    public SelectionAction? PointerUp(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        // The pressed button activates only if the release is still inside it; releasing elsewhere
        // cancels the press.
        SelectionAction? result = _pressedButton is not null
            && _pressedButton.Contains(point)
            ? _pressedButton.Activate()
            : null;
        // Read before EndCloseButtonInteraction, which ends the close interaction and would clear
        // this state.
        bool wasClosingWindow = IsCloseButtonInteracting;
        // A completed close click overrides any button result with a cancel.
        if (EndCloseButtonInteraction(MouseButtons.Left))
            result = SelectionAction.CancelCreateCharacter;
        if (_pressedButton is not null)
        {
            _pressedButton.IsPressed = false; _cache.Invalidate();
        }
        _pressedButton = null;
        EndWindowInteraction();
        if (wasClosingWindow) _cache.Invalidate();
        return result;
    }

    /// <summary>
    /// Profiles select and return nothing, the name box (2) and the create button (5) both activate
    /// the create button, the close button (6) cancels, and the gender, class and no-focus states
    /// return null.
    /// </summary>
    public SelectionAction? ActivateFocused() => _focus.Index switch
    {
        0 or 1 => SelectProfileAndNoAction(),
        2 or 5 => _createButton.Activate(),
        6 => ActivateCloseButton(SelectionAction.CancelCreateCharacter),
        _ => null
    };

    /// <summary>
    /// Unlike ActivateFocused this leaves out the name box and the gender and class groups, so from
    /// the name box only ActivateFocused triggers creation.
    /// </summary>
    public SelectionAction? ActivateButton() =>
        _focus.Index is 0 or 1 or 5 or 6 ? ActivateFocused()
        : null;

    public void Dispose()
    {
        _cache.Dispose();
        _nameInput.Dispose();
        // Styles are released in reverse creation order, the same as in SetLanguage.
        _buttonStyle.Dispose(); _inputStyle.Dispose(); _choiceStyle.Dispose();
        _sectionStyle.Dispose(); _titleStyle.Dispose();
    }

    /// <summary>
    /// Tiles step by 90 (82 + 8). In right-to-left the order reverses; for four classes, Warrior
    /// (index 0) lands at logicalStart + 270.
    /// </summary>
    private void ArrangeChoices(Choice[] choices, float logicalStart, float top)
    {
        for (int index = 0; index < choices.Length; index++)
        {
            int visualIndex = _language.FlowDirection == UiFlowDirection.LeftToRight
                ? index
                : choices.Length - 1 - index;
            float left = logicalStart + visualIndex * (ChoiceWidth + ChoiceGap);
            choices[index].Arrange(new RectangleF(left, top,
                ChoiceWidth, ChoiceHeight));
        }
    }

    private void DrawChoices(UiRasterizer renderer, IEnumerable<Choice> choices,
        InterfacePalette palette, CharacterCreationWindowText text)
    {
        foreach (Choice choice in choices)
        {
            // Each tile carries only a gender or a class; the other is null and never compares
            // equal, so one test serves both lists.
            bool selected = choice.Gender == _gender || choice.Class == _class;
            // Focus covers the whole group, so every tile in the focused group is highlighted, not
            // just one.
            bool focused = (choice.Gender.HasValue && _focus.Index == 3)
                || (choice.Class.HasValue && _focus.Index == 4);
            UiWindowChrome.DrawButtonSurface(renderer, choice.Bounds, palette,
                true, false, selected || focused || choice.IsHovered, false);
            // A selected tile gets a 2-pixel underline, inset 8 on each side and 4 above its
            // bottom edge.
            if (selected)
                renderer.Fill(new RectangleF(choice.Bounds.Left + 8,
                    choice.Bounds.Bottom - 4, choice.Bounds.Width - 16, 2),
                    palette.Border);
            renderer.Text(choice.GetText(text), choice.LabelBounds,
                _choiceStyle, selected ? palette.Text : palette.MutedText);
        }
    }

    private void PressButton(UiButton<SelectionAction> button, int focus)
    {
        SetFocus(focus);
        button.IsPressed = true;
        _pressedButton = button;
        _cache.Invalidate();
    }

    private void UpdateButtonHover(UiButton<SelectionAction> button, PointF point)
    {
        bool contains = button.Contains(point);
        if (button.IsHovered == contains) return;
        button.IsHovered = contains;
        _cache.Invalidate();
    }

    private void SelectProfile(MirProfile profile)
    {
        // The return also skips the status clear, feedback sound and event for a repeated
        // selection.
        if (Profile == profile) return;
        Profile = profile;
        foreach (UiRadioButton<MirProfile> choice in _profileChoices)
            choice.IsSelected = choice.Value == profile;
        // Any earlier status message is cleared when the profile changes; gender and class changes
        // keep it.
        _status = string.Empty;
        _cache.Invalidate();
        UiButtonFeedback.Play();
        SelectionChanged?.Invoke();
    }

    private void SelectGender(CharacterGender gender)
    {
        if (_gender == gender) return;
        _gender = gender; _cache.Invalidate(); SelectionChanged?.Invoke();
    }

    private void SelectClass(CharacterClass characterClass)
    {
        if (_class == characterClass) return;
        _class = characterClass; _cache.Invalidate(); SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Indices 3 and 4 map to no node, but the scope still stores the index, which DrawChoices and
    /// MoveSelection read.
    /// </summary>
    private void SetFocus(int index)
    {
        UiFocusableNode? node = index switch
        {
            0 or 1 => _profileChoices[index],
            2 => _nameInput,
            5 => _createButton,
            6 => CloseButtonNode,
            _ => null
        };
        // The cache is invalidated only when Set reports a change.
        if (_focus.Set(index, node)) _cache.Invalidate();
    }

    protected override void OnClosed()
    {
        // Runs the release path with the close-time point so any press or window interaction is
        // cleared; the result is discarded.
        PointerUp(new Point(-1, -1));
        SetFocus(-1);
    }

    /// <summary>
    /// Returns fresh styles in the order Title, Section (15, leading), Choice (12, centred), Input
    /// (16, leading) and Button (15, centred); the caller owns and disposes them.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Section, UiTextStyle Choice,
        UiTextStyle Input, UiTextStyle Button) CreateTextStyles(
            UiRasterizer renderer, InterfaceLanguage language) =>
        (UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 15,
                Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center,
                Vortice.DirectWrite.FontWeight.Normal, "Segoe UI", false),
            renderer.CreateTextStyle(language.Locale, 12,
                Vortice.DirectWrite.TextAlignment.Center, language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center,
                Vortice.DirectWrite.FontWeight.Normal, "Segoe UI", false),
            renderer.CreateTextStyle(language.Locale, 16,
                Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center,
                Vortice.DirectWrite.FontWeight.Normal, "Segoe UI", false),
            renderer.CreateTextStyle(language.Locale, 15,
                Vortice.DirectWrite.TextAlignment.Center, language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center,
                Vortice.DirectWrite.FontWeight.Normal, "Segoe UI", false));

    private SelectionAction? SelectProfileAndNoAction()
    {
        // Valid only for focus 0 or 1, which ActivateFocused guarantees, since focus and array
        // index coincide there.
        SelectProfile(_profileChoices[_focus.Index].Value);
        return null;
    }

    /// <summary>
    /// Each member's ordinal is its atlas cell: Warrior, Wizard and Taoist fill row 0, and
    /// Assassin, Male and Female fill row 1.
    /// </summary>
    private enum SelectionIcon
    {
        Warrior, Wizard, Taoist, Assassin, Male, Female
    }

    /// <summary>
    /// A selectable tile; the two single-value constructors set exactly one of Gender and Class,
    /// which the hit testing and DrawChoices rely on.
    /// </summary>
    private sealed class Choice
    {
        private readonly SelectionIcon icon;
        public Choice(SelectionIcon icon, CharacterGender? gender = null,
            CharacterClass? characterClass = null)
        {
            this.icon = icon; Gender = gender; Class = characterClass;
        }
        public Choice(SelectionIcon icon, CharacterGender gender)
            : this(icon, gender, null) { }
        public Choice(SelectionIcon icon, CharacterClass characterClass)
            : this(icon, null, characterClass) { }
        public CharacterGender? Gender { get; }
        public CharacterClass? Class { get; }
        public RectangleF Bounds { get; private set; }
        public RectangleF IconBounds { get; private set; }
        public RectangleF LabelBounds { get; private set; }
        public bool IsHovered { get; set; }

        /// <summary>
        /// For an 82×90 tile the icon is centred 12 in from the left and spans 5–63 from the top,
        /// and the label spans 65–86, inset 3 on each side.
        /// </summary>
        public void Arrange(RectangleF bounds)
        {
            Bounds = bounds;
            IconBounds = new RectangleF(bounds.Left
                + (bounds.Width - IconSize) / 2, bounds.Top + 5,
                IconSize, IconSize);
            LabelBounds = new RectangleF(bounds.Left + 3,
                bounds.Bottom - 25, bounds.Width - 6, 21);
        }

        public void DrawIcon(GraphicsDevice graphicsDevice,
            GraphicsTexture iconAtlas, UiViewport viewport)
        {
            // Example: Female has ordinal 5, giving column 5 % 3 = 2 and row 5 / 3 = 1, so the
            // source cell starts at (1024, 512).
            int index = (int)icon;
            RectangleF source = new(index % 3 * AtlasCellSize,
                index / 3 * AtlasCellSize, AtlasCellSize, AtlasCellSize);
            graphicsDevice.DrawTextureRegion(iconAtlas, source, IconBounds,
                viewport, TextureBlend.Alpha, 1);
        }

        /// <summary>
        /// Maps the icon to localized text; an icon outside the six members throws.
        /// </summary>
        public string GetText(CharacterCreationWindowText text) => icon switch
        {
            SelectionIcon.Warrior => text.Warrior,
            SelectionIcon.Wizard => text.Wizard,
            SelectionIcon.Taoist => text.Taoist,
            SelectionIcon.Assassin => text.Assassin,
            SelectionIcon.Male => text.Male,
            SelectionIcon.Female => text.Female,
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
