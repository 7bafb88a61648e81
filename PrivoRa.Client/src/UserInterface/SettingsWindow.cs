/*
 * Shows a three-tab settings panel (General, Sound, Game) that edits a private ClientSettings
 * draft and hands it back only when the user applies. Pointer, keyboard focus and text input each
 * end up replacing the draft through record `with` copies, either directly or through the
 * SettingsAction values that Perform carries out. Arrange must run after any change to the
 * viewport, selected tab, window position or language, because it is the only place control bounds
 * are computed. The panel's contents are drawn into a texture cache, so every visual change has to
 * invalidate that cache. A language change rebuilds every text style and disposes the old ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using Point = System.Drawing.Point;
using RectangleF = System.Drawing.RectangleF;

namespace PrivoRa.Client.UserInterface;

internal sealed class SettingsWindow : UiWindow, IDisposable
{
    /// <summary>
    /// Fixes the order of the frame-rate combo's options. CreateFrameRateOptions gives VSync and
    /// Unlimited localized labels, and shows each other mode's integer enum value as "N FPS".
    /// </summary>
    private static readonly FrameRateMode[] FrameRates =
    [
        FrameRateMode.VSync,
        FrameRateMode.Fps30,
        FrameRateMode.Fps60,
        FrameRateMode.Fps120,
        FrameRateMode.Fps144,
        FrameRateMode.Fps240,
        FrameRateMode.Unlimited
    ];

    /// <summary>
    /// Fixes the order of the resolution combo's options. CreateResolutionOptions labels each one
    /// with the logical size the resolution reports, written as "width × height".
    /// </summary>
    private static readonly WindowResolution[] Resolutions =
    [
        WindowResolution.Resolution1280x720,
        WindowResolution.Resolution1600x900,
        WindowResolution.Resolution1920x1080,
        WindowResolution.Resolution2560x1440,
        WindowResolution.Resolution3840x2160
    ];

    /// <summary>
    /// All sizes are in logical units, which Draw scales by _scale.Factor. The two columns exactly
    /// fill the panel width: 26 + 270 + 28 + 270 + 26 = 620.
    /// </summary>
    private const float PanelWidth = 620;
    private const float PanelHeight = 398;
    private const float PanelPadding = 26;
    private const float ColumnGap = 28;
    private const float ColumnWidth = 270;
    private const float SectionHeadingHeight = 20;
    private const float SectionHeadingGap = 10;
    /// <summary>
    /// Consecutive rows in a column sit RowHeight + RowSpacing = 36 units apart, so row n starts at
    /// contentTop + 36 × n.
    /// </summary>
    private const float RowHeight = 30;
    private const float RowSpacing = 6;
    private const float FieldGap = 12;
    private const float FieldLabelWidth = 98;
    private const float FieldControlWidth = 160;
    private const float VolumeLabelHeight = 20;
    private const float VolumeLabelGap = 6;
    private const float VolumeGroupGap = 12;
    private const float VolumeButtonWidth = 44;
    private const float VolumeControlGap = 6;

    /// <summary>
    /// Replaced only through SetLanguage, which does nothing when it is given the same instance.
    /// FlowDirection, labels and text styles are all read from this field.
    /// </summary>
    private InterfaceLanguage _language;
    /// <summary>
    /// Treated as an immutable record: every edit builds a new instance with `with` and reassigns
    /// the field. Open overwrites it, and Perform returns it on Apply.
    /// </summary>
    private ClientSettings _draft;
    /// <summary>
    /// Kept for text operations that arrive without a renderer argument, such as pointer moves,
    /// text commands and candidate positions.
    /// </summary>
    private readonly UiRasterizer _renderer;
    /// <summary>
    /// Owned by the window. SetLanguage rebuilds these styles and disposes the previous ones, and
    /// Dispose releases the final set.
    /// </summary>
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _valueStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _tabStyle;
    /// <summary>
    /// Shared by the four volume text boxes. Typed text, clipboard and IME calls are routed to
    /// whichever box currently holds focus.
    /// </summary>
    private readonly UiTextInputScope _textInput = new();
    /// <summary>
    /// Each editor holds the text of one volume box. RefreshText resyncs the text from the draft,
    /// and CommitVolumeText writes parsed values back into the draft.
    /// </summary>
    private readonly TextEditor _musicVolumeEditor = new();
    private readonly TextEditor _systemSoundsVolumeEditor = new();
    private readonly TextEditor _monsterEffectsVolumeEditor = new();
    private readonly TextEditor _playerEffectsVolumeEditor = new();
    /// <summary>
    /// Holds an index into the current tab's FocusOrder, where -1 means nothing has focus. The
    /// index must be cleared or reset whenever the tab changes, because the three orders differ in
    /// length and content.
    /// </summary>
    private readonly UiFocusScope _focus = new();
    private readonly UiTabControl<SettingsTab> _tabs;
    private readonly UiCheckBox<SettingsAction> _displayCheckBox;
    private readonly UiCheckBox<SettingsAction> _scalingCheckBox;
    private readonly UiCheckBox<SettingsAction> _backgroundSoundCheckBox;
    private readonly UiCheckBox<SettingsAction> _smoothMovementCheckBox;
    private readonly UiCheckBox<SettingsAction> _diagnosticReportsCheckBox;
    private readonly UiCheckBox<SettingsAction> _magicBarCheckBox;
    private readonly UiCheckBox<SettingsAction> _controllerCheckBox;
    private readonly UiCheckBox<SettingsAction> _doorReentryProtectionCheckBox;
    private readonly UiCheckBox<SettingsAction> _monsterNamesCheckBox;
    private readonly UiCheckBox<SettingsAction> _playerNamesCheckBox;
    private readonly UiCheckBox<SettingsAction> _npcNamesCheckBox;
    private readonly UiCheckBox<SettingsAction> _floorItemNamesCheckBox;
    private readonly UiButton<SettingsAction> _musicDownButton;
    private readonly UiButton<SettingsAction> _musicUpButton;
    private readonly UiButton<SettingsAction> _systemSoundsDownButton;
    private readonly UiButton<SettingsAction> _systemSoundsUpButton;
    private readonly UiButton<SettingsAction> _monsterEffectsDownButton;
    private readonly UiButton<SettingsAction> _monsterEffectsUpButton;
    private readonly UiButton<SettingsAction> _playerEffectsDownButton;
    private readonly UiButton<SettingsAction> _playerEffectsUpButton;
    private readonly UiComboBox<WindowResolution> _resolutionCombo;
    private readonly UiComboBox<ClientLanguage> _languageCombo;
    private readonly UiComboBox<FrameRateMode> _frameRateCombo;
    private readonly UiButton<SettingsAction> _keyBindingsButton;
    private readonly UiButton<SettingsAction> _controllerBindingsButton;
    private readonly UiButton<SettingsAction> _downloadAllButton;
    private readonly UiButton<SettingsAction> _defaultsButton;
    private readonly UiButton<SettingsAction> _applyButton;
    private readonly UiButton<SettingsAction> _cancelButton;
    private readonly UiTextBox _musicValue;
    private readonly UiTextBox _systemSoundsValue;
    private readonly UiTextBox _monsterEffectsValue;
    private readonly UiTextBox _playerEffectsValue;
    private readonly UiStackLayout _musicControls;
    private readonly UiStackLayout _systemSoundsControls;
    private readonly UiStackLayout _monsterEffectsControls;
    private readonly UiStackLayout _playerEffectsControls;
    private readonly UiStackLayout _utilityControls;
    private readonly UiStackLayout _confirmationControls;
    /// <summary>
    /// Each array is both the keyboard focus order and the pointer hit-test order for its tab.
    /// Index 0 is always _tabs, which the tab-switch paths rely on when they call SetFocus(0). The
    /// shared bottom buttons and the close button come last in all three.
    /// </summary>
    private readonly UiFocusableNode[] _generalFocus;
    private readonly UiFocusableNode[] _soundFocus;
    private readonly UiFocusableNode[] _gameFocus;
    /// <summary>
    /// Used only by ClearControlHover, which has to reset hover on controls of every tab, because
    /// PointerMove updates hover only for the current tab's controls.
    /// </summary>
    private readonly UiButton<SettingsAction>[] _allButtons;
    private readonly UiCheckBox<SettingsAction>[] _allCheckBoxes;
    /// <summary>
    /// Filled by Arrange and read by DrawLabels in the same index order. On General the slots are
    /// resolution, frame rate and language. On Sound they are music, system sounds, monster effects
    /// and player effects.
    /// </summary>
    private readonly RectangleF[] _generalLabelBounds = new RectangleF[3];
    private readonly RectangleF[] _soundLabelBounds = new RectangleF[4];
    /// <summary>
    /// Holds the rendered panel contents. A change that skips _cache.Invalidate() keeps showing the
    /// old image until something else invalidates it.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Records the control under the pointer at PointerDown, so that PointerUp reports its action
    /// only if the release lands on that same control.
    /// </summary>
    private UiButton<SettingsAction>? _pressedButton;
    private UiCheckBox<SettingsAction>? _pressedCheckBox;
    private UiScale _scale;
    private UiViewport _viewport;
    private RectangleF _logicalBounds;
    /// <summary>
    /// Another name for the base window's Bounds, which moves as the window is dragged.
    /// </summary>
    private RectangleF _panelBounds => Bounds;

    public SettingsWindow(UiRasterizer renderer, InterfaceLanguage language, ClientSettings settings)
        : base(
            PanelWidth,
            PanelHeight,
            34,
            PanelWidth,
            PanelHeight,
            PanelWidth,
            PanelHeight,
            defaultAnchor: UiWindowAnchor.Center)
    {
        // The order here matters: the text styles must exist before CreateVolumeInput runs,
        // because it passes _valueStyle to each text box.
        _renderer = renderer;
        _language = language;
        _draft = settings;

        (_titleStyle, _sectionStyle, _labelStyle, _valueStyle, _buttonStyle, _tabStyle) =
            CreateTextStyles(renderer, language);
        // Each volume row fills a column exactly: 44 + 6 + 170 + 6 + 44 = 270 = ColumnWidth.
        const float volumeInputWidth = 170;
        _musicValue = CreateVolumeInput(volumeInputWidth, _musicVolumeEditor, VolumeField.Music);
        _systemSoundsValue = CreateVolumeInput(volumeInputWidth, _systemSoundsVolumeEditor, VolumeField.SystemSounds);
        _monsterEffectsValue = CreateVolumeInput(volumeInputWidth, _monsterEffectsVolumeEditor, VolumeField.MonsterEffects);
        _playerEffectsValue = CreateVolumeInput(volumeInputWidth, _playerEffectsVolumeEditor, VolumeField.PlayerEffects);
        var text = language.SettingsWindow;
        // A width of 568 is the panel width minus padding on both sides: 620 − 2 × 26.
        _tabs = new UiTabControl<SettingsTab>(
            568,
            new UiTab<SettingsTab>(SettingsTab.General, text.GeneralTab),
            new UiTab<SettingsTab>(SettingsTab.Sound, text.SoundTab),
            new UiTab<SettingsTab>(SettingsTab.Game, text.GameTab));
        _displayCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.DisplayMode);
        _scalingCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.SceneScaling);
        _backgroundSoundCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.BackgroundSound);
        _smoothMovementCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.SmoothMovement);
        _diagnosticReportsCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.SendDiagnosticReports);
        _magicBarCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.ShowMagicBar);
        _controllerCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.ControllerEnabled);
        _doorReentryProtectionCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.DoorReentryProtection);
        _monsterNamesCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.AlwaysShowMonsterNames);
        _playerNamesCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.AlwaysShowPlayerNames);
        _npcNamesCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.AlwaysShowNpcNames);
        _floorItemNamesCheckBox = new UiCheckBox<SettingsAction>(ColumnWidth, RowHeight, SettingsAction.AlwaysShowFloorItemNames);
        // These buttons produce the *Down and *Up actions, which Perform turns into steps of 10,
        // clamped to the range 0–100.
        _musicDownButton = new UiButton<SettingsAction>(VolumeButtonWidth, RowHeight, "−", SettingsAction.MusicDown);
        _musicUpButton = new UiButton<SettingsAction>(VolumeButtonWidth, RowHeight, "+", SettingsAction.MusicUp);
        _systemSoundsDownButton = new UiButton<SettingsAction>(VolumeButtonWidth, RowHeight, "−", SettingsAction.SystemSoundsDown);
        _systemSoundsUpButton = new UiButton<SettingsAction>(VolumeButtonWidth, RowHeight, "+", SettingsAction.SystemSoundsUp);
        _monsterEffectsDownButton = new UiButton<SettingsAction>(VolumeButtonWidth, RowHeight, "−", SettingsAction.MonsterEffectsDown);
        _monsterEffectsUpButton = new UiButton<SettingsAction>(VolumeButtonWidth, RowHeight, "+", SettingsAction.MonsterEffectsUp);
        _playerEffectsDownButton = new UiButton<SettingsAction>(VolumeButtonWidth, RowHeight, "−", SettingsAction.PlayerEffectsDown);
        _playerEffectsUpButton = new UiButton<SettingsAction>(VolumeButtonWidth, RowHeight, "+", SettingsAction.PlayerEffectsUp);
        _resolutionCombo = new UiComboBox<WindowResolution>(FieldControlWidth, RowHeight, RowHeight, CreateResolutionOptions());
        _languageCombo = new UiComboBox<ClientLanguage>(FieldControlWidth, RowHeight, RowHeight, CreateLanguageOptions());
        _frameRateCombo = new UiComboBox<FrameRateMode>(FieldControlWidth, RowHeight, RowHeight, CreateFrameRateOptions(text));
        // Arrange places this button and the keyboard button at 132 units each in one 270-wide
        // column, which leaves a 6-unit gap between them.
        _controllerBindingsButton = new UiButton<SettingsAction>(132, RowHeight, "Controller", SettingsAction.ControllerBindings);
        _keyBindingsButton = new UiButton<SettingsAction>(ColumnWidth, RowHeight, language.KeyBindingsOpen, SettingsAction.KeyBindings);
        // The empty captions are filled in by RefreshText at the end of the constructor and again
        // after each language change.
        _downloadAllButton = new UiButton<SettingsAction>(174, RowHeight, string.Empty, SettingsAction.DownloadAll);
        _defaultsButton = new UiButton<SettingsAction>(174, RowHeight, string.Empty, SettingsAction.RestoreDefaults);
        _applyButton = new UiButton<SettingsAction>(120, RowHeight, string.Empty, SettingsAction.Apply);
        _cancelButton = new UiButton<SettingsAction>(120, RowHeight, string.Empty, SettingsAction.Cancel);
        _musicControls = new UiStackLayout(UiStackOrientation.Horizontal, VolumeControlGap, _musicDownButton, _musicValue, _musicUpButton);
        _systemSoundsControls = new UiStackLayout(UiStackOrientation.Horizontal, VolumeControlGap, _systemSoundsDownButton, _systemSoundsValue, _systemSoundsUpButton);
        _monsterEffectsControls = new UiStackLayout(UiStackOrientation.Horizontal, VolumeControlGap, _monsterEffectsDownButton, _monsterEffectsValue, _monsterEffectsUpButton);
        _playerEffectsControls = new UiStackLayout(UiStackOrientation.Horizontal, VolumeControlGap, _playerEffectsDownButton, _playerEffectsValue, _playerEffectsUpButton);
        // Arrange centres both rows horizontally using their desired widths. That is 174 + 12 +
        // 174 = 360 for the utility row and 120 + 10 + 120 = 250 for the confirmation row.
        _utilityControls = new UiStackLayout(UiStackOrientation.Horizontal, FieldGap, _defaultsButton, _downloadAllButton);
        _confirmationControls = new UiStackLayout(UiStackOrientation.Horizontal, SectionHeadingGap, _applyButton, _cancelButton);
        // Every entry that is not the tab control, a combo, a check box, a text box or
        // CloseButtonNode is a UiButton. PointerDown's final cast depends on this.
        _generalFocus = [_tabs, _displayCheckBox, _resolutionCombo, _scalingCheckBox, _languageCombo, _frameRateCombo, _defaultsButton, _downloadAllButton, _applyButton, _cancelButton, CloseButtonNode];
        _soundFocus = [_tabs, _backgroundSoundCheckBox, _musicDownButton, _musicValue, _musicUpButton, _systemSoundsDownButton, _systemSoundsValue, _systemSoundsUpButton, _monsterEffectsDownButton, _monsterEffectsValue, _monsterEffectsUpButton, _playerEffectsDownButton, _playerEffectsValue, _playerEffectsUpButton, _defaultsButton, _downloadAllButton, _applyButton, _cancelButton, CloseButtonNode];
        _gameFocus = [_tabs, _smoothMovementCheckBox, _doorReentryProtectionCheckBox, _diagnosticReportsCheckBox, _keyBindingsButton, _controllerBindingsButton, _magicBarCheckBox, _monsterNamesCheckBox, _playerNamesCheckBox, _npcNamesCheckBox, _floorItemNamesCheckBox, _controllerCheckBox, _defaultsButton, _downloadAllButton, _applyButton, _cancelButton, CloseButtonNode];
        _allButtons =
        [
            _musicDownButton, _musicUpButton, _systemSoundsDownButton, _systemSoundsUpButton,
            _monsterEffectsDownButton, _monsterEffectsUpButton, _playerEffectsDownButton,
            _playerEffectsUpButton, _keyBindingsButton, _controllerBindingsButton, _downloadAllButton, _defaultsButton, _applyButton, _cancelButton
        ];
        _allCheckBoxes =
        [
            _displayCheckBox, _scalingCheckBox, _backgroundSoundCheckBox, _smoothMovementCheckBox,
            _doorReentryProtectionCheckBox, _diagnosticReportsCheckBox, _monsterNamesCheckBox, _magicBarCheckBox, _controllerCheckBox,
            _playerNamesCheckBox, _npcNamesCheckBox, _floorItemNamesCheckBox
        ];
        // Gives every control its caption, checked state, combo selection and volume text from the
        // initial draft.
        RefreshText();
    }

    /// <summary>
    /// Exposes how many times the panel cache has been rebuilt.
    /// </summary>
    public long CacheRebuildCount => _cache.RebuildCount;
    public bool HasTextInputFocus => _textInput.HasFocus;
    /// <summary>
    /// Returns the bindings held in the draft, including any set through SetKeyBindings that have
    /// not been applied yet.
    /// </summary>
    public IReadOnlyList<ClientShortcutBinding> KeyBindings => _draft.KeyBindings;

    /// <summary>
    /// Chosen freshly on each access from the selected tab, so callers must read it after a tab
    /// switch rather than keep an older array.
    /// </summary>
    private UiFocusableNode[] FocusOrder => _tabs.Selected switch
    {
        SettingsTab.General => _generalFocus,
        SettingsTab.Sound => _soundFocus,
        SettingsTab.Game => _gameFocus,
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// On the General tab, drop-down lists can extend past the panel, so the cached area is widened
    /// by each combo's maximum visual bounds. The other tabs have no combos and use just the panel
    /// rectangle.
    /// </summary>
    private RectangleF CacheBounds => _tabs.Selected == SettingsTab.General
        ? RectangleF.Union(
            RectangleF.Union(
                RectangleF.Union(_panelBounds, _resolutionCombo.MaximumVisualBounds),
                _languageCombo.MaximumVisualBounds),
            _frameRateCombo.MaximumVisualBounds)
        : _panelBounds;

    /// <summary>
    /// The steps run in order: the new draft comes first so that RefreshText reads its values, and
    /// focus and text input are cleared before layout and before the window becomes visible.
    /// </summary>
    public void Open(UiRasterizer renderer, InterfaceLanguage language, ClientSettings settings, UiViewport viewport)
    {
        _draft = settings;
        SetLanguage(renderer, language);
        RefreshText();
        _textInput.ClearFocus();
        SetFocus(-1);
        Arrange(viewport);
        OpenWindow();
    }

    /// <summary>
    /// Positions only the controls of the selected tab; controls on hidden tabs keep their previous
    /// bounds. This is why every tab switch calls Arrange.
    /// </summary>
    public void Arrange(UiViewport viewport)
    {
        _cache.Invalidate();
        _viewport = viewport;
        _scale = viewport.Scale;
        _logicalBounds = viewport.Bounds;
        ArrangeWindow(viewport);
        ArrangeCloseButton(_language.FlowDirection);
        // The tab strip sits 6 units below the title, at the leading padding, at its own desired
        // size.
        _tabs.Arrange(
            new RectangleF(_panelBounds.Left + PanelPadding, TitleBounds.Bottom + 6, _tabs.DesiredSize.Width, _tabs.DesiredSize.Height),
            _language.FlowDirection);
        // Only the X position and width of the column rectangles are used here; each row supplies
        // its own top.
        GetColumnBounds(out var startColumn, out var endColumn);
        // Content starts 48 units below the tabs: 18 to the section heading that DrawSectionChrome
        // draws, then 20 for the heading's height and 10 for the gap.
        var contentTop = _tabs.Bounds.Bottom + 18 + SectionHeadingHeight + SectionHeadingGap;
        if (_tabs.Selected == SettingsTab.General)
        {
            ArrangeColumnRow(startColumn, contentTop, _displayCheckBox);
            // Start-column rows on General sit at contentTop, +36, +72 and +108: display,
            // resolution, scaling and frame rate.
            ArrangeFieldRow(_generalLabelBounds, 0, startColumn, contentTop + RowHeight + RowSpacing, _resolutionCombo);
            ArrangeColumnRow(startColumn, contentTop + 2 * (RowHeight + RowSpacing), _scalingCheckBox);
            ArrangeFieldRow(_generalLabelBounds, 1, startColumn, contentTop + 3 * (RowHeight + RowSpacing), _frameRateCombo);
            // Language takes the first row of the end column, level with the display check box.
            ArrangeFieldRow(_generalLabelBounds, 2, endColumn, contentTop, _languageCombo);
        }
        else if (_tabs.Selected == SettingsTab.Sound)
        {
            ArrangeColumnRow(startColumn, contentTop, _backgroundSoundCheckBox);
            // Each volume group is a 20-unit label, a 6-unit gap and a 30-unit control row, so 56
            // units tall. Groups are separated by 12 units.
            var musicLabelTop = _backgroundSoundCheckBox.Bounds.Bottom + VolumeGroupGap;
            ArrangeVolume(_soundLabelBounds, 0, startColumn, musicLabelTop, _musicControls);
            ArrangeVolume(_soundLabelBounds, 1, startColumn, _musicControls.Bounds.Bottom + VolumeGroupGap, _systemSoundsControls);
            ArrangeVolume(_soundLabelBounds, 2, endColumn, contentTop, _monsterEffectsControls);
            ArrangeVolume(_soundLabelBounds, 3, endColumn, _monsterEffectsControls.Bounds.Bottom + VolumeGroupGap, _playerEffectsControls);
        }
        else
        {
            ArrangeColumnRow(startColumn, contentTop, _smoothMovementCheckBox);
            ArrangeColumnRow(startColumn, contentTop + RowHeight + RowSpacing, _doorReentryProtectionCheckBox);
            // The two binding buttons share one row at contentTop + 72 (the third row). The
            // keyboard button sits at the leading edge and the controller button at the trailing
            // edge, and they swap sides when the text runs right to left.
            _keyBindingsButton.Arrange(
                new RectangleF(_language.FlowDirection == UiFlowDirection.LeftToRight ? startColumn.Left : startColumn.Right - 132, contentTop + 72, 132, RowHeight),
                _language.FlowDirection);
            _controllerBindingsButton.Arrange(
                new RectangleF(_language.FlowDirection == UiFlowDirection.LeftToRight ? startColumn.Right - 132 : startColumn.Left, contentTop + 72, 132, RowHeight),
                _language.FlowDirection);
            ArrangeColumnRow(startColumn, contentTop + 3 * (RowHeight + RowSpacing), _diagnosticReportsCheckBox);
            ArrangeColumnRow(startColumn, contentTop + 4 * (RowHeight + RowSpacing), _magicBarCheckBox);
            ArrangeColumnRow(endColumn, contentTop, _monsterNamesCheckBox);
            ArrangeColumnRow(endColumn, contentTop + RowHeight + RowSpacing, _playerNamesCheckBox);
            ArrangeColumnRow(endColumn, contentTop + 2 * (RowHeight + RowSpacing), _npcNamesCheckBox);
            ArrangeColumnRow(endColumn, contentTop + 3 * (RowHeight + RowSpacing), _floorItemNamesCheckBox);
            ArrangeColumnRow(endColumn, contentTop + 4 * (RowHeight + RowSpacing), _controllerCheckBox);
        }
        // These rows are anchored to the panel bottom. With a 398-unit panel, the confirmation row
        // starts 342 units below the panel top and the utility row 36 units higher, at 306.
        var confirmationTop = _panelBounds.Bottom - PanelPadding - RowHeight;
        var utilityTop = confirmationTop - RowHeight - RowSpacing;
        _utilityControls.Arrange(new RectangleF(_panelBounds.Left + (_panelBounds.Width - _utilityControls.DesiredSize.Width) / 2, utilityTop, _utilityControls.DesiredSize.Width, RowHeight), _language.FlowDirection);
        _confirmationControls.Arrange(new RectangleF(_panelBounds.Left + (_panelBounds.Width - _confirmationControls.DesiredSize.Width) / 2, confirmationTop, _confirmationControls.DesiredSize.Width, RowHeight), _language.FlowDirection);
    }

    /// <summary>
    /// For right-to-left text the columns swap sides. Left to right, the start column is at Left +
    /// 26 and the end column at Left + 324. Right to left, the start column is at Right − 296,
    /// which is also Left + 324, and the end column is at Left + 26.
    /// </summary>
    private void GetColumnBounds(
        out RectangleF startColumn,
        out RectangleF endColumn)
    {
        if (_language.FlowDirection == UiFlowDirection.LeftToRight)
        {
            startColumn = new RectangleF(_panelBounds.Left + PanelPadding, 0f, ColumnWidth, 0f);
            endColumn = new RectangleF(startColumn.Right + ColumnGap, 0f, ColumnWidth, 0f);
            return;
        }
        startColumn = new RectangleF(_panelBounds.Right - PanelPadding - ColumnWidth, 0f, ColumnWidth, 0f);
        endColumn = new RectangleF(_panelBounds.Left + PanelPadding, 0f, ColumnWidth, 0f);
    }

    /// <summary>
    /// Gives the control the full column width at a standard row height.
    /// </summary>
    private void ArrangeColumnRow(RectangleF column, float top, UiLayoutNode control)
    {
        control.Arrange(new RectangleF(column.Left, top, column.Width, RowHeight), _language.FlowDirection);
    }

    /// <summary>
    /// Puts a 98-unit label at the leading edge and a 160-unit control at the trailing edge. In a
    /// 270-unit column that leaves 270 − 98 − 160 = 12 = FieldGap between them. The label rectangle
    /// is stored for DrawLabels rather than drawn here.
    /// </summary>
    private void ArrangeFieldRow(RectangleF[] labelBounds, int index, RectangleF column, float top, UiLayoutNode control)
    {
        var leftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        var labelLeft = leftToRight ? column.Left : column.Right - FieldLabelWidth;
        var controlLeft = leftToRight ? column.Right - FieldControlWidth : column.Left;
        labelBounds[index] = new RectangleF(labelLeft, top, FieldLabelWidth, RowHeight);
        control.Arrange(new RectangleF(controlLeft, top, FieldControlWidth, RowHeight), _language.FlowDirection);
    }

    /// <summary>
    /// The label spans the whole column. The control row starts 26 units lower (20 for the label
    /// plus 6 for the gap) and is 30 units tall.
    /// </summary>
    private void ArrangeVolume(RectangleF[] labelBounds, int index, RectangleF column, float labelTop, UiLayoutNode control)
    {
        labelBounds[index] = new RectangleF(column.Left, labelTop, column.Width, VolumeLabelHeight);
        control.Arrange(new RectangleF(column.Left, labelTop + VolumeLabelHeight + VolumeLabelGap, column.Width, RowHeight), _language.FlowDirection);
    }

    /// <summary>
    /// The dim overlay covers the whole logical viewport at 58% black, and the window skin is drawn
    /// every frame outside the cache. The panel contents come from the cache, with DrawPanel passed
    /// as the callback that renders them into it.
    /// </summary>
    public void Draw(GraphicsDevice graphicsDevice, InterfacePalette palette, bool dimBackground = true)
    {
        if (dimBackground)
        {
            graphicsDevice.DrawSolid(_logicalBounds, _scale.Factor, new Color4(0f, 0f, 0f, 0.58f));
        }
        graphicsDevice.WindowSkin.Draw(WindowViewport, Bounds, 50, false);
        graphicsDevice.DrawUiCache(_cache, CacheBounds, _scale.Factor, renderer => DrawPanel(renderer, palette));
    }

    /// <summary>
    /// An expanded combo list counts as part of the window even where it extends past the panel, so
    /// clicks on it are not treated as outside clicks.
    /// </summary>
    public bool Contains(Point clientPoint)
    {
        var logicalPoint = _scale.ToLogical(clientPoint);
        return _panelBounds.Contains(logicalPoint)
            || _resolutionCombo.IsExpanded && _resolutionCombo.Contains(logicalPoint)
            || _languageCombo.IsExpanded && _languageCombo.Contains(logicalPoint)
            || _frameRateCombo.IsExpanded && _frameRateCombo.Contains(logicalPoint);
    }
    /// <summary>
    /// Each layout setter only swaps a field in the draft. It takes effect for callers only when
    /// Apply returns the draft.
    /// </summary>
    public void SetMiniMapLayout(UiWindowLayout layout) => _draft = _draft with { MiniMapLayout = layout };
    public void SetMainViewLayout(UiWindowLayout layout) => _draft = _draft with { MainViewLayout = layout };
    public void SetBeltLayout(UiWindowLayout layout) => _draft = _draft with { BeltLayout = layout };
    public void SetMagicBarLayout(UiWindowLayout layout) => _draft = _draft with { MagicBarLayout = layout };
    public void SetInventoryLayout(UiWindowLayout layout) => _draft = _draft with { InventoryLayout = layout };
    public void SetEquipmentLayout(UiWindowLayout layout) => _draft = _draft with { EquipmentLayout = layout };
    public void SetStorageLayout(UiWindowLayout layout) => _draft = _draft with { StorageLayout = layout };
    public void SetChatLayout(UiWindowLayout layout) => _draft = _draft with { ChatOverlayLayout = layout };
    public void SetBestiaryLayout(UiWindowLayout layout) => _draft = _draft with { BestiaryLayout = layout };
    public void SetMapWindowLayout(UiWindowLayout layout) => _draft = _draft with { MapWindowLayout = layout };
    public void SetMagicWindowLayout(UiWindowLayout layout) => _draft = _draft with { MagicWindowLayout = layout };
    /// <summary>
    /// ToArray copies the bindings into a new array, so later changes to the caller's list do not
    /// reach the draft.
    /// </summary>
    public void SetKeyBindings(IReadOnlyList<ClientShortcutBinding> bindings) => _draft = _draft with { KeyBindings = bindings.ToArray() };
    public void SetControllerLayouts(Dictionary<long, ControllerBinding[]> layouts) => _draft = _draft with { ControllerLayouts = layouts };
    /// <summary>
    /// The draw order matters: controls specific to the tab come first, then the shared bottom
    /// buttons, then the combo faces. All drop-down lists are drawn last, so an expanded list
    /// paints over every other control.
    /// </summary>
    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.SettingsWindow.Title, UiWindowChrome.GetArtworkTitleBounds(Bounds), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
        _tabs.Draw(renderer, _tabStyle, palette);
        var text = _language.SettingsWindow;
        if (_tabs.Selected == SettingsTab.General)
        {
            DrawSectionChrome(renderer, palette, text.DisplayHeading, text.InterfaceHeading);
            DrawLabels(renderer, palette, _generalLabelBounds, text.Resolution, text.FrameRate, text.Language);
            _displayCheckBox.Draw(renderer, _labelStyle, palette);
            _scalingCheckBox.Draw(renderer, _labelStyle, palette);
        }
        else if (_tabs.Selected == SettingsTab.Sound)
        {
            DrawSectionChrome(renderer, palette, text.PlaybackHeading, text.EffectsHeading);
            DrawLabels(renderer, palette, _soundLabelBounds, text.MusicVolume, text.SystemSounds, text.MonsterSoundEffects, text.PlayerSoundEffects);
            _backgroundSoundCheckBox.Draw(renderer, _labelStyle, palette);
            DrawVolumeInput(renderer, _musicValue, palette);
            _musicDownButton.Draw(renderer, _buttonStyle, palette);
            _musicUpButton.Draw(renderer, _buttonStyle, palette);
            DrawVolumeInput(renderer, _systemSoundsValue, palette);
            _systemSoundsDownButton.Draw(renderer, _buttonStyle, palette);
            _systemSoundsUpButton.Draw(renderer, _buttonStyle, palette);
            DrawVolumeInput(renderer, _monsterEffectsValue, palette);
            _monsterEffectsDownButton.Draw(renderer, _buttonStyle, palette);
            _monsterEffectsUpButton.Draw(renderer, _buttonStyle, palette);
            DrawVolumeInput(renderer, _playerEffectsValue, palette);
            _playerEffectsDownButton.Draw(renderer, _buttonStyle, palette);
            _playerEffectsUpButton.Draw(renderer, _buttonStyle, palette);
        }
        else
        {
            DrawSectionChrome(renderer, palette, text.MovementHeading, text.NameLabelsHeading);
            _smoothMovementCheckBox.Draw(renderer, _labelStyle, palette);
            _doorReentryProtectionCheckBox.Draw(renderer, _labelStyle, palette);
            _diagnosticReportsCheckBox.Draw(renderer, _labelStyle, palette);
            _magicBarCheckBox.Draw(renderer, _labelStyle, palette);
            _controllerCheckBox.Draw(renderer, _labelStyle, palette);
            _keyBindingsButton.Draw(renderer, _buttonStyle, palette);
            _controllerBindingsButton.Draw(renderer, _buttonStyle, palette);
            _monsterNamesCheckBox.Draw(renderer, _labelStyle, palette);
            _playerNamesCheckBox.Draw(renderer, _labelStyle, palette);
            _npcNamesCheckBox.Draw(renderer, _labelStyle, palette);
            _floorItemNamesCheckBox.Draw(renderer, _labelStyle, palette);
        }
        _downloadAllButton.Draw(renderer, _buttonStyle, palette);
        _defaultsButton.Draw(renderer, _buttonStyle, palette);
        _applyButton.Draw(renderer, _buttonStyle, palette);
        _cancelButton.Draw(renderer, _buttonStyle, palette);
        if (_tabs.Selected == SettingsTab.General)
        {
            _resolutionCombo.Draw(renderer, _buttonStyle, palette);
            _languageCombo.Draw(renderer, _buttonStyle, palette);
            _frameRateCombo.Draw(renderer, _buttonStyle, palette);
            _resolutionCombo.DrawDropDown(renderer, _buttonStyle, palette);
            _languageCombo.DrawDropDown(renderer, _buttonStyle, palette);
            _frameRateCombo.DrawDropDown(renderer, _buttonStyle, palette);
        }
    }

    /// <summary>
    /// Draws labels[i] into bounds[i], so the order of the labels passed in must match the slots
    /// Arrange filled for that tab.
    /// </summary>
    private void DrawLabels(UiRasterizer renderer, InterfacePalette palette, RectangleF[] bounds, params string[] labels)
    {
        for (var index = 0; index < labels.Length; index++)
        {
            renderer.Text(labels[index], bounds[index], _labelStyle, palette.Text);
        }
    }

    /// <summary>
    /// Section headings sit 18 units below the tabs. The divider is 1 unit wide, halfway across the
    /// column gap. In both flow directions the left column's right edge is Left + 296, so the
    /// divider is at Left + 310. Its height runs down to the bottom of the control chosen for each
    /// tab.
    /// </summary>
    private void DrawSectionChrome(UiRasterizer renderer, InterfacePalette palette, string startHeading, string endHeading)
    {
        GetColumnBounds(out var startColumn, out var endColumn);
        var headingTop = _tabs.Bounds.Bottom + 18;
        renderer.Text(startHeading, new RectangleF(startColumn.Left, headingTop, startColumn.Width, SectionHeadingHeight), _sectionStyle, palette.MutedText);
        renderer.Text(endHeading, new RectangleF(endColumn.Left, headingTop, endColumn.Width, SectionHeadingHeight), _sectionStyle, palette.MutedText);
        var divider = MathF.Min(startColumn.Right, endColumn.Right) + ColumnGap / 2;
        var contentBottom = _tabs.Selected switch
        {
            SettingsTab.General => _frameRateCombo.Bounds.Bottom,
            SettingsTab.Sound => MathF.Max(_systemSoundsControls.Bounds.Bottom, _playerEffectsControls.Bounds.Bottom),
            SettingsTab.Game => _floorItemNamesCheckBox.Bounds.Bottom,
            _ => throw new ArgumentOutOfRangeException()
        };
        renderer.Fill(new RectangleF(divider, headingTop, 1f, contentBottom - headingTop), palette.FieldBorder);
    }

    /// <summary>
    /// The caret is filled as a separate rectangle, and only when the text box reports one.
    /// </summary>
    private static void DrawVolumeInput(UiRasterizer renderer, UiTextBox input, InterfacePalette palette)
    {
        input.Draw(renderer, palette);
        if (input.TryGetCaret(out var caret))
        {
            renderer.Fill(caret, palette.Text);
        }
    }

    /// <summary>
    /// Rewrites every caption and checked state from the current draft and _language. The combos
    /// get freshly built option lists, because the frame-rate labels are localized, and SetSelected
    /// follows SetOptions so the selection applies to the new list.
    /// </summary>
    private void RefreshText()
    {
        var text = _language.SettingsWindow;
        _tabs.SetText(SettingsTab.General, text.GeneralTab);
        _tabs.SetText(SettingsTab.Sound, text.SoundTab);
        _tabs.SetText(SettingsTab.Game, text.GameTab);
        _displayCheckBox.Text = text.BorderlessFullscreen;
        _displayCheckBox.IsChecked = _draft.WindowMode == ClientWindowMode.BorderlessFullscreen;
        _scalingCheckBox.Text = text.PreserveAspectRatio;
        _scalingCheckBox.IsChecked = _draft.SceneScaling == SceneScaling.PreserveAspectRatio;
        _backgroundSoundCheckBox.Text = text.BackgroundSound;
        _backgroundSoundCheckBox.IsChecked = _draft.BackgroundSound;
        _smoothMovementCheckBox.Text = text.SmoothMovement;
        _smoothMovementCheckBox.IsChecked = _draft.SmoothMovement;
        _diagnosticReportsCheckBox.Text = _language.SendDiagnosticReports;
        _diagnosticReportsCheckBox.IsChecked = _draft.SendDiagnosticReports;
        _magicBarCheckBox.Text = "Show spell bar";
        _magicBarCheckBox.IsChecked = _draft.ShowMagicBar;
        _controllerCheckBox.Text = "Enable controller";
        _controllerCheckBox.IsChecked = _draft.ControllerEnabled;
        _doorReentryProtectionCheckBox.Text = text.DoorReentryProtection;
        _doorReentryProtectionCheckBox.IsChecked = _draft.DoorReentryProtection;
        _monsterNamesCheckBox.Text = text.AlwaysShowMonsterNames;
        _monsterNamesCheckBox.IsChecked = _draft.AlwaysShowMonsterNames;
        _playerNamesCheckBox.Text = text.AlwaysShowPlayerNames;
        _playerNamesCheckBox.IsChecked = _draft.AlwaysShowPlayerNames;
        _npcNamesCheckBox.Text = text.AlwaysShowNpcNames;
        _npcNamesCheckBox.IsChecked = _draft.AlwaysShowNpcNames;
        _floorItemNamesCheckBox.Text = text.AlwaysShowFloorItemNames;
        _floorItemNamesCheckBox.IsChecked = _draft.AlwaysShowFloorItemNames;
        _resolutionCombo.SetOptions(CreateResolutionOptions());
        _resolutionCombo.SetSelected(_draft.Resolution);
        _languageCombo.SetOptions(CreateLanguageOptions());
        _languageCombo.SetSelected(_draft.Language);
        _frameRateCombo.SetOptions(CreateFrameRateOptions(text));
        _frameRateCombo.SetSelected(_draft.FrameRate);
        _keyBindingsButton.Text = "Keyboard";
        _downloadAllButton.Text = text.DownloadAll;
        _defaultsButton.Text = text.RestoreDefaults;
        _applyButton.Text = text.Apply;
        _cancelButton.Text = text.Cancel;
        SyncVolumeText(_musicVolumeEditor, _draft.MusicVolume);
        SyncVolumeText(_systemSoundsVolumeEditor, _draft.SystemSoundsVolume);
        SyncVolumeText(_monsterEffectsVolumeEditor, _draft.MonsterEffectsVolume);
        SyncVolumeText(_playerEffectsVolumeEditor, _draft.PlayerEffectsVolume);
    }

    /// <summary>
    /// Moves focus through the current tab's order; the length of that order decides where the
    /// index wraps.
    /// </summary>
    public void FocusNext(bool reverse)
    {
        var order = FocusOrder;
        SetFocus(_focus.GetNextIndex(order.Length, reverse));
    }

    /// <summary>
    /// The pointer scope lives until this method returns. Hit-testing goes from topmost to bottom:
    /// expanded drop-down lists first, then the entries of the focus order, then dragging the
    /// window. The first control hit wins and ends the method.
    /// </summary>
    public void PointerDown(UiRasterizer renderer, Point clientPoint)
    {
        using var pointerScope = _textInput.RoutePointerDown();
        var logicalPoint = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        _pressedCheckBox = null;
        var order = FocusOrder;
        if (_tabs.Selected == SettingsTab.General)
        {
            // A click inside an open list picks an option. ApplyComboSelection then writes all
            // three combo values into the draft and re-lays out the panel, since the language may
            // have changed.
            if (_resolutionCombo.IsExpanded && _resolutionCombo.Contains(logicalPoint))
            {
                SetFocus(Array.IndexOf(order, _resolutionCombo));
                _resolutionCombo.Click(logicalPoint);
                _cache.Invalidate();
                ApplyComboSelection(renderer);
                return;
            }
            if (_languageCombo.IsExpanded && _languageCombo.Contains(logicalPoint))
            {
                SetFocus(Array.IndexOf(order, _languageCombo));
                _languageCombo.Click(logicalPoint);
                _cache.Invalidate();
                ApplyComboSelection(renderer);
                return;
            }
            if (_frameRateCombo.IsExpanded && _frameRateCombo.Contains(logicalPoint))
            {
                SetFocus(Array.IndexOf(order, _frameRateCombo));
                _frameRateCombo.Click(logicalPoint);
                _cache.Invalidate();
                ApplyComboSelection(renderer);
                return;
            }

            // A click anywhere other than an open list closes every drop-down. The cache is
            // invalidated only if one of them was actually open.
            var expanded = _resolutionCombo.IsExpanded
                || _languageCombo.IsExpanded
                || _frameRateCombo.IsExpanded;
            _resolutionCombo.Collapse();
            _languageCombo.Collapse();
            _frameRateCombo.Collapse();
            if (expanded) _cache.Invalidate();
        }
        for (var index = 0; index < order.Length; index++)
        {
            var control = order[index];
            if (control == CloseButtonNode)
            {
                // The close button is only armed here. PointerUp decides whether the release turns
                // it into a Cancel.
                if (!BeginCloseButtonInteraction(MouseButtons.Left, logicalPoint, _language.FlowDirection)) continue;
                SetFocus(index);
                _cache.Invalidate();
                return;
            }
            if (control == _tabs)
            {
                // Focus is cleared before switching tabs because the old index means nothing in
                // the new order. Focus 0 is then the tab control in the new order, stale hover
                // states are reset, and Arrange lays out the newly visible controls.
                if (!_tabs.Contains(logicalPoint)) continue;
                SetFocus(-1);
                _tabs.Select(logicalPoint);
                SetFocus(0);
                ClearControlHover();
                Arrange(_viewport);
                return;
            }
            // Clicking a combo's face only passes the click to the combo. Nothing reaches the
            // draft until an option is picked from the open list.
            if (control is UiComboBox<ClientLanguage> languageCombo)
            {
                if (!languageCombo.Contains(logicalPoint)) continue;
                SetFocus(index);
                languageCombo.Click(logicalPoint);
                _cache.Invalidate();
                return;
            }
            if (control is UiComboBox<WindowResolution> resolutionCombo)
            {
                if (!resolutionCombo.Contains(logicalPoint)) continue;
                SetFocus(index);
                resolutionCombo.Click(logicalPoint);
                _cache.Invalidate();
                return;
            }
            if (control is UiComboBox<FrameRateMode> frameRateCombo)
            {
                if (!frameRateCombo.Contains(logicalPoint)) continue;
                SetFocus(index);
                frameRateCombo.Click(logicalPoint);
                _cache.Invalidate();
                return;
            }
            // The check box is only pressed here. Its action is returned by PointerUp if the
            // release lands on the same box, which lets a press be cancelled by dragging away.
            if (control is UiCheckBox<SettingsAction> checkBox)
            {
                if (!checkBox.Contains(logicalPoint)) continue;
                SetFocus(index);
                checkBox.IsPressed = true;
                _cache.Invalidate();
                _pressedCheckBox = checkBox;
                return;
            }
            // Passes the press to the text box to place the caret. extendSelection is false, so a
            // new selection starts rather than extending the old one.
            if (control is UiTextBox textBox)
            {
                if (!textBox.Contains(logicalPoint)) continue;
                SetFocus(index);
                textBox.PointerDown(renderer, logicalPoint, extendSelection: false);
                _cache.Invalidate();
                return;
            }
            // Every remaining entry is a UiButton. Like check boxes, the button only records the
            // press here and fires on release.
            var button = (UiButton<SettingsAction>)control;
            if (!button.Contains(logicalPoint)) continue;
            SetFocus(index);
            button.IsPressed = true;
            _cache.Invalidate();
            _pressedButton = button;
            return;
        }
        // Nothing was hit, so focus is cleared and the point goes to the base window's interaction
        // handling.
        SetFocus(-1);
        BeginWindowInteraction(logicalPoint);
    }

    /// <summary>
    /// While the window is being moved, Arrange runs on every move, because every control position
    /// is computed from the panel bounds. Hover is updated only for buttons and check boxes on the
    /// current tab, and the cache is invalidated once if anything changed.
    /// </summary>
    public void PointerMove(Point clientPoint)
    {
        var logicalPoint = _scale.ToLogical(clientPoint);
        MoveWindowInteraction(logicalPoint);
        if (IsWindowInteracting) Arrange(_viewport);
        var changed = _tabs.PointerMove(logicalPoint);
        changed |= _resolutionCombo.PointerMove(logicalPoint);
        changed |= _languageCombo.PointerMove(logicalPoint);
        changed |= _frameRateCombo.PointerMove(logicalPoint);
        changed |= _textInput.PointerMove(_renderer, logicalPoint);
        foreach (var control in FocusOrder)
        {
            if (control is UiButton<SettingsAction> button)
            {
                var contains = button.Contains(logicalPoint);
                if (button.IsHovered != contains)
                {
                    button.IsHovered = contains;
                    changed = true;
                }
            }
            else if (control is UiCheckBox<SettingsAction> checkBox)
            {
                var contains = checkBox.Contains(logicalPoint);
                if (checkBox.IsHovered != contains)
                {
                    checkBox.IsHovered = contains;
                    changed = true;
                }
            }
        }
        changed |= MoveCloseButtonInteraction(logicalPoint, _language.FlowDirection);
        if (changed) _cache.Invalidate();
    }

    /// <summary>
    /// The action comes from the control pressed at PointerDown, and only if the release is over
    /// it. Releasing on an armed close button overrides that with Cancel. Pressed flags are cleared
    /// in every case, and the caller is expected to pass the returned action to Perform.
    /// </summary>
    public SettingsAction? PointerUp(Point clientPoint)
    {
        _textInput.PointerUp();
        var logicalPoint = _scale.ToLogical(clientPoint);
        var action = _pressedButton is not null && _pressedButton.Contains(logicalPoint)
            ? _pressedButton.Activate()
            : _pressedCheckBox is not null && _pressedCheckBox.Contains(logicalPoint)
                ? _pressedCheckBox.Action
                : (SettingsAction?)null;
        var wasCloseButtonInteracting = IsCloseButtonInteracting;
        if (EndCloseButtonInteraction(MouseButtons.Left)) action = SettingsAction.Cancel;
        if (_pressedButton is not null)
        {
            _pressedButton.IsPressed = false;
            _cache.Invalidate();
        }
        if (_pressedCheckBox is not null)
        {
            _pressedCheckBox.IsPressed = false;
            _cache.Invalidate();
        }
        _pressedButton = null;
        _pressedCheckBox = null;
        EndWindowInteraction();
        if (wasCloseButtonInteracting) _cache.Invalidate();
        return action;
    }

    /// <summary>
    /// Keyboard activation of the focused control. On the tab control it cycles to the next tab and
    /// does what a tab click does. On a combo it opens or closes the list. A check box or button
    /// returns its action for Perform. Returns null when nothing has focus.
    /// </summary>
    public SettingsAction? ActivateFocused()
    {
        if (_focus.Index < 0) return null;
        var control = FocusOrder[_focus.Index];
        if (control == CloseButtonNode) return ActivateCloseButton(SettingsAction.Cancel);
        if (control == _tabs)
        {
            _tabs.SelectNext();
            SetFocus(0);
            ClearControlHover();
            Arrange(_viewport);
            return null;
        }
        if (control is UiComboBox<ClientLanguage> languageCombo)
        {
            languageCombo.ToggleExpanded();
            _cache.Invalidate();
            return null;
        }
        if (control is UiComboBox<WindowResolution> resolutionCombo)
        {
            resolutionCombo.ToggleExpanded();
            _cache.Invalidate();
            return null;
        }
        if (control is UiComboBox<FrameRateMode> frameRateCombo)
        {
            frameRateCombo.ToggleExpanded();
            _cache.Invalidate();
            return null;
        }
        return control is UiCheckBox<SettingsAction> checkBox
            ? checkBox.Action
            : control is UiButton<SettingsAction> button
                ? button.Activate()
                : throw new InvalidOperationException("The focused settings control has no action.");
    }

    /// <summary>
    /// Stepping the focused combo's selection writes it to the draft at once. For the language
    /// combo this also relocalizes and re-lays out the window. Nothing happens if the focused
    /// control is not a combo.
    /// </summary>
    public void MoveComboSelection(UiRasterizer renderer, int offset)
    {
        if (_focus.Index < 0) return;
        var control = FocusOrder[_focus.Index];
        if (control is UiComboBox<ClientLanguage> languageCombo)
        {
            languageCombo.MoveSelection(offset);
            ApplyComboSelection(renderer);
        }
        else if (control is UiComboBox<WindowResolution> resolutionCombo)
        {
            resolutionCombo.MoveSelection(offset);
            ApplyComboSelection(renderer);
        }
        else if (control is UiComboBox<FrameRateMode> frameRateCombo)
        {
            frameRateCombo.MoveSelection(offset);
            ApplyComboSelection(renderer);
        }
    }

    /// <summary>
    /// Changes the draft for one action and returns the draft only for Apply; every other action
    /// returns null. Volume steps are clamped to 0–100: 95 + 10 becomes 100, and 5 − 10 becomes 0.
    /// After any action that does not close the window, the controls are refreshed from the draft.
    /// </summary>
    public ClientSettings? Perform(UiRasterizer renderer, SettingsAction? action)
    {
        if (action == null) return null;
        switch (action.Value)
        {
            // The binding actions leave the draft unchanged here; only the refresh and cache
            // invalidation below run for them.
            case SettingsAction.KeyBindings:
            case SettingsAction.ControllerBindings:
                break;
            case SettingsAction.DisplayMode:
                _draft = _draft with { WindowMode = _draft.WindowMode == ClientWindowMode.Windowed ? ClientWindowMode.BorderlessFullscreen : ClientWindowMode.Windowed };
                break;
            case SettingsAction.SceneScaling:
                _draft = _draft with { SceneScaling = _draft.SceneScaling == SceneScaling.Stretch ? SceneScaling.PreserveAspectRatio : SceneScaling.Stretch };
                break;
            case SettingsAction.BackgroundSound:
                _draft = _draft with { BackgroundSound = !_draft.BackgroundSound };
                break;
            case SettingsAction.SmoothMovement:
                _draft = _draft with { SmoothMovement = !_draft.SmoothMovement };
                break;
            case SettingsAction.DoorReentryProtection:
                _draft = _draft with { DoorReentryProtection = !_draft.DoorReentryProtection };
                break;
            case SettingsAction.AlwaysShowMonsterNames:
                _draft = _draft with { AlwaysShowMonsterNames = !_draft.AlwaysShowMonsterNames };
                break;
            case SettingsAction.AlwaysShowPlayerNames:
                _draft = _draft with { AlwaysShowPlayerNames = !_draft.AlwaysShowPlayerNames };
                break;
            case SettingsAction.AlwaysShowNpcNames:
                _draft = _draft with { AlwaysShowNpcNames = !_draft.AlwaysShowNpcNames };
                break;
            case SettingsAction.AlwaysShowFloorItemNames:
                _draft = _draft with { AlwaysShowFloorItemNames = !_draft.AlwaysShowFloorItemNames };
                break;
            case SettingsAction.MusicDown:
                _draft = _draft with { MusicVolume = Math.Max(0, _draft.MusicVolume - 10) };
                break;
            case SettingsAction.MusicUp:
                _draft = _draft with { MusicVolume = Math.Min(100, _draft.MusicVolume + 10) };
                break;
            case SettingsAction.SystemSoundsDown:
                _draft = _draft with { SystemSoundsVolume = Math.Max(0, _draft.SystemSoundsVolume - 10) };
                break;
            case SettingsAction.SystemSoundsUp:
                _draft = _draft with { SystemSoundsVolume = Math.Min(100, _draft.SystemSoundsVolume + 10) };
                break;
            case SettingsAction.MonsterEffectsDown:
                _draft = _draft with { MonsterEffectsVolume = Math.Max(0, _draft.MonsterEffectsVolume - 10) };
                break;
            case SettingsAction.MonsterEffectsUp:
                _draft = _draft with { MonsterEffectsVolume = Math.Min(100, _draft.MonsterEffectsVolume + 10) };
                break;
            case SettingsAction.PlayerEffectsDown:
                _draft = _draft with { PlayerEffectsVolume = Math.Max(0, _draft.PlayerEffectsVolume - 10) };
                break;
            case SettingsAction.PlayerEffectsUp:
                _draft = _draft with { PlayerEffectsVolume = Math.Min(100, _draft.PlayerEffectsVolume + 10) };
                break;
            case SettingsAction.SendDiagnosticReports:
                _draft = _draft with { SendDiagnosticReports = !_draft.SendDiagnosticReports };
                break;
            case SettingsAction.ShowMagicBar:
                _draft = _draft with { ShowMagicBar = !_draft.ShowMagicBar };
                break;
            case SettingsAction.ControllerEnabled:
                _draft = _draft with { ControllerEnabled = !_draft.ControllerEnabled };
                break;
            // Starts the patch client's full download; the draft is not changed.
            case SettingsAction.DownloadAll:
                PatchClient.DownloadEverything();
                break;
            case SettingsAction.RestoreDefaults:
                // Restoring defaults can change the language, so the styles are rebuilt and the
                // layout is redone for a possible change in flow direction. The server and patch
                // addresses, which the window does not show, are kept.
                _draft = ClientSettings.Default with { ServerAddress = _draft.ServerAddress, ServerPort = _draft.ServerPort, PatchAddress = _draft.PatchAddress };
                SetLanguage(renderer, InterfaceLanguage.From(_draft.Language));
                Arrange(_viewport);
                break;
            case SettingsAction.Apply:
                Close();
                return _draft;
            // The draft is not rolled back on cancel. The next Open replaces it with the settings
            // it is given.
            case SettingsAction.Cancel:
                Close();
                return null;
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
        RefreshText();
        _cache.Invalidate();
        return null;
    }

    /// <summary>
    /// Releases the text boxes, the cache and the set of text styles that is current at that
    /// moment. Earlier style sets were already disposed by SetLanguage.
    /// </summary>
    public void Dispose()
    {
        _musicValue.Dispose();
        _systemSoundsValue.Dispose();
        _monsterEffectsValue.Dispose();
        _playerEffectsValue.Dispose();
        _cache.Dispose();
        _tabStyle.Dispose();
        _buttonStyle.Dispose();
        _valueStyle.Dispose();
        _labelStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Reads all three combos together, so changing one also rewrites the other two from their
    /// current selections. Relocalizing, refreshing captions and re-laying out follow, because the
    /// language and therefore the flow direction may have changed.
    /// </summary>
    private void ApplyComboSelection(UiRasterizer renderer)
    {
        var selectedLanguage = _languageCombo.Selected;
        _draft = _draft with { Resolution = _resolutionCombo.Selected, Language = selectedLanguage, FrameRate = _frameRateCombo.Selected };
        SetLanguage(renderer, InterfaceLanguage.From(selectedLanguage));
        RefreshText();
        Arrange(_viewport);
    }

    /// <summary>
    /// Sets the order of the language options. Each option is labelled with that language's own
    /// Name value.
    /// </summary>
    private static UiComboOption<ClientLanguage>[] CreateLanguageOptions() =>
    [
        new UiComboOption<ClientLanguage>(ClientLanguage.English, InterfaceLanguage.English.Name),
        new UiComboOption<ClientLanguage>(ClientLanguage.Japanese, InterfaceLanguage.Japanese.Name),
        new UiComboOption<ClientLanguage>(ClientLanguage.SimplifiedChinese, InterfaceLanguage.SimplifiedChinese.Name),
        new UiComboOption<ClientLanguage>(ClientLanguage.Arabic, InterfaceLanguage.Arabic.Name),
        new UiComboOption<ClientLanguage>(ClientLanguage.Greek, InterfaceLanguage.Greek.Name)
    ];

    private static UiComboOption<WindowResolution>[] CreateResolutionOptions() =>
        Resolutions.Select(resolution =>
        {
            var size = resolution.ToLogicalSize();
            return new UiComboOption<WindowResolution>(resolution, $"{size.Width} × {size.Height}");
        }).ToArray();

    private static UiComboOption<FrameRateMode>[] CreateFrameRateOptions(SettingsWindowText text) =>
        FrameRates.Select(frameRate => new UiComboOption<FrameRateMode>(
            frameRate,
            frameRate switch
            {
                FrameRateMode.VSync => text.VSync,
                FrameRateMode.Unlimited => text.Unlimited,
                _ => $"{(int)frameRate} FPS"
            })).ToArray();

    /// <summary>
    /// Does nothing when given the same language instance. The new styles are created and handed to
    /// the volume boxes before the old ones are disposed, so the boxes never hold a disposed style.
    /// </summary>
    private void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        if (ReferenceEquals(_language, language)) return;
        var oldStyles = (_titleStyle, _sectionStyle, _labelStyle, _valueStyle, _buttonStyle, _tabStyle);
        _language = language;
        _cache.Invalidate();
        (_titleStyle, _sectionStyle, _labelStyle, _valueStyle, _buttonStyle, _tabStyle) =
            CreateTextStyles(renderer, language);
        _musicValue.SetTextStyle(_valueStyle);
        _systemSoundsValue.SetTextStyle(_valueStyle);
        _monsterEffectsValue.SetTextStyle(_valueStyle);
        _playerEffectsValue.SetTextStyle(_valueStyle);
        oldStyles.Item6.Dispose();
        oldStyles.Item5.Dispose();
        oldStyles.Item4.Dispose();
        oldStyles.Item3.Dispose();
        oldStyles.Item2.Dispose();
        oldStyles.Item1.Dispose();
    }

    /// <summary>
    /// A release at (-1, -1) clears pressed state and any close-button or window interaction; its
    /// action is discarded. Text still in the volume boxes is then committed to the draft.
    /// </summary>
    protected override void OnClosed()
    {
        PointerUp(new Point(-1, -1));
        CompleteTextInput();
    }

    public void InputText(string text) => _textInput.Input(text);
    public void HandleText(TextCommand command, bool extendSelection) => _textInput.Handle(_renderer, command, extendSelection);
    public string CopyText() => _textInput.Copy();
    public string CutText() => _textInput.Cut();
    public void PasteText(string text) => _textInput.Paste(text);

    /// <summary>
    /// Commits all four volume boxes whichever one has focus, then drops text focus.
    /// </summary>
    public void CompleteTextInput()
    {
        CommitVolumeText(_musicVolumeEditor, VolumeField.Music);
        CommitVolumeText(_systemSoundsVolumeEditor, VolumeField.SystemSounds);
        CommitVolumeText(_monsterEffectsVolumeEditor, VolumeField.MonsterEffects);
        CommitVolumeText(_playerEffectsVolumeEditor, VolumeField.PlayerEffects);
        _textInput.ClearFocus();
    }

    public bool BeginComposition() => _textInput.BeginComposition();
    public void UpdateComposition(string text, int cursor) => _textInput.UpdateComposition(text, cursor);
    public void CommitComposition(string text) => _textInput.CommitComposition(text);
    public void CancelComposition() => _textInput.CancelComposition();

    /// <summary>
    /// The IME candidate position is computed in logical units and converted to physical client
    /// coordinates for the caller.
    /// </summary>
    public Point? GetCandidatePosition()
    {
        return _textInput.GetCandidatePosition(_renderer) is { } position
            ? _scale.ToPhysical(position)
            : null;
    }

    /// <summary>
    /// Three text elements are enough for "100". Edits invalidate the cache and feed
    /// VolumeTextChanged, so valid values reach the draft while the user is still typing.
    /// </summary>
    private UiTextBox CreateVolumeInput(float width, TextEditor editor, VolumeField field)
    {
        return new UiTextBox(
            width,
            RowHeight,
            editor,
            _valueStyle,
            isPassword: false,
            textInput: _textInput,
            maximumTextElements: 3,
            invalidated: () => _cache.Invalidate(),
            textChanged: () => VolumeTextChanged(editor, field));
    }

    /// <summary>
    /// Applies the text only when it parses to a whole number from 0 to 100. Typing "1", "10",
    /// "100" updates the draft at each step, while "250" is ignored until CommitVolumeText clamps
    /// it.
    /// </summary>
    private void VolumeTextChanged(TextEditor editor, VolumeField field)
    {
        if (!int.TryParse(editor.Text, out var value) || value is < 0 or > 100) return;
        SetVolume(field, value);
        _cache.Invalidate();
    }

    /// <summary>
    /// Text that does not parse, such as an empty box, falls back to the draft's current value. A
    /// number out of range is clamped, so "250" becomes 100. The box is then rewritten to show the
    /// value actually stored.
    /// </summary>
    private void CommitVolumeText(TextEditor editor, VolumeField field)
    {
        var current = GetVolume(field);
        var value = int.TryParse(editor.Text, out var parsed) ? Math.Clamp(parsed, 0, 100) : current;
        SetVolume(field, value);
        SyncVolumeText(editor, value);
        _cache.Invalidate();
    }

    /// <summary>
    /// Reads the draft volume that matches the field; any other value throws.
    /// </summary>
    private int GetVolume(VolumeField field) => field switch
    {
        VolumeField.Music => _draft.MusicVolume,
        VolumeField.SystemSounds => _draft.SystemSoundsVolume,
        VolumeField.MonsterEffects => _draft.MonsterEffectsVolume,
        VolumeField.PlayerEffects => _draft.PlayerEffectsVolume,
        _ => throw new ArgumentOutOfRangeException(nameof(field))
    };

    /// <summary>
    /// Replaces the draft with a copy that has only the given volume changed.
    /// </summary>
    private void SetVolume(VolumeField field, int value)
    {
        _draft = field switch
        {
            VolumeField.Music => _draft with { MusicVolume = value },
            VolumeField.SystemSounds => _draft with { SystemSoundsVolume = value },
            VolumeField.MonsterEffects => _draft with { MonsterEffectsVolume = value },
            VolumeField.PlayerEffects => _draft with { PlayerEffectsVolume = value },
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };
    }

    /// <summary>
    /// Leaves the editor alone when its text already matches, so an equal value does not reset it.
    /// </summary>
    private static void SyncVolumeText(TextEditor editor, int value)
    {
        var text = value.ToString();
        if (editor.Text != text) editor.SetText(text);
    }

    /// <summary>
    /// Passes the control at the index, or null for -1, to the focus scope. The cache is redrawn
    /// only when the scope reports that focus actually changed.
    /// </summary>
    private void SetFocus(int index)
    {
        var order = FocusOrder;
        if (_focus.Set(index, index >= 0 ? order[index] : null)) _cache.Invalidate();
    }

    /// <summary>
    /// Cancels any armed close-button press and removes hover from every button and check box on
    /// every tab.
    /// </summary>
    private void ClearControlHover()
    {
        CancelCloseButtonInteraction();
        foreach (var button in _allButtons) button.IsHovered = false;
        foreach (var checkBox in _allCheckBoxes) checkBox.IsHovered = false;
    }

    /// <summary>
    /// The order of the tuple must match every place that destructures it: title, section (13,
    /// semibold), label (14), value (15, centred), button (14, centred), tab (13, centred). All of
    /// them use the language's locale and reading direction.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Section, UiTextStyle Label, UiTextStyle Value, UiTextStyle Button, UiTextStyle Tab)
        CreateTextStyles(UiRasterizer renderer, InterfaceLanguage language) => (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center, FontWeight.SemiBold),
            renderer.CreateTextStyle(language.Locale, 14, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 15, TextAlignment.Center, language.ReadingDirection, ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 14, TextAlignment.Center, language.ReadingDirection, ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Center, language.ReadingDirection, ParagraphAlignment.Center));

    /// <summary>
    /// Selects which of the draft's four volume values GetVolume, SetVolume and the text-box
    /// callbacks operate on.
    /// </summary>
    private enum VolumeField
    {
        Music,
        SystemSounds,
        MonsterEffects,
        PlayerEffects
    }
}
